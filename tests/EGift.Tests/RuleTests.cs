/*
 * Tests single rules behind the jobs. It calls EgiftPaymentProcessor, Helper and
 * CertificateService directly on a FrontSession's order, often with a certificate built in code
 * from a chosen denomination, payment amount and balance. Covered are the money split, partial
 * amounts, mapping of registration answers, zero-price certificates, refusals of dish
 * certificates, detaching, and failures of the service.
 */
using Get.Front.Plugins.EGift;
using Get.Front.Plugins.EGift.Models;
using Resto.Front.Api.Data.Orders;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EGift.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a money certificate with the given numbers. Payment amount over denomination is
        /// the share paid as certificate, and the rest goes to discount.
        /// </summary>
        private static Certificate Money(int denomination, int paymentAmount, int balance) => new Certificate
        {
            Number = "M-1",
            CertificateInfo = new CertificateInfoResponse { Status = 4, Type = CertificateType.Money, Denomination = denomination, PaymentAmount = paymentAmount, Balance = balance }
        };

        /// <summary>
        /// Calls the payment processor directly with the front's default credentials, passing the
        /// front in both of its front arguments.
        /// </summary>
        private static void Pay(FrontSession session, Certificate certificate) =>
            new EgiftPaymentProcessor().AddOrUpdatePayment(session.Order, session.Front, certificate, session.Front.GetDefaultCredentials(), session.Front);

        [Fact]
        public void MoneyPaymentSplitsInTheRatioAndReplacesOnlyEgiftPayments()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101", "payment 1 100", "payment 2 50");
            // The certificate covers 250: 250 × 777 / 999 = 194.44 as certificate and 55.56 as
            // discount. The cash 100 stays, and the earlier payment of type 2 is replaced.
            Pay(session, Money(999, 777, 1000));
            Assert.Equal(new[] { "Наличные 100", "Сертификат E-Gift 194.44", "Скидка по сертификату E-Gift 55.56" }, session.Payments());

            // Paying again replaces the previous e-gift payments instead of adding to them; a
            // payment amount equal to the denomination gives only a certificate payment.
            Pay(session, Money(1000, 1000, 1000));
            Assert.Equal(new[] { "Наличные 100", "Сертификат E-Gift 250" }, session.Payments());
            // A payment amount of 0 puts all 250 into discount, and so does a denomination of 0 on
            // the next call.
            Pay(session, Money(1000, 0, 1000));
            Assert.Equal(new[] { "Наличные 100", "Скидка по сертификату E-Gift 250" }, session.Payments());
            Pay(session, Money(0, 0, 1000));
            Assert.Equal(new[] { "Наличные 100", "Скидка по сертификату E-Gift 250" }, session.Payments());
        }

        [Fact]
        public void MoneyPaymentWithoutPartialPaymentTakesTheSmallerOfBalanceAndTotal()
        {
            using var session = new FrontSession();
            session.Run("new", "add 102");
            // Item 102 costs more than the 300 left on the certificate, so without partial payment
            // only the balance is taken.
            Pay(session, Money(1000, 1000, 300));
            Assert.Equal(new[] { "Сертификат E-Gift 300" }, session.Payments());
        }

        [Fact]
        public void PartialPaymentAmountIsRefusedOverTheBalanceAndCutToTheTotal()
        {
            using var session = new FrontSession(usePartialPayment: true);
            session.Run("new", "add 101");
            var processor = new EgiftPaymentProcessor();
            // Feeds one answer to the amount prompt and returns the sum the processor settles on.
            int Ask(string answer)
            {
                session.Front.In = new StringReader(answer);
                return processor.ShowAndCalculateSumForPay(session.Order, Money(1000, 800, 500), session.Front, session.Front, session.Front.GetDefaultCredentials());
            }

            // 600 is over the balance of 500, so nothing is paid and the balance is shown.
            Assert.Equal(0, Ask("600"));
            Assert.Contains("больше доступного номинала сертификата! Баланс сертификата: 500", session.Run());
            // 400 fits the balance but is cut down to the order's 250.
            Assert.Equal(250, Ask("400"));
            Assert.Equal(0, Ask(""));
        }

        [Fact]
        public void SendingARegistrationMapsTheServiceStatuses()
        {
            using var session = new FrontSession();
            var service = new CertificateService();
            Assert.Equal((true, "Сертификат успешно создан"), service.TrySendCertificateToService(new CertificateOfflineRequest { PromoCode = "GIFT-9", Amount = 100 }));
            // A second send of the same code still counts as successful.
            Assert.True(service.TrySendCertificateToService(new CertificateOfflineRequest { PromoCode = "GIFT-9", Amount = 100 }).IsSuccessful);
            // A request without an amount makes the call throw instead of returning a result.
            Assert.Throws<OperationCanceledException>(() => service.TrySendCertificateToService(new CertificateOfflineRequest { PromoCode = "GIFT-9" }));
            session.ServiceDown();
            Assert.False(service.TrySendCertificateToService(new CertificateOfflineRequest { PromoCode = "GIFT-9", Amount = 100 }).IsSuccessful);

            // Each of these service status codes maps to its own failure message.
            foreach (var (status, message) in new[] { (4, "Внутренняя ошибка сервиса"), (7, "Непредвиденная ошибка при создании сертификата") })
            {
                // The listener answers one request and is disposed at the end of each pass.
                using var listener = Answering($"{{\"status_code\":{status}}}");
                Assert.Equal((false, message), new CertificateService().TrySendCertificateToService(new CertificateOfflineRequest { PromoCode = "GIFT-9", Amount = 100 }));
            }
        }

        /// <summary>
        /// A service at EndpointUrl that gives every request the same answer.
        /// </summary>
        private static HttpListener Answering(string json)
        {
            // Uses a free port and points EndpointUrl at it without the trailing slash. A
            // background task answers only the first request, so later requests get no answer.
            var listener = new HttpListener();
            var url = $"http://localhost:{FrontSession.FreePort()}/";
            listener.Prefixes.Add(url);
            listener.Start();
            Get.Front.Plugins.EGift.Properties.AppSettings.Default.EndpointUrl = url.TrimEnd('/');
            Task.Run(() =>
            {
                var context = listener.GetContext();
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            return listener;
        }

        [Fact]
        public void CertificateOfZeroValueIsWarnedOnThePaymentScreenAndCannotBePaid()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101", "add 200");
            // Item 200 added with no price is a certificate of 0: the payment screen warns, and
            // closing is refused, so the order stays New.
            Assert.Contains("Стоимость сертификата не может быть 0", session.Run("pay"));
            Assert.Contains("Не удалось выпустить сертификат с 0 стоимостью.", session.Run("payment 1", "close"));
            Assert.Equal(OrderStatus.New, session.Order.Status);
        }

        [Fact]
        public void RegistrationIsDroppedWithItsItemAndAskedOnlyOnTheOrderScreen()
        {
            using var session = new FrontSession();
            // Setting the price to 0 drops the registration made with GIFT-1.
            session.Run("new", "add 200 1000", "GIFT-1", "price 1 0");
            Assert.Empty(EgiftPlugin.PurchasedCertificates.Keys);
            // A nonzero price asks for the code again and registers it.
            session.Run("price 1 800", "GIFT-1");
            Assert.Single(EgiftPlugin.PurchasedCertificates.Keys);
            session.Run("delete 1");
            Assert.Empty(EgiftPlugin.PurchasedCertificates.Keys);

            // Adding a certificate item on the payment screen neither asks for a code nor
            // registers one.
            Assert.DoesNotContain("[Диалог]", session.Run("new", "pay", "add 200 1000"));
            Assert.Empty(EgiftPlugin.PurchasedCertificates.Keys);
        }

        [Fact]
        public void DishCertificatesAreRefusedWithoutBalanceOrDiscountTypeOrWhileOneIsApplied()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            var helper = new Helper();
            var subscription = session.Lookup("SUBSCRIPTION-5");
            // The balance is set to 0 here, so the refusal is for the balance.
            subscription.CertificateInfo.Balance = 0;
            Assert.False(helper.ApplyCertificateToOrder(session.Order, session.Front, subscription));
            Assert.Contains("Баланс сертификата истек", session.Run());

            // With the first discount type inactive, the certificate's discount cannot be found.
            session.Front.Data.DiscountTypes[0].IsActive = false;
            Assert.False(helper.ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("SERVICE-1")));
            Assert.Contains("Скидка не найдена или имеет неверные настройки", session.Run());
            session.Front.Data.DiscountTypes[0].IsActive = true;

            Assert.True(helper.ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("SERVICE-1")));
            // A second dish certificate is refused while SERVICE-1 is applied; the cache keeps
            // SERVICE-1 and the order keeps two items.
            Assert.False(helper.ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("PACKAGE-1")));
            Assert.Contains("Скидка уже была добавлена в заказ", session.Run());
            Assert.Equal(2, session.Order.ItemList.Count);
            EgiftPlugin.EntitiesCache.TryGetById(session.Order.Id, out var cached);
            Assert.Equal("SERVICE-1", cached.Number);
        }

        [Fact]
        public void DetachingRemovesPrintedGiftsThroughTheRemovalTypeAndKeepsMoneyCertificates()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            var helper = new Helper();
            helper.ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("PACKAGE-1"));
            // Printing comes before detaching, so the gifts are removed through the removal type
            // with the comment checked below.
            session.Run("print");
            Assert.True(helper.OnCertificateCanceled(null, EventArgs.Empty, session.Order, session.Front));
            Assert.Contains("[Удаление] Отвязка без списания: Отвязка сертификата", session.Run());
            Assert.Equal(new[] { "Капучино" }, session.Order.ItemList.Select(i => i.Product.Name));
            Assert.Empty(session.Order.DiscountList);

            session.Run("new", "add 101");
            helper.ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("MONEY-1000"));
            // A money certificate is not detached this way: the call returns false and the cache
            // entry stays.
            Assert.False(helper.OnCertificateCanceled(null, EventArgs.Empty, session.Order, session.Front));
            Assert.True(EgiftPlugin.EntitiesCache.Contains(session.Order.Id));
        }

        [Fact]
        public void WaiterCheckInReadsQrContentAndAnswersAnUnknownOrder()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            // The value may be QR JSON whose content is the code, and that code is cached just as
            // plain text would be.
            Assert.Equal(HttpStatusCode.OK, session.Waiter("checkin", "{\"type\":\"qr\",\"content\":\"MONEY-1000\"}").Status);
            EgiftPlugin.EntitiesCache.TryGetById(session.Order.Id, out var cached);
            Assert.Equal("MONEY-1000", cached.Number);
            Assert.Contains("уже добавлен к заказу", session.Waiter("checkin", "{\"type\":\"qr\",\"content\":\"MONEY-1000\"}").Body);

            // An order id the front does not know gives BadRequest.
            var unknown = session.Waiter("checkin", "MONEY-1000", Guid.NewGuid());
            Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
            Assert.Contains("Ошибка при добавлении сертификата", unknown.Body);
        }

        [Fact]
        public void RedemptionWithoutAnswerKeepsTheCertificate()
        {
            using var session = new FrontSession();
            session.Run("new", "add 102");
            session.Waiter("checkin", "SUBSCRIPTION-5");
            session.ServiceDown();
            // With no answer from the service at close, the certificate is not redeemed and stays
            // cached for the order.
            Assert.Contains("Нет связи с сервисом. Сертификат SUBSCRIPTION-5 не списан.", session.Run("pay", "payment 1", "close"));
            Assert.True(EgiftPlugin.EntitiesCache.Contains(session.Order.Id));
        }
    }
}
