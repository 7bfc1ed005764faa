/*
 * Drives the plug-in end to end through FrontSession. Console lines such as new, add, pay,
 * payment, press, price and close go to the front; waiter HTTP calls go to checkin; lookups in the
 * certificate service show the results. Most tests start an order, attach a certificate by checkin
 * or by a Helper call, then check payments, items, the plug-in's static caches or the
 * certificate's balance. Each test uses a fresh session, and disposing it empties those caches.
 */
using Get.Front.Plugins.EGift;
using Get.Front.Plugins.EGift.Models;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace EGift.Tests
{
    /// <summary>
    /// One test a job, each from its start: the front creates the plug-in, a cashier types at the
    /// front's console, the waiter app calls over HTTP, the service stand-in answers.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartAddsButtonsServesTheWaiterAndQuitUndoesAll()
        {
            using var session = new FrontSession();
            // Three buttons are added at start, and the quit below must take all of them away.
            Assert.Equal(new[] { "E-Gift", "E-Gift: отправить сертификаты", "E-Gift" }, session.Front.Buttons.Select(b => b.Caption));
            // While the plug-in runs, adding item 200 at 1000 opens a dialog.
            Assert.Contains("[Диалог]", session.Run("new", "add 200 1000", ""));
            Assert.Equal(HttpStatusCode.NotFound, session.Waiter("loyalty").Status);

            session.Run("quit");
            Assert.Empty(session.Front.Buttons);
            // After quit the waiter web server no longer accepts connections, so the blocked HTTP
            // call throws.
            Assert.Throws<AggregateException>(() => session.Waiter("loyalty"));
            var output = session.Run("new", "add 200 1000", "pay", "payment 2");
            Assert.DoesNotContain("[Диалог]", output);
            // With the plug-in gone, payment type 2 is an ordinary payment of the full 1000 with
            // no split.
            Assert.Equal(new[] { "Сертификат E-Gift 1000" }, session.Payments());
        }

        [Fact]
        public void WaiterChecksInMoneyAndDishCertificates()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            var checkin = session.Waiter("checkin", "MONEY-1000");
            Assert.Equal(HttpStatusCode.OK, checkin.Status);
            Assert.Contains("Сертификат успешно добавлен", checkin.Body);
            // Checkin stores the looked-up certificate in the cache under the order id.
            Assert.True(EgiftPlugin.EntitiesCache.TryGetById(session.Order.Id, out var cached));
            Assert.Equal(1000, cached.CertificateInfo.Balance);
            Assert.Contains("уже добавлен к заказу", session.Waiter("checkin", "MONEY-1000").Body);
            // Only checkin is served here; the other routes answer NotFound.
            Assert.Equal(HttpStatusCode.NotFound, session.Waiter("checkout").Status);
            Assert.Equal(HttpStatusCode.NotFound, session.Waiter("paymentLimits").Status);

            session.Run("new", "add 101");
            Assert.Equal(HttpStatusCode.OK, session.Waiter("checkin", "PACKAGE-1").Status);
            // PACKAGE-1 adds two gift items next to the ordered one and a single discount of 550,
            // which leaves 250 to pay.
            Assert.Equal(new[] { "Капучино", "Десерт (подарок)", "Кофе (подарок)" }, session.Order.ItemList.Select(i => i.Product.Name));
            Assert.Equal(550, session.Order.DiscountList.Single().DiscountSum);
            Assert.Equal(250, session.Order.ResultSum);

            // A certificate the order refuses (its gift discount is taken) is not reported as added.
            var refused = session.Waiter("checkin", "SERVICE-1");
            Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
            Assert.Contains("Не удалось применить сертификат SERVICE-1", refused.Body);
            Assert.Equal(3, session.Order.ItemList.Count);
        }

        [Theory]
        [InlineData("NO-SUCH-1", "Не удалось найти введенный сертификат по его номеру NO-SUCH-1!")]
        [InlineData("USED-1", "Сертификат с номером USED-1 уже был погашен!")]
        [InlineData("EXPIRED-1", "Сертификат с номером EXPIRED-1 просрочен!")]
        public void WaiterCheckInRefusesUnusableCertificates(string code, string message)
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            var checkin = session.Waiter("checkin", code);
            Assert.Equal(HttpStatusCode.BadRequest, checkin.Status);
            Assert.Contains(message, checkin.Body);
            // A refused code leaves nothing in the cache.
            Assert.Empty(EgiftPlugin.EntitiesCache.Keys);
        }

        [Fact]
        public void PaymentOfAnEgiftTypeSplitsTheCachedMoneyCertificate()
        {
            using var session = new FrontSession();
            // Only the signed-in cashier: no user answers a PIN that the code names.
            session.Front.Data.Users.RemoveAll(u => u.Pin.StartsWith("<"));
            session.Run("new", "add 101", "add 102");
            session.Waiter("checkin", "MONEY-1000");
            // Items 101 and 102 come to 650. Payment type 2 becomes 520 of certificate and 130 of
            // discount, a 0.8 share, and no dialog is shown.
            var output = session.Run("pay", "payment 2");
            Assert.DoesNotContain("[Диалог]", output);
            Assert.Equal(new[] { "Сертификат E-Gift 520", "Скидка по сертификату E-Gift 130" }, session.Payments());
        }

        [Fact]
        public void PartialPaymentAsksTheAmount()
        {
            using var session = new FrontSession(usePartialPayment: true);
            session.Run("new", "add 101", "add 102");
            session.Waiter("checkin", "MONEY-1000");
            // With partial payment on, 300 is typed at the prompt and split in the same 0.8 share:
            // 240 and 60.
            Assert.Contains("[Диалог] Введите сумму для списания бонусов", session.Run("pay", "payment 2", "300"));
            Assert.Equal(new[] { "Сертификат E-Gift 240", "Скидка по сертификату E-Gift 60" }, session.Payments());
        }

        [Fact]
        public void PaymentScreenButtonAppliesTheCachedMoneyCertificate()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            session.Waiter("checkin", "MONEY-1000");
            // The third button on the payment screen uses the certificate that checkin cached,
            // splitting the 250 of item 101 into 200 and 50.
            session.Run("pay", "press 3");
            Assert.Equal(new[] { "Сертификат E-Gift 200", "Скидка по сертификату E-Gift 50" }, session.Payments());
        }

        [Fact]
        public void OrderScreenButtonLooksUpTheCodeAndItsWindowAppliesAndDetaches()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            // The code comes as card input between ; and ?, and its lookup reaches the point where
            // the certificate window is created.
            var output = session.Run("press 1", "card:;SERVICE-1?");
            Assert.Contains("[Диалог] E-Gift отсканируйте карту или введите ее вручную", output);
            // WPF does not run here: the run ends where the certificate window is created.
            Assert.Contains("Возникла ошибка при получении данных, проверьте интернет соединение", output);
            // The button alone applies nothing, so the order keeps its one item.
            Assert.Single(session.Order.ItemList);

            // What the window's buttons call: OK applies, "Отвязать" detaches.
            var helper = new Helper();
            var certificate = session.Lookup("SERVICE-1");
            Assert.True(helper.ApplyCertificateToOrder(session.Order, session.Front, certificate));
            Assert.Equal(250, session.Order.ResultSum);
            Assert.Equal(2, session.Order.ItemList.Count);
            // Detaching takes back both the gift item and the discount.
            Assert.True(helper.OnCertificateCanceled(null, EventArgs.Empty, session.Order, session.Front));
            Assert.Equal(new[] { "Капучино" }, session.Order.ItemList.Select(i => i.Product.Name));
            Assert.Empty(session.Order.DiscountList);
        }

        [Fact]
        public void PaymentWithoutCachedCertificateAsksForACodeAndRefusesDishCertificates()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            var output = session.Run("pay", "payment 2", "SERVICE-1");
            Assert.Contains("[Диалог] E-Gift отсканируйте карту или введите ее вручную", output);
            Assert.Contains("проверьте интернет соединение", output);
            // The code typed on the payment screen adds no payment.
            Assert.Empty(session.Order.PaymentList);

            // What the window's OK calls from there.
            Assert.False(new Helper().ApplyCertificateToOrder(session.Order, session.Front, session.Lookup("SERVICE-1"), "CollectData"));
            // Run with no lines returns what the Helper call wrote to the console.
            Assert.Contains("Отсканируйте сертификат на экране заказа", session.Run());
            Assert.Single(session.Order.ItemList);
        }

        [Fact]
        public void SoldCertificateIsRegisteredWhenTheOrderIsPaid()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101", "add 200 1500", "GIFT-7");
            // Typing GIFT-7 after adding item 200 at 1500 registers the sale under the order id.
            Assert.True(EgiftPlugin.PurchasedCertificates.TryGetById(session.Order.Id, out var registration));
            Assert.Equal(1500, registration.Amount);
            session.Run("price 2 2000");
            // The registration fetched earlier shows the new price without being read again, since
            // the cache hands back its stored instance.
            Assert.Equal(2000, registration.Amount);

            Assert.Contains("Сертификат успешно создан", session.Run("pay", "payment 1", "close"));
            // Once the order is paid and the registration sent, it leaves the cache, and the
            // service now holds GIFT-7 as a money certificate of 2000.
            Assert.Empty(EgiftPlugin.PurchasedCertificates.Keys);
            var sold = session.Lookup("GIFT-7").CertificateInfo;
            Assert.Equal((4, 2000, 2000, CertificateType.Money), (sold.Status, sold.Denomination, sold.Balance, sold.Type));
        }

        [Fact]
        public void PluginsMenuSendsTheWaitingRegistrations()
        {
            using var session = new FrontSession();
            var refused = Guid.NewGuid();
            // A waiting registration with an empty code is put in by hand before the sale.
            EgiftPlugin.PurchasedCertificates.AddOrUpdate(refused, new CertificateOfflineRequest { PromoCode = "", Amount = 500 });
            session.ServiceDown();
            var output = session.Run("new", "add 200 700", "GIFT-8", "pay", "payment 1", "close");
            Assert.Contains("Нет связи с сервисом. Сертификат не зарегистрирован.", output);
            // With the service down, the new sale stays waiting next to the hand-made one.
            Assert.Equal(2, EgiftPlugin.PurchasedCertificates.Keys.Count);

            session.ServiceUp();
            // Button 2 sends every waiting registration: the empty code is refused and stays,
            // while GIFT-8 goes through with its 700.
            Assert.Contains("[Ошибка E-Gift] Введённые данные сертификата не соответствуют требованиям", session.Run("press 2"));
            Assert.Equal(new[] { refused }, EgiftPlugin.PurchasedCertificates.Keys);
            Assert.Equal(700, session.Lookup("GIFT-8").CertificateInfo.Balance);
        }

        [Fact]
        public void ClosingTheOrderRedeemsItsCertificate()
        {
            using var session = new FrontSession();
            session.Run("new", "add 102");
            session.Waiter("checkin", "SUBSCRIPTION-5");
            session.Run("pay", "payment 1", "close");
            // Closing the order redeems SUBSCRIPTION-5 and drops its cache entry; its balance then
            // reads 2.
            Assert.Empty(EgiftPlugin.EntitiesCache.Keys);
            Assert.Equal(2, session.Lookup("SUBSCRIPTION-5").CertificateInfo.Balance);
        }

        [Fact]
        public void ReturnOfAnEgiftPaymentIsRefused()
        {
            using var session = new FrontSession();
            session.Run("new", "add 101");
            session.Waiter("checkin", "MONEY-1000");
            var output = session.Run("pay", "payment 2", "close", "return");
            Assert.Contains("Заказ №1 закрыт", output);
            Assert.Contains("[Ошибка] Возврат оплаты e-gift не поддерживается.", output);
            // The order is closed, but its e-gift payment is not returned.
            Assert.DoesNotContain("возвращён", output);
        }
    }
}
