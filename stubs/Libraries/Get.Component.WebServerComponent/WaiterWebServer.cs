// Stand-in of Get.Component.WebServerComponent: the small web server that the waiter app calls. It serves
// http://*:{port}/{name}/orders/{orderId}/checkin|checkout|loyalty|paymentLimits with System.Net.HttpListener.
using Get.Component.WebServerComponent.WaiterModel;
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Nancy;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace Get.Component.WebServerComponent
{
    public class WaiterWebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _name;
        private readonly Func<string, CheckinRequest, Response> _checkin;
        private readonly Func<string, BaseRequest, Response> _checkout;
        private readonly Func<string, Response> _getLoyalty;
        private readonly Func<string, Response> _getPaymentLimits;

        public WaiterWebServer(int port, string name, Func<string, CheckinRequest, Response> checkin, Func<string, BaseRequest, Response> checkout,
            Func<string, Response> getLoyalty, Func<string, Response> getPaymentLimits)
        {
            _name = name;
            _checkin = checkin;
            _checkout = checkout;
            _getLoyalty = getLoyalty;
            _getPaymentLimits = getPaymentLimits;
            _listener.Prefixes.Add($"http://*:{port}/{name}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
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

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Response response;
            try
            {
                response = Route(context.Request);
            }
            catch (Exception ex)
            {
                response = new Response
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ContentType = "application/json",
                    Contents = Helpers.StreamConvertHelper.GetStringContents(new ErrorResponse { WaiterMessage = ex.Message })
                };
            }

            context.Response.StatusCode = (int)response.StatusCode;
            if (response.ContentType != null)
            {
                context.Response.ContentType = response.ContentType;
            }

            response.Contents?.Invoke(context.Response.OutputStream);
            context.Response.Close();
        }

        private Response Route(HttpListenerRequest request)
        {
            // /{name}/orders/{orderId}/{action}
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length != 4 || parts[0] != _name || parts[1] != "orders")
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }

            var orderId = parts[2];
            switch (parts[3])
            {
                case "checkin":
                    return _checkin(orderId, ReadBody<CheckinRequest>(request));
                case "checkout":
                    return _checkout(orderId, ReadBody<BaseRequest>(request));
                case "loyalty":
                    return _getLoyalty(orderId);
                case "paymentLimits":
                    return _getPaymentLimits(orderId);
                default:
                    return new Response { StatusCode = HttpStatusCode.NotFound };
            }
        }

        private static T ReadBody<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

namespace Get.Component.WebServerComponent.Helpers
{
    public static class StreamConvertHelper
    {
        public static Action<Stream> GetStringContents(object contents)
        {
            return stream =>
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(contents));
                stream.Write(bytes, 0, bytes.Length);
            };
        }
    }
}

namespace Get.Component.WebServerComponent.WaiterModel
{
    public class ErrorResponse
    {
        [JsonProperty("waiterMessage")]
        public string WaiterMessage { get; set; }
    }
}

namespace Get.Component.WebServerComponent.WaiterModel.DTOs
{
    public class BaseRequest
    {
    }

    public class CheckinRequest : BaseRequest
    {
        public string Value { get; set; }
    }
}
