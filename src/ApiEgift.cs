/*
 * Wraps the E-Gift HTTP service: each public call builds a request carrying the configured token,
 * logs it with the token masked, posts it as JSON to an endpoint under the configured base URL,
 * logs the reply and returns the deserialized response. All three calls go through
 * SendPostRequest, which blocks on the async HttpClient calls and yields default on any failure.
 * Each caller also catches its own errors and returns null, so callers check the result for null
 * rather than catching exceptions.
 */
using Get.Front.Plugins.EGift.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Get.Front.Plugins.EGift
{
    public class ApiEgift
    {
        /// <summary>
        /// One client per instance, reused for every request this instance makes.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Settings are read once, when the instance is created, so later changes to them are not
        /// seen by this instance.
        /// </summary>
        private readonly string _token = Properties.AppSettings.Default.Token;
        private readonly string _clientID = Properties.AppSettings.Default.ClientID;
        private readonly string _baseUrl = Properties.AppSettings.Default.EndpointUrl;

        public ApiEgift()
        {
            // These ServicePointManager settings are process-wide and affect every connection the
            // process opens. SecurityProtocol is replaced by TLS 1.2 alone, not added to the
            // existing set.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _httpClient = new HttpClient(new HttpClientHandler());
        }

        public Certificate GetCertificateInfo(string promoCode)
        {
            try
            {
                string url = $"{_baseUrl}/Certificate:Info";
                var certificateInfoRequest = new CertificateInfoRequest()
                {
                    ApiToken = _token,
                    PromoCode = promoCode
                };
                PluginContext.Log.Info("GetCertificateInfo body " + HideToken(JsonConvert.SerializeObject(certificateInfoRequest)));
                // A failed post yields a default response here rather than an exception, so a
                // Certificate with Number set to promoCode is still returned. The catch below only
                // covers errors outside SendPostRequest.
                var certificateResponse = SendPostRequest<CertificateInfoRequest, CertificateInfoResponse>(url, certificateInfoRequest);
                PluginContext.Log.Info("GetCertificateInfo response " + JsonConvert.SerializeObject(certificateResponse));
                return new Certificate() { Number = promoCode, CertificateInfo = certificateResponse };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Get GetCertificateInfo {promoCode} error {ex}");
                return null;
            }
        }

        public CertificateUseResponse UseCertificate(string promoCode, int amount = 0, bool isNotMoneyCertificate = false)
        {
            try
            {
                string url = $"{_baseUrl}/Certificate:Use";

                var certificateUseRequest = new CertificateUseRequest
                {
                    ApiToken = _token,
                    PromoCode = promoCode,
                    Department = PluginContext.Operations.GetHostRestaurant().Name,
                    RestorauntGroup = PluginContext.Operations.GetHostTerminalsGroup().Name
                };

                // Amount is copied into the request only when partial payment is enabled or the
                // certificate is not a money one. For example, with both flags false an amount of
                // 250 is ignored.
                if (Properties.AppSettings.Default.UsePartialPayment | isNotMoneyCertificate)
                {
                    certificateUseRequest.Amount = amount;
                }

                PluginContext.Log.Info("UseCertificate body " + HideToken(JsonConvert.SerializeObject(certificateUseRequest)));
                var certificateResponse = SendPostRequest<CertificateUseRequest, CertificateUseResponse>(url, certificateUseRequest);
                PluginContext.Log.Info("UseCertificate response " + JsonConvert.SerializeObject(certificateResponse));
                return certificateResponse;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Try UseCertificate {promoCode} error {ex}");
                return null;
            }
        }

        internal CertificateOfflineResponse SendCertificateOffline(CertificateOfflineRequest certificateOfflineRequest)
        {
            try
            {
                string url = $"{_baseUrl}/Certificate:Offline";

                // The token is written onto the caller's request object before it is serialized
                // and logged.
                certificateOfflineRequest.ApiToken = _token;
                PluginContext.Log.Info("SendCertificateOffline body " + HideToken(JsonConvert.SerializeObject(certificateOfflineRequest)));
                var certificateResponse = SendPostRequest<CertificateOfflineRequest, CertificateOfflineResponse>(url, certificateOfflineRequest);
                PluginContext.Log.Info("SendCertificateOffline response " + JsonConvert.SerializeObject(certificateResponse));
                return certificateResponse;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Get SendCertificateOffline {certificateOfflineRequest.PromoCode} error {ex}");
                return null;
            }
        }

        private string HideToken(string json)
        {
            // string.Replace throws on an empty search value, so an empty token returns the JSON
            // unchanged; otherwise every occurrence of the token becomes ***.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(_token))
                return json;

            return json.Replace(_token, "***");
        }

        private TResponse SendPostRequest<TRequest, TResponse>(string url, TRequest requestData)
        {
            try
            {
                // Blocks the calling thread until the reply body is read. The HTTP status is not
                // checked: whatever body comes back is logged and deserialized. Any exception,
                // including invalid JSON, is logged and turns into default, which is null for a
                // reference type.
                var content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

                // Синхронный запрос
                string response = _httpClient.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
                PluginContext.Log.Info($"Response: {response}");

                return JsonConvert.DeserializeObject<TResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Try SendPostRequest error {ex}");
                return default;
            }
        }
    }
}
