/*
 * Starts a certificate service on a free loopback port over a temporary copy of certificates.json,
 * then a Front that starts the plug-in. Tests drive it by typing console lines, making waiter HTTP
 * calls and looking up certificates. The constructor sets the shared AppSettings before the
 * service and the front are started. Both the constructor and Dispose empty the plug-in's static
 * caches, so no test sees another test's orders.
 */
extern alias service;

using FrontHost;
using Get.Front.Plugins.EGift;
using Get.Front.Plugins.EGift.Models;
using Get.Front.Plugins.EGift.Properties;
using service::EgiftService;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace EGift.Tests
{
    /// <summary>
    /// The service stand-in on a free loopback port with its own copy of the certificates, and
    /// the front stand-in with the plug-in started by it, driven through its console.
    /// </summary>
    public sealed class FrontSession : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly StringWriter _output = new StringWriter();
        private readonly int _servicePort = FreePort();
        /// <summary>
        /// Each session works on its own copy, so redemptions and registrations made by a test
        /// leave certificates.json as it was.
        /// </summary>
        private readonly string _certificates = Path.GetTempFileName();
        private CertificateServer _service;
        /// <summary>
        /// How much of _output earlier Run calls have already returned.
        /// </summary>
        private int _read;

        public FrontSession(bool usePartialPayment = false)
        {
            AppSettings.Default.EndpointUrl = $"http://localhost:{_servicePort}";
            AppSettings.Default.WaiterWebServerPort = FreePort();
            AppSettings.Default.UsePartialPayment = usePartialPayment;
            File.Copy("certificates.json", _certificates, true);
            ServiceUp();
            ClearCaches();
            Front = new Front("front.json", TextReader.Null, _output);
            Front.Start("egift-tests.log");
        }

        public Front Front { get; }

        public Order Order => Front.CurrentOrder;

        /// <summary>
        /// Types the lines into the front's console and returns what it wrote since the last call.
        /// </summary>
        public string Run(params string[] lines)
        {
            Front.In = new StringReader(string.Join("\n", lines));
            Front.Run();
            // Taking the substring from _read returns only what this call wrote: with 40
            // characters seen before and 25 written now, it returns those 25 and moves _read to
            // 65.
            var text = _output.ToString().Substring(_read);
            _read += text.Length;
            return text;
        }

        /// <summary>
        /// A waiter app's call for the current order.
        /// </summary>
        public (HttpStatusCode Status, string Body) Waiter(string action, string value = null, Guid? orderId = null)
        {
            var url = $"http://localhost:{AppSettings.Default.WaiterWebServerPort}/EGift/orders/{orderId ?? Order.Id}/{action}";
            // The value is serialized as a JSON string, so quotes in QR content are escaped; with
            // no value the body is an empty object.
            var body = new StringContent(value == null ? "{}" : $"{{\"Value\":{Newtonsoft.Json.JsonConvert.SerializeObject(value)}}}", Encoding.UTF8, "application/json");
            // Blocking on Result turns a refused connection into an AggregateException, which the
            // test after quit relies on.
            var response = Http.PostAsync(url, body).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The current order's payments as "type sum", sorted.
        /// </summary>
        public string[] Payments() => Order.PaymentList.Select(p => $"{p.Type.Name} {p.Sum:0.##}").OrderBy(p => p).ToArray();

        public Certificate Lookup(string code) => new ApiEgift().GetCertificateInfo(code);

        public void ServiceUp() => _service = new CertificateServer(_servicePort, _certificates);

        public void ServiceDown() => _service.Dispose();

        public void Dispose()
        {
            Front.Dispose();
            _service.Dispose();
            ClearCaches();
        }

        private static void ClearCaches()
        {
            foreach (var orderId in EgiftPlugin.EntitiesCache.Keys)
            {
                EgiftPlugin.EntitiesCache.Delete(orderId);
            }

            foreach (var orderId in EgiftPlugin.PurchasedCertificates.Keys)
            {
                EgiftPlugin.PurchasedCertificates.Delete(orderId);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once so that
            // port is free for the next bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
