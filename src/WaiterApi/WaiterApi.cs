/*
 * Hosts the waiter-facing web server and handles its check-in call, which attaches a gift
 * certificate to an open order. Checkin resolves the order, turns the posted value into a
 * certificate number, and answers without reapplying when that number matches the certificate
 * already cached for the order. Otherwise it asks the e-gift service for the certificate's status
 * and, only when that status is Available, has a helper apply the certificate and notifies the
 * cashier. Failures end as a WaiterApiException carrying text for the waiter, while the check-out,
 * loyalty and payment-limit calls answer 404. EgiftWebServer registers these handlers on a port
 * taken from settings and releases the server when disposed.
 */
using Get.Component.WebServerComponent;
using Get.Component.WebServerComponent.Helpers;
using Get.Component.WebServerComponent.WaiterModel;
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Get.Front.Plugins.EGift.Exceptions;
using Get.Front.Plugins.EGift.Extensions;
using Get.Front.Plugins.EGift.Models;
using Get.Front.Plugins.EGift.Properties;
using Nancy;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using CheckinRequest = Get.Component.WebServerComponent.WaiterModel.DTOs.CheckinRequest;
using CheckinResponse = Get.Front.Plugins.EGift.WaiterApi.Models.CheckinResponse;
using Client = Get.Front.Plugins.EGift.WaiterApi.Models.Client;
using CheckoutRequest = Get.Component.WebServerComponent.WaiterModel.DTOs.BaseRequest;

namespace Get.Front.Plugins.EGift.WaiterApi
{
    /// <summary>
    /// Shape of a QR payload posted as the check-in value; only Content, the certificate number, is
    /// read.
    /// </summary>
    public class RequestCertificate
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("content")]
        public string Content { get; set; }
    }

    internal class WaiterApi
    {
        /// <summary>
        /// orderId must parse as a Guid: Guid.Parse throws FormatException otherwise, and the
        /// general catch below turns that into a WaiterApiException.
        /// </summary>
        public static Response Checkin(string orderId, CheckinRequest checkinRequest)
        {
            try
            {
                var order = Resto.Front.Api.PluginContext.Operations.GetOrderById(Guid.Parse(orderId));

                Resto.Front.Api.PluginContext.Log.Info($"Request Checkin from iikoWaiter to order #{order.Number}({order.Id}).");
                Resto.Front.Api.PluginContext.Log.Info($"Checkin from iikoWaiter request  , order # {order.Number}");

                // Looks up the certificate cached under this order's id, if there is one.
                var hasCachedCertificate = EgiftPlugin.EntitiesCache.TryGetById(order.Id, out Certificate cachedCertificate);

                // A value containing "type" is treated as a QR JSON payload and the number is
                // taken from its "content"; otherwise the whole value is the number. The cached
                // certificate is compared by that number.
                var number = checkinRequest?.Value != null && checkinRequest.Value.Contains("type")
                    ? JsonConvert.DeserializeObject<RequestCertificate>(checkinRequest.Value).Content
                    : checkinRequest?.Value;
                // A repeat of the cached number returns 200 with a waiter message and stops before
                // the service lookup, so this call does not apply the certificate a second time.
                if (hasCachedCertificate && cachedCertificate.Number == number)
                {
                    var message = $"Сертификат с данным номером {number} уже добавлен к заказу!";

                    return new Response
                    {
                        StatusCode = HttpStatusCode.OK,
                        ContentType = "application/json",
                        Contents = StreamConvertHelper.GetStringContents(new { waiterMessage = message })
                    };
                }

                var apiEgift = new ApiEgift();

                // When the request or its value is null, number is null too, and this branch fails
                // with the not-found message before any lookup.
                if (checkinRequest != null && checkinRequest.Value != null)
                {
                    var certificate = apiEgift.GetCertificateInfo(number);

                    // NotFound, Redeemed and Expire each throw their own waiter message, Available
                    // goes on to apply the certificate, and any other code throws the generic
                    // not-found message.
                    switch (certificate.CertificateInfo.Status)
                    {
                        case (int)CardStatus.NotFound:
                            throw new WaiterApiException($"Не удалось найти введенный сертификат по его номеру {checkinRequest.Value}!");
                        case (int)CardStatus.Redeemed:
                            throw new WaiterApiException($"Сертификат с номером {checkinRequest.Value} уже был погашен!");
                        case (int)CardStatus.Expire:
                            throw new WaiterApiException($"Сертификат с номером {checkinRequest.Value} просрочен!");
                        case (int)CardStatus.Available:
                        {
                            var helper = new Helper();

                            // The success response below is returned only when the helper
                            // reports the certificate was applied; the helper shows the cashier why
                            // it was not.
                            if (helper.ApplyCertificateToOrder(order, Resto.Front.Api.PluginContext.Operations,
                                    certificate))
                            {
                                Resto.Front.Api.PluginContext.Operations.AddNotificationMessage(
                                    $"Сертификат {checkinRequest.Value} успешно добавлен к заказу {order.Number}, баланс сертификата: {certificate.CertificateInfo.Balance}!",
                                    "E-gift");
                            }
                            else
                            {
                                throw new WaiterApiException($"Не удалось применить сертификат {checkinRequest.Value} к заказу {order.Number}!");
                            }

                            break;
                        }
                        default:
                            throw new WaiterApiException(
                                "Не удалось добавить сертификат к заказу, сертификат не найден. Проверьте корректность введенных данных.");
                    }
                }
                else
                {
                    throw new WaiterApiException("Не удалось добавить сертификат к заказу, сертификат не найден. Проверьте корректность введенных данных.");
                }

                // Reached only through the Available case after a successful apply, because every
                // other path has already returned or thrown.
                return new Response
                {
                    StatusCode = HttpStatusCode.OK,
                    ContentType = "application/json",
                    Contents = StreamConvertHelper.GetStringContents(new { waiterMessage = "Сертификат успешно добавлен" })
                };
            }
            catch (HttpRequestException ex)
            {
                // An HttpRequestException raised anywhere in the try block shows the cashier an
                // error as well as logging it, then rethrows with the same text for the waiter.
                var error = $"Check-in Validation Failed.";
                Resto.Front.Api.PluginContext.Log.Error("Checkin error: " + ex.Message);
                Resto.Front.Api.PluginContext.Operations.AddErrorMessage(error, "E-Gift");

                throw new WaiterApiException(error, ex);
            }
            catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException ex)
            {
                // An order held open elsewhere is logged without exception details, and the waiter
                // gets a try-again-later message.
                var errorPos = "Check-in Validation Failed. Entity already in use.";
                Resto.Front.Api.PluginContext.Log.Error(errorPos);

                throw new WaiterApiException(
                    "Ошибка при добавлении сертификата, в данный момент заказ редактируется на кассе. Попробуйте позже.", ex);
            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error($"Check-in Validation Failed:\n{ex}");

                // The WaiterApiExceptions thrown in the try block also land here, so each is
                // logged and then rethrown wrapped, with its message appended after a fixed
                // prefix.
                throw new WaiterApiException(
                    $"Ошибка при добавлении сертификата. \n{ex.Message}.", ex);
            }
        }

        /// <summary>
        /// Check-out, payment limits and loyalty are not offered by this plugin, and each returns a
        /// bare 404.
        /// </summary>
        public static Response CheckOut(string orderId, CheckoutRequest checkoutRequest)
        {
            return new Response() { StatusCode = HttpStatusCode.NotFound };
        }

        public static Response GetPaymentLimits(string orderId)
        {
            return new Response() { StatusCode = HttpStatusCode.NotFound };
        }

        public static Response GetLoyalty(string orderId)
        {
            return new Response() { StatusCode = HttpStatusCode.NotFound };
        }
    }

    /// <summary>
    /// Owns the waiter web server: the constructor creates it with the four handlers above, and
    /// Dispose releases it.
    /// </summary>
    public class EgiftWebServer : IDisposable
    {
        private WaiterWebServer _waiterWebServer;

        internal EgiftWebServer()
        {
            try
            {
                // Sets the process-wide working directory to the application base folder before
                // the server is created, which affects every relative path in the host process and
                // not only the server's.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                _waiterWebServer = new WaiterWebServer(AppSettings.Default.WaiterWebServerPort, "EGift",
                    WaiterApi.Checkin, WaiterApi.CheckOut, WaiterApi.GetLoyalty, WaiterApi.GetPaymentLimits);

                Resto.Front.Api.PluginContext.Log.Info(
                    $"Loyalty WebServer started successfully, listener port: {AppSettings.Default.WaiterWebServerPort}");
            }
            catch (Exception ex)
            {
                // A startup failure is shown to the cashier and logged but not rethrown, leaving
                // _waiterWebServer null, and the null-conditional call in Dispose handles that
                // case.
                Resto.Front.Api.PluginContext.Operations.AddErrorMessage(
                    "Ошибка при попытке запустить Loyalty WebServer. Перезапустите iikoFront.", "E-Gift");
                Resto.Front.Api.PluginContext.Log.Error("Error when trying to start Loyalty WebServer.", ex);
            }
        }

        public void Dispose()
        {
            try
            {
                _waiterWebServer?.Dispose();
            }
            catch (Exception ex)
            {
                // Errors while releasing the server are logged rather than propagated.
                Resto.Front.Api.PluginContext.Log.Error(ex);
            }
        }
    }
}
