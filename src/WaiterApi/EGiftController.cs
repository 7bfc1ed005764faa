/*
 * Serves the waiter app's HTTP calls for attaching e-gift certificates to front orders. A ping
 * only writes a log line. A POST to orders/{id}/checkin does several steps in turn: it loads the
 * order, pulls the certificate number out of the request value, and rejects a number already
 * cached for that order. It then queries the certificate service and, when the status is
 * Available, caches the certificate under the order id and notifies the terminal. Only an unknown
 * action name becomes an HTTP error. Other failures come back as text in WaiterMessage.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Resto.Front.Api;
using Get.Front.Plugins.EGift.Models;
using Get.Front.Plugins.EGift.WaiterApi.Models;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Get.Front.Plugins.EGift.WaiterApi
{
    [Route("[EGift]")]
    public class EGiftController : ApiController
    {
        /// <summary>
        /// Used only in log text; the port comes from the same setting that WebServer reserves.
        /// </summary>
        private readonly string _webServerEndPoint = $@"http://localhost:{Properties.AppSettings.Default.WaiterWebServerPort}/EGift";

        [HttpGet, ActionName("ping")]
        public void Get()
        {
            Resto.Front.Api.PluginContext.Log.Info($@"Ping from iikoWaiter, request {_webServerEndPoint}/ping");
        }

        [HttpPost, ActionName("orders")]
        public CheckinResponse Post(Guid id, string name, CheckinRequest request)
        {
            var operationService = PluginContext.Operations;
            var response = new CheckinResponse();

            // Any name other than "checkin" gets a 404 before any order lookup, including a null
            // name when the route leaves that segment out.
            if (name != "checkin")
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            try
            {
                var order = operationService.GetOrderById(id);

                Resto.Front.Api.PluginContext.Log.Info(
                    $@"Checkin from iikoWaiter request {_webServerEndPoint}/orders/{id}/checkin , order # {order.Number}"
                );            

                var apiEgift = new ApiEgift();                
                // A value containing "type" is read as JSON and its Content is used as the number;
                // any other value, such as a bare "12345", is used unchanged.
                var requestValue = request.Value.Contains("type") ? JsonConvert.DeserializeObject<RequestCertificate>(request.Value).Content : request.Value;                                
                // The cache holds one certificate per order id, so the same number again returns
                // at once without a service call. A different number goes on to the service and,
                // if available, replaces the cached one.
                if (EgiftPlugin.EntitiesCache.TryGetById(id, out Certificate cachedCert) && cachedCert.Number == requestValue)
                    return new CheckinResponse() { WaiterMessage = $"Сертификат с данным номером {requestValue} уже добавлен к заказу!" };

                var certificate = apiEgift.GetCertificateInfo(requestValue);                
                // A status not listed here leaves WaiterMessage unset.
                switch  (certificate.CertificateInfo.Status)
                {
                    case (int)CardStatus.NotFound:
                        response.WaiterMessage = $"Не удалось найти введенный сертификат по его номеру {request.Value}!";
                        break;
                    case (int)CardStatus.Redeemed:
                        response.WaiterMessage = $"Сертификат с номером {request.Value} уже был погашен!";
                        break;
                    case (int)CardStatus.Expire:
                        response.WaiterMessage = $"Сертификат с номером {request.Value} просрочен!";
                        break;
                    case (int)CardStatus.Available:
                        PluginContext.Operations.AddNotificationMessage($"Сертификат {request.Value} успешно добавлен к заказу {order.Number}, баланс сертификата: {certificate.CertificateInfo.Balance}!", "E-gift");
                        // Only an available certificate is cached, so later duplicate checks match
                        // only certificates that were accepted.
                        EgiftPlugin.EntitiesCache.AddOrUpdate(id, certificate);
                        response.WaiterMessage = $"Сертификат {request.Value} успешно добавлен к заказу, баланс сертификата: {certificate.CertificateInfo.Balance}!";
                        break;
                }                                                  
            }
            catch (HttpRequestException ex)
            {
                // Failures reaching the certificate service are shown on the terminal as well as
                // returned to the waiter.
                var message = $"Check-in Validation Failed.";
                Resto.Front.Api.PluginContext.Log.Error($"Checkin error: {ex.Message}");
                PluginContext.Operations.AddErrorMessage(message, "E-Gift");
                response.WaiterMessage = message;
            }
            catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
            {
                // Raised when the order is locked for editing at the cash desk, so the waiter is
                // told to retry later.
                PluginContext.Log.Error($"Check-in Validation Failed. Entity already in use.");
                response.WaiterMessage = $"Ошибка при добавлении сертификата, в данный момент заказ редактируется на кассе. Попробуйте позже.";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Check-in Validation Failed:\n{ex}");
                response.WaiterMessage = "Ошибка при добавлении сертификата. \n" + ex.Message + ".";
            }
            // Errors caught above still return this object normally, with the outcome carried only
            // in WaiterMessage.
            return response;
        }
    }
}
