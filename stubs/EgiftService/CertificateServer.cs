// Stand-in of the certificate service that the plug-in calls over HTTP: POST /Certificate:Info, /Certificate:Use and
// /Certificate:Offline with the JSON of src/Models/Certificate.cs. Certificates come from a JSON file and are kept in
// memory while it runs. Not the real service.
using Get.Front.Plugins.EGift.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace EgiftService
{
    public class StoredCertificate : CertificateInfoResponse
    {
        [JsonProperty("promo_code")]
        public string PromoCode { get; set; }

        [JsonProperty("certificate_id")]
        public string CertificateId { get; set; }
    }

    public sealed class CertificateServer : IDisposable
    {
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, StoredCertificate> _certificates;

        public CertificateServer(int port, string certificatesFile)
        {
            _certificates = JsonConvert.DeserializeObject<List<StoredCertificate>>(File.ReadAllText(certificatesFile))
                .ToDictionary(c => c.PromoCode);
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            Console.WriteLine($"Certificate service listening on http://localhost:{port}/ with {_certificates.Count} certificates from {certificatesFile}");
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}");
                object answer;
                lock (_sync)
                {
                    answer = Answer(context.Request.Url.AbsolutePath, body);
                }

                var json = answer == null ? "" : JsonConvert.SerializeObject(answer);
                Console.WriteLine($"  -> {json}");
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private object Answer(string path, string body)
        {
            switch (path)
            {
                case "/Certificate:Info":
                    return Info(JsonConvert.DeserializeObject<CertificateInfoRequest>(body).PromoCode);
                case "/Certificate:Use":
                    return Use(JsonConvert.DeserializeObject<CertificateUseRequest>(body));
                case "/Certificate:Offline":
                    return Offline(JsonConvert.DeserializeObject<CertificateOfflineRequest>(body));
                default:
                    return null;
            }
        }

        /// <summary>
        /// 1 unknown, 2 balance used up, 3 validity date passed, else 4; a known certificate is
        /// answered with its fields.
        /// </summary>
        private CertificateInfoResponse Info(string promoCode)
        {
            if (promoCode == null || !_certificates.TryGetValue(promoCode, out var certificate))
            {
                return new CertificateInfoResponse { Status = (int)CardStatus.NotFound };
            }

            var validity = DateTime.Parse(certificate.ValidityDate, CultureInfo.InvariantCulture);
            certificate.Status = (int)(certificate.Balance <= 0 ? CardStatus.Redeemed : validity < DateTime.Today ? CardStatus.Expire : CardStatus.Available);
            return certificate;
        }

        private CertificateUseResponse Use(CertificateUseRequest request)
        {
            var status = Info(request.PromoCode).Status;
            if (status == (int)CardStatus.Available)
            {
                var certificate = _certificates[request.PromoCode];
                certificate.Balance = request.Amount.HasValue ? certificate.Balance - request.Amount.Value : 0;
            }

            return new CertificateUseResponse { Status = status };
        }

        /// <summary>
        /// Registers a sold certificate: 2 for an empty code or amount, 3 when a known one is
        /// topped up, 1 when a new money certificate is created.
        /// </summary>
        private CertificateOfflineResponse Offline(CertificateOfflineRequest request)
        {
            if (string.IsNullOrEmpty(request.PromoCode) || request.Amount <= 0)
            {
                return new CertificateOfflineResponse { StatusCode = 2 };
            }

            if (_certificates.TryGetValue(request.PromoCode, out var certificate))
            {
                certificate.Balance += (int)request.Amount;
                return new CertificateOfflineResponse { StatusCode = 3, CertificateId = certificate.CertificateId };
            }

            certificate = new StoredCertificate
            {
                PromoCode = request.PromoCode,
                CertificateId = Guid.NewGuid().ToString(),
                Type = CertificateType.Money,
                Denomination = (int)request.Amount,
                Balance = (int)request.Amount,
                PaymentAmount = (int)request.PaymentAmount,
                ValidityDate = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Description = "Сертификат продан на кассе"
            };
            _certificates.Add(certificate.PromoCode, certificate);
            return new CertificateOfflineResponse { StatusCode = 1, CertificateId = certificate.CertificateId };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
