/*
 * Default is set by the type's static initializer on first access. A missing or unreadable
 * AppSettings.json makes that access throw TypeInitializationException, and every later access
 * throws it too. Keys absent from the JSON keep the property's default value.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Get.Front.Plugins.EGift.Properties
{
    /// <summary>
    /// The plug-in's settings, read once from AppSettings.json beside the plug-in's DLL.
    /// </summary>
    public class AppSettings
    {
        public static AppSettings Default { get; } = JsonConvert.DeserializeObject<AppSettings>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "AppSettings.json")));

        public string Token { get; set; }
        public string ClientID { get; set; }
        public string EndpointUrl { get; set; }
        public bool UsePartialPayment { get; set; }
        public Guid CertificatePurchaseTriggerProductId { get; set; }
        public Guid CertificateSubscriptionDiscountTypeId { get; set; }
        public int WaiterWebServerPort { get; set; }
        public Guid ExternalCertificatePaymentTypeId { get; set; }
        public Guid CertificateDiscountPaymentTypeId { get; set; }
    }
}
