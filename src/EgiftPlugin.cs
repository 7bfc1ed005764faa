/*
 * Wires the e-gift certificate plug-in into the front. The constructor registers a payment
 * processor and picks the plug-in's payment types out of the front's list. It then adds three
 * buttons, subscribes handlers to screen, payment and order notifications and starts a web server,
 * keeping every returned disposable in one list. Two static file-backed caches, keyed by order id,
 * carry certificate state between the handlers and across restarts. When an order closes, its
 * applied certificate is redeemed through the service. Dispose unsubscribes the handlers and then
 * disposes every stored registration.
 */
using Common.Cache;
using Get.Front.Plugins.EGift.Models;
using Get.Front.Plugins.EGift.Properties;
using Get.Front.Plugins.EGift.WaiterApi;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.Plugins.EGift
{
    /// <summary>
    /// The plug-in's start: the front creates it and disposes it. It registers the payment
    /// processor, adds the buttons, subscribes to the front's notifications and starts the waiter
    /// web server; Dispose undoes each.
    /// </summary>
    public sealed class EgiftPlugin : IFrontPlugin
    {
        /// <summary>
        /// Registrations of certificates sold in orders and still to be sent, keyed by order id.
        /// </summary>
        public static EntityCache<CertificateOfflineRequest> PurchasedCertificates { get; } = new EntityCache<CertificateOfflineRequest>("PurchasedCertificates.json");

        /// <summary>
        /// Certificates applied to orders, keyed by order id.
        /// </summary>
        public static EntityCache<Certificate> EntitiesCache { get; } = new EntityCache<Certificate>("EntitiesCache.json");

        /// <summary>
        /// Maps the status number of the service's answer to the text shown to the cashier: not
        /// found, redeemed, expired, active. A number without an entry leaves the lookup null, and
        /// UseCertificateOnOrderClosed then shows its fallback text.
        /// </summary>
        public static readonly Dictionary<int, string> Status = new Dictionary<int, string>
        {
            { 1, "Не найден" },
            { 2, "Погашен" },
            { 3, "Просрочен" },
            { 4, "Активен" }
        };

        /// <summary>
        /// No art ships with the plug-in, so the payment-screen button gets a blank icon.
        /// </summary>
        public static byte[] IconForPayScreen { get; } = new byte[0];

        /// <summary>
        /// The button half stays reachable through this static property. The subscription half is
        /// also put into _subscriptions, so Dispose removes the button with the other
        /// registrations.
        /// </summary>
        public static (IPaymentScreenButton Button, IDisposable Subscription) ButtonSubscription { get; private set; }

        /// <summary>
        /// Every payment type whose payment system key equals the registered processor's key,
        /// filled once in the constructor. UseCertificateOnOrderClosed counts an order's payment
        /// toward redemption when its type id is any of these.
        /// </summary>
        public static List<IPaymentType> PaymentTypesEgift { get; private set; }

        /// <summary>
        /// FirstOrDefault gives null when the configured id is not among PaymentTypesEgift, which
        /// includes a type with that id but another payment system key.
        /// </summary>
        public static IPaymentType ExternalCertificatePaymentType { get; private set; }

        /// <summary>
        /// Found the same way as ExternalCertificatePaymentType, so it is also null when the
        /// configured id matches none of the plug-in's types.
        /// </summary>
        public static IPaymentType CertificateDiscountPaymentType { get; private set; }

        /// <summary>
        /// Holds the payment system registration, the button subscriptions and the web server;
        /// Dispose disposes them in the order they were added.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly CertificateService _certificateService;
        private readonly ApiEgift _apiEgift = new ApiEgift();

        public EgiftPlugin()
        {
            PluginContext.Log.Info("Starting E-Gift plug-in");
            var operations = PluginContext.Operations;

            var paymentProcessor = new EgiftPaymentProcessor();
            _subscriptions.Add(operations.RegisterPaymentSystem(paymentProcessor));
            PaymentTypesEgift = operations.GetPaymentTypes().Where(t => t.PaymentSystemKey == paymentProcessor.PaymentSystemKey).ToList();
            ExternalCertificatePaymentType = PaymentTypesEgift.FirstOrDefault(t => t.Id == AppSettings.Default.ExternalCertificatePaymentTypeId);
            CertificateDiscountPaymentType = PaymentTypesEgift.FirstOrDefault(t => t.Id == AppSettings.Default.CertificateDiscountPaymentTypeId);

            _certificateService = new CertificateService();
            _subscriptions.Add(operations.AddButtonToOrderEditScreen("E-Gift",
                x => _certificateService.ShowCardInputDialog(x.Order, x.OperationService, x.ViewManager)));
            _subscriptions.Add(operations.AddButtonToPluginsMenu("E-Gift: отправить сертификаты", _certificateService.ProcessPendingCertificates));
            // Pressing acts only when EntitiesCache holds a certificate for the order and that
            // certificate is of money type; any other order is left unchanged.
            ButtonSubscription = operations.AddButtonToPaymentScreen("E-Gift", false, true, x =>
            {
                if (EntitiesCache.TryGetById(x.Order.Id, out Certificate certificate) && certificate.CertificateInfo.Type == CertificateType.Money)
                {
                    paymentProcessor.AddOrUpdatePayment(x.Order, x.OperationService, certificate, x.OperationService.GetDefaultCredentials(), x.ViewManager);
                }
            }, IconForPayScreen);
            _subscriptions.Add(ButtonSubscription.Subscription);

            var notifications = PluginContext.Notifications;
            notifications.ScreenChanged += _certificateService.SetCurrentScreen;
            notifications.NavigatingToPaymentScreen += _certificateService.ValidateCertificateOnPaymentScreen;
            notifications.BeforeOrderPayment += _certificateService.ValidateCertificateBeforePayment;
            // OrderChanged gets two handlers, invoked in subscription order on every change of any
            // order: purchase registration first, then redemption on close.
            notifications.OrderChanged += _certificateService.RegisterCertificatePurchase;
            notifications.OrderChanged += UseCertificateOnOrderClosed;

            _subscriptions.Add(new EgiftWebServer());
            PluginContext.Log.Info("E-Gift plug-in started");
        }

        /// <summary>
        /// Redeems the certificate applied to a closed order: a money certificate by the sum of
        /// the order's e-gift payments, a dish certificate by one unit. Without an answer the
        /// entry stays, so a later change of the order tries again.
        /// </summary>
        private void UseCertificateOnOrderClosed(IOrder order)
        {
            // OrderChanged fires for every change, so orders that are not closed or have no
            // applied certificate return here untouched.
            if (order.Status != OrderStatus.Closed || !EntitiesCache.TryGetById(order.Id, out Certificate certificate))
            {
                return;
            }

            var isMoneyCertificate = certificate.CertificateInfo.Type == CertificateType.Money;
            // The decimal-to-int cast truncates. For example, e-gift payments of 150.75 and 200
            // sum to 350.75 and send 350. Payments of other types are not counted.
            var amount = isMoneyCertificate
                ? (int)order.Payments.Where(p => PaymentTypesEgift.Any(t => t.Id == p.Type.Id)).Sum(p => p.Sum)
                : 1;
            var response = _apiEgift.UseCertificate(certificate.Number, amount, !isMoneyCertificate);
            if (response == null)
            {
                PluginContext.Operations.AddErrorMessage($"Нет связи с сервисом. Сертификат {certificate.Number} не списан.", "E-Gift");
                return;
            }

            // Any answer removes the entry, even a refusal, so a refused certificate is not
            // retried on later changes. Only a null answer keeps it for another try.
            EntitiesCache.Delete(order.Id);
            if (response.Status != (int)CardStatus.Available)
            {
                // An unlisted status leaves status null, so the message falls back to its
                // unknown-status text; the warning logs the raw number.
                Status.TryGetValue(response.Status, out string status);
                PluginContext.Operations.AddErrorMessage($"Сертификат {certificate.Number} не списан: {status ?? "Неизвестный статус"}.", "E-Gift");
                PluginContext.Log.Warn($"Certificate {certificate.Number} for order {order.Id} was not redeemed, status {response.Status}");
            }
        }

        public void Dispose()
        {
            var notifications = PluginContext.Notifications;
            // The handlers are removed before the registrations and the web server are disposed. A
            // -= with the same method group removes the matching delegate.
            notifications.ScreenChanged -= _certificateService.SetCurrentScreen;
            notifications.NavigatingToPaymentScreen -= _certificateService.ValidateCertificateOnPaymentScreen;
            notifications.BeforeOrderPayment -= _certificateService.ValidateCertificateBeforePayment;
            notifications.OrderChanged -= _certificateService.RegisterCertificatePurchase;
            notifications.OrderChanged -= UseCertificateOnOrderClosed;

            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }

            PluginContext.Log.Info("E-Gift plug-in stopped");
        }
    }
}
