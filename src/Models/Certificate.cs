/*
 * Data contracts for the e-gift certificate service, mapped to its snake_case JSON names with
 * Newtonsoft attributes. The info, use and offline requests share the token, client and promo-code
 * fields of CertificateInfoRequest. The window and check-in code compare the info response's
 * integer status code against CardStatus. Certificate pairs a looked-up info response with the
 * number it was looked up by, and CertificateType travels in JSON as its display strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Get.Front.Plugins.EGift.Models
{
    /// <summary>
    /// Number holds the code the certificate was looked up by, and the check-in endpoint compares
    /// it with a new request to detect a repeat.
    /// </summary>
    public class Certificate
    {
        public CertificateInfoResponse CertificateInfo { get; set; }
        public string Number { get; set; }
    }

    public class CertificateOffline
    {
        public CertificateOfflineRequest CertificateOfflineRequest { get; set; }
        public bool IsCertificateSend { get; set; }
    }

    /// <summary>
    /// Inherits api_token, client_id and promo_code, so a serialized offline request carries six
    /// fields.
    /// </summary>
    public class CertificateOfflineRequest : CertificateInfoRequest
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("payment_amount")]
        public decimal PaymentAmount { get; set; }
    }

    public class CertificateOfflineResponse
    {
        [JsonProperty("status_code")]
        public int StatusCode { get; set; }

        [JsonProperty("certificate_id")]
        public string CertificateId { get; set; }
    }

    public class CertificateUseRequest : CertificateInfoRequest
    {
        [JsonProperty("department")]
        public string Department { get; set; }

        [JsonProperty("order_number")]
        public string OrderNumber { get; set; }

        [JsonProperty("restoraunt_group")]
        public string RestorauntGroup { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore a null Amount leaves the "amount" key out of the JSON
        /// entirely rather than sending null.
        /// </summary>
        [JsonProperty("amount", NullValueHandling = NullValueHandling.Ignore)]
        public int? Amount { get; set; }
    }

    public class CertificateInfoRequest
    {
        [JsonProperty("api_token")]
        public string ApiToken { get; set; }

        [JsonProperty("client_id")]
        public string ClientID { get; set; }

        [JsonProperty("promo_code")]
        public string PromoCode { get; set; }
    }

    public class CertificateInfoResponse
    {
        /// <summary>
        /// Holds the raw service status code: values 1 to 4 match CardStatus, the window shows any
        /// other code as an unknown status, and check-in rejects it.
        /// </summary>
        [JsonProperty("status_code")]
        public int Status { get; set; }

        [JsonProperty("denomination")]
        public int Denomination { get; set; }

        [JsonProperty("validity_date")]
        public string ValidityDate { get; set; }

        [JsonProperty("balance")]
        public int Balance { get; set; }

        [JsonProperty("services_ids")]
        public List<Guid> ServicesIds { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("payment_amount")]
        public int PaymentAmount { get; set; }

        [JsonProperty("operatingExpenses")]
        public bool OperatingExpenses { get; set; }

        [JsonProperty("type")]
        public CertificateType Type { get; set; }
    }

    /// <summary>
    /// StringEnumConverter writes each member as the EnumMember string below and reads those
    /// strings back to the member.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum CertificateType
    {
        [EnumMember(Value = "Сертификат на услугу")]
        Service = 0,
        [EnumMember(Value = "Сертификат на пакет")]
        SubscriptionPackage = 1,
        [EnumMember(Value = "Номинальный сертификат")]
        Money = 2,
        [EnumMember(Value = "Абонемент")]
        Subscription = 3
    }

    /// <summary>
    /// The service's status codes, as the waiter check-in reads them.
    /// </summary>
    public enum CardStatus
    {
        NotFound = 1,
        Redeemed = 2,
        Expire = 3,
        Available = 4
    }

    /// <summary>
    /// Deserialization keeps only status_code, and any other fields in the reply are dropped.
    /// </summary>
    public class CertificateUseResponse
    {
        [JsonProperty("status_code")]
        public int Status { get; set; }
    }

    /// <summary>
    /// Same type/content shape as RequestCertificate, which the check-in endpoint parses from a QR
    /// value.
    /// </summary>
    public class QR
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
