/*
 * Applies and removes e-gift certificates on front-end orders. A scanned code is either looked up
 * online and shown in a confirmation window, or recorded as an offline purchase. Confirming
 * applies the certificate according to its type: gift products plus a selective discount, a
 * payment-screen button update, or rejection. Applied certificates are cached by order id so that
 * cancelling can undo what was added. Every order change goes through ExecuteWithOrderRetry, which
 * reloads the order and retries on version conflicts; helpers also remove e-gift payments and
 * parse QR payloads.
 */
using Get.Front.Plugins.EGift.Models;
using Get.Front.Plugins.EGift.Properties;
using Get.Front.Plugins.EGift.WPF;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.Plugins.EGift
{
    /// <summary>
    /// Instance methods share no instance state; the only shared state is the static window field
    /// and the plugin-wide caches on EgiftPlugin.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Static, so every Helper instance and every call shares one reference; each new
        /// certificate window replaces the previous one here.
        /// </summary>
        static CertificateWpf certificateWindow { get; set; } = null;

        public bool ProcessCertificateCode(IOrder order, Resto.Front.Api.IOperationService os, string card, decimal priceItem = 0, bool isOfflineCertificate = false, string source = "")
        {
            try
            {
                PluginContext.Log.Info($"Start ProcessCertificateCode for order {order.Id} with card {card}. Source {source}");
                // Online codes are validated against the e-gift API; offline ones are trusted as
                // given and only recorded with the supplied price.
                if (!isOfflineCertificate)
                {
                    var apiEgift = new ApiEgift();

                    var certificate = apiEgift.GetCertificateInfo(card);
                    // A response without CertificateInfo is treated as a failed lookup, so nothing
                    // is shown and nothing is applied.
                    if (certificate.CertificateInfo == null)
                    {
                        PluginContext.Operations.AddErrorMessage("Возникла ошибка при получении данных", "E-Gift");
                        PluginContext.Log.Error($"CheckCode order {order.Id} error");
                        return false;
                    }

                    // The window is built and shown through the UI dispatcher because WPF objects
                    // must be created on the UI thread.
                    BeOpen.Front.UI.UiDispatcher.DispatcherCallback(() =>
                    {
                        certificateWindow = new CertificateWpf(certificate, order.Id);

                        // The OK handler is the point where the certificate actually changes the
                        // order; until the user confirms, the order is untouched.
                        certificateWindow.OkClicked += (sender, e) =>
                        {
                            if (ApplyCertificateToOrder(order, os, certificate, source))
                            {
                                PluginContext.Operations.AddNotificationMessage("E-Gift: Сертификат добавлен.", "E-Gift");
                            }
                        };
                        // Cancel runs the undo path, which only acts if this order already has a
                        // certificate in EntitiesCache.
                        certificateWindow.CancelClicked += (sender, e) => { OnCertificateCanceled(sender, e, order, os); };
                        certificateWindow.ShowDialog();
                    });
                }
                else
                {
                    // The scanned card text becomes the promo code and priceItem becomes the
                    // amount, with Source fixed to "offline".
                    var certificateInfo = new CertificateOfflineRequest()
                    {
                        Amount = priceItem,
                        ApiToken = AppSettings.Default.Token,
                        ClientID = AppSettings.Default.ClientID,
                        PromoCode = card,
                        Source = "offline"
                    };
                    // Stored per order id so that later processing can find the offline purchase
                    // for this order.
                    EgiftPlugin.PurchasedCertificates.AddOrUpdate(order.Id, certificateInfo);

                    BeOpen.Front.UI.UiDispatcher.DispatcherCallback(() =>
                    {
                        // The offline window gets no OK or Cancel handlers, so nothing is applied
                        // to the order from here.
                        certificateWindow = new CertificateWpf(certificateInfo, order.Id);
                        certificateWindow.ShowDialog();
                    });
                }
                // True means the code was accepted and the window dispatched; it does not report
                // whether the user confirmed or the certificate was applied.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including network failures inside GetCertificateInfo, is reported
                // to the cashier as a connection problem.
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при получении данных, проверьте интернет соединение", "E-Gift");
                PluginContext.Log.Error($"Unexpected error in ProcessCertificateCode (Order {order.Id}): {ex}");
                return false;
            }
        }



        /// <summary>
        /// Удаляет все платежи с типом EGift класса
        /// Используется для удаления при оплате. Чтобы не было моментов оплаты 2мя наборами скидок
        /// </summary>
        public static bool DeletePayments(IOperationService operationService, IOrder order)
        {
            try
            {
                // Credentials are taken once and reused for every deletion in the loop.
                var credentials = operationService.GetDefaultCredentials();
                order = operationService.GetOrderById(order.Id);
                // A payment matches when its type id equals the id of any payment type in
                // EgiftPlugin.PaymentTypesEgift; the list is copied first so deleting does not
                // disturb the enumeration.
                var listPayments = order.Payments.Where(p => EgiftPlugin.PaymentTypesEgift.Any(i => p.Type.Id == i.Id)).ToList();
                foreach (var payment in listPayments)
                {
                    PluginContext.Log.Info($"Deleting payment {payment.Id} of type {payment.Type.Name} from order {order.Id}");
                    // Each deletion changes the order version, so the order is reloaded before
                    // every delete rather than reusing the stale instance.
                    order = operationService.GetOrderById(order.Id);
                    operationService.DeletePaymentItem(payment, order, credentials);
                }
                // On an exception the payments deleted so far stay deleted and false is returned.
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error deleting payments: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Удаляет все платежи с типом EGift класса
        /// Используется для удаления при оплате. Чтобы не было моментов оплаты 2мя наборами скидок
        /// </summary>
        public static void DeletePayments(Resto.Front.Api.Editors.IEditSession editSession, IOrder order)
        {
            try
            {
                // Authenticates with a fixed PIN before reading and editing the order.
                PluginContext.Operations.AuthenticateByPin("<ADMIN_PIN>");
                order = PluginContext.Operations.GetOrderById(order.Id);
                // Same type-id filter as the IOperationService overload, but deletions go through
                // the caller's edit session.
                var listPayments = order.Payments.Where(p => EgiftPlugin.PaymentTypesEgift.Any(i => p.Type.Id == i.Id)).ToList();
                foreach (var payment in listPayments)
                {
                    PluginContext.Log.Info($"Deleting payment {payment.Id} of type {payment.Type.Name} from order {order.Id}");
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    editSession.DeletePaymentItem(payment, order);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the caller gets no signal of failure.
                PluginContext.Log.Error($"Error deleting payments: ", ex);
            }
        }

        public bool ApplyCertificateToOrder(IOrder order, Resto.Front.Api.IOperationService os, Certificate certificate, string source = "")
        {
            try
            {
                PluginContext.Log.Info($"Start applying certificate. OrderId={order.Id}, CertType={certificate.CertificateInfo.Type}, Source={source}");

                // The certificate type decides what is added: gift products and discount for
                // Service, SubscriptionPackage and Subscription, only a payment button for Money.
                switch (certificate.CertificateInfo.Type)
                {
                    case CertificateType.Service:
                    case CertificateType.SubscriptionPackage:

                        // Product-granting certificates are refused when the scan came from the
                        // "CollectData" source; the cashier must rescan on the order screen.
                        if (source == "CollectData")
                        {
                            PluginContext.Operations.AddErrorMessage("Не удалось применить сертификат. Отсканируйте сертификат на экране заказа.", "E-Gift");
                            PluginContext.Log.Error($"Certificate rejected by source restriction. Type={certificate.CertificateInfo.Type}, Source={source}");
                            return false;
                        }

                        if (!AddCertificateGiftDishesAndDiscounts(certificate.CertificateInfo, os, order))
                            return false;
                        break;

                    case CertificateType.Money:
                        // Money certificates add nothing to the order here; they only switch the
                        // payment-screen button state.
                        PluginContext.Operations.UpdatePaymentScreenButtonState(EgiftPlugin.ButtonSubscription.Button, "", false, true, EgiftPlugin.IconForPayScreen);
                        break;

                    case CertificateType.Subscription:

                        if (source == "CollectData")
                        {
                            PluginContext.Operations.AddErrorMessage("Не удалось применить сертификат. Отсканируйте сертификат на экране заказа.", "E-Gift");
                            PluginContext.Log.Error("Certificate rejected by source restriction. Type=Subscription, Source=" + source);
                            return false;
                        }

                        // Subscriptions additionally require a positive balance before the same
                        // gift-product path runs.
                        if (!AddSubscriptionDishWithDiscount(certificate.CertificateInfo, os, order))
                            return false;
                        break;

                    default:
                        // Unknown types fail without a message and are not cached.
                        return false;
                }

                // Cached only after success; OnCertificateCanceled relies on this entry to decide
                // what to undo.
                EgiftPlugin.EntitiesCache.AddOrUpdate(order.Id, certificate);
                return true;
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при применении сертификата. Подробности смотри в логе плагина", "E-Gift");
                // The exception is written at Info level, not Error.
                PluginContext.Log.Info($"{e}");
                return false;
            }
        }

        public bool OnCertificateCanceled(object sender, EventArgs e, IOrder order, Resto.Front.Api.IOperationService os)
        {
            PluginContext.Log.Info($"Certificate cancellation requested for order {order.Id}.");
            // Without a cached certificate there is nothing to undo and the method simply returns
            // true.
            if (EgiftPlugin.EntitiesCache.TryGetById(order.Id, out var cert))
            {
                // For Money certificates cancelling only resets the payment button and returns
                // false; no order items are touched.
                if (cert.CertificateInfo.Type == CertificateType.Money)
                {
                    PluginContext.Operations.UpdatePaymentScreenButtonState(EgiftPlugin.ButtonSubscription.Button, "", false, true, EgiftPlugin.IconForPayScreen);
                    return false;
                }
                else
                {
                    // The removal result is ignored, so true is returned even if removing rewards
                    // failed; the cache entry is left in place.
                    RemoveCertificateRewards(cert.CertificateInfo, os, order);
                }
            }
            return true;
        }

        private bool RemoveCertificateRewards(CertificateInfoResponse certificateInfo, Resto.Front.Api.IOperationService os, IOrder order)
        {
            try
            {
                PluginContext.Log.Info("Start RemoveCertificateRewards");
                var credentials = os.GetDefaultCredentials();

                // Remove applied discounts
                ExecuteWithOrderRetry(os, order, (currentOrder) =>
                {
                    // Only the first discount of the configured type is removed; the type id comes
                    // from application settings.
                    var discount = currentOrder.Discounts.FirstOrDefault(d =>
                        d.DiscountType?.Id == Get.Front.Plugins.EGift.Properties.AppSettings.Default.CertificateSubscriptionDiscountTypeId);

                    if (discount == null)
                        return;

                    os.DeleteDiscount(discount, currentOrder, credentials);
                    PluginContext.Log.Info($"Discount removed (ID: {discount.DiscountType?.Id}, Name: {discount.DiscountType?.Name})");
                });

                // Remove gift products
                ExecuteWithOrderRetry(os, order, (currentOrder) =>
                {
                    // Every product item whose product id is in ServicesIds is removed, whether or
                    // not this certificate added it; the list is taken from the freshly loaded
                    // order.
                    var itemsToDelete = currentOrder.Items.OfType<IOrderProductItem>()
                        .Where(i => certificateInfo.ServicesIds.Contains(i.Product.Id))
                        .ToList();

                    foreach (var item in itemsToDelete)
                    {
                        // Unprinted items can be deleted directly; printed ones need a removal
                        // with a removal type.
                        if (item.Status == OrderItemStatus.Added)
                        {
                            order = os.GetOrderById(order.Id); // Reload to avoid EntityModifiedException
                            os.DeleteOrderItem(order, item, credentials);
                            PluginContext.Log.Info($"Deleted item: {item.Product.Name}");
                        }
                        else
                        {
                            order = os.GetOrderById(order.Id);
                            // Uses the first active removal type with WriteoffType.None, so
                            // nothing is written off; if none exists, First throws and the outer
                            // catch reports the error.
                            os.DeletePrintedOrderItems("Отвязка сертификата",
                                WriteoffOptions.WithoutWriteoff(
                                    PluginContext.Operations.GetActiveRemovalTypes().First(rt => rt.WriteoffType == WriteoffType.None)),
                                order, new[] { item }, credentials);

                            PluginContext.Log.Info($"Deleted printed item: {item.Product.Name}");
                        }
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при удалении скидок сертификата", "E-Gift");
                PluginContext.Log.Error($"{ex}");
                return false;
            }
        }

        /// <summary>
        /// Balance check example: a balance of 0 or less is rejected before any product is added; 1
        /// or more proceeds.
        /// </summary>
        private bool AddSubscriptionDishWithDiscount(CertificateInfoResponse certificateInfo, Resto.Front.Api.IOperationService os, IOrder order)
        {
            if (certificateInfo.Balance <= 0)
            {
                PluginContext.Log.Error("The balance of the subscription certificate has expired.");
                PluginContext.Operations.AddErrorMessage("E-Gift: Баланс сертификата истек.", "E-Gift");
                return false;
            }

            return AddGiftDishesWithDiscount(certificateInfo, os, order);
        }

        /// <summary>
        /// Service and package certificates share the exact same path as subscriptions, minus the
        /// balance check.
        /// </summary>
        private bool AddCertificateGiftDishesAndDiscounts(CertificateInfoResponse certificateInfo, Resto.Front.Api.IOperationService os, IOrder order)
        {
            return AddGiftDishesWithDiscount(certificateInfo, os, order);
        }

        private bool AddGiftDishesWithDiscount(CertificateInfoResponse certificateInfo, Resto.Front.Api.IOperationService os, IOrder order)
        {
            try
            {
                PluginContext.Log.Info("Start AddGiftDishesWithDiscount");
                var creds = os.GetDefaultCredentials();
                var products = os.GetActiveProducts();

                // The discount type must match the configured id and be not deleted, active and
                // selectively applicable; otherwise the certificate cannot be applied.
                var discountType = PluginContext.Operations.GetDiscountTypes()
                    .FirstOrDefault(x => x.Id == Get.Front.Plugins.EGift.Properties.AppSettings.Default.CertificateSubscriptionDiscountTypeId
                                        && !x.Deleted && x.IsActive && x.CanApplySelectively);

                if (discountType == null)
                {
                    PluginContext.Log.Error("Discount type not found or inactive.");
                    PluginContext.Operations.AddErrorMessage("Возникла ошибка при применении сертификата. Скидка не найдена или имеет неверные настройки", "E-Gift");
                    return false;
                }
                else
                    PluginContext.Log.Info("Discount type found: " + JsonConvert.SerializeObject(discountType));

                // Checked against the order as passed in, not a reloaded copy; an existing
                // discount of this type blocks the certificate instead of being reused.
                if (order.AppliedDiscounts.Any(i => i.Discount.DiscountType.Id == discountType.Id))
                {
                    PluginContext.Log.Error("Discount already applied to order.");
                    PluginContext.Operations.AddErrorMessage("Скидка уже была добавлена в заказ. Для применения сертификата удалите скидку из заказа", "E-Gift");
                    return false;
                }

                var itemsToDiscount = new List<(Guid itemId, decimal sum)>();

                // Each service id adds one unit of the matching active product; ids with no active
                // product are skipped with a warning rather than failing.
                foreach (var servicesId in certificateInfo.ServicesIds)
                {
                    var gift = products.FirstOrDefault(i => i.Id == servicesId);
                    if (gift == null)
                    {
                        PluginContext.Log.Warn($"Gift product not found for ServiceId {servicesId}");
                        continue;
                    }

                    PluginContext.Log.Info("Adding product item: " + gift.Name + ":" + gift.Number);

                    IProductSize size = null;
                    // The scale's default size is used when the product has one; otherwise the
                    // item is added without a size.
                    if (gift.Scale?.DefaultSize?.Id != null)
                        size = os.TryGetProductSizeById(gift.Scale.DefaultSize.Id);

                    IOrderProductItem stub = null;

                    ExecuteWithOrderRetry(os, order, (currentOrder) =>
                    {
                        order = os.GetOrderById(order.Id);
                        // Added to the order's first guest, or with no guest if the order has
                        // none.
                        stub = os.AddOrderProductItem(1, gift, order, order.Guests.FirstOrDefault(), size, creds);
                    });

                    if (stub != null)
                    {
                        // The item id and its ResultSum are kept so the selective discount can
                        // cover exactly these items.
                        itemsToDiscount.Add((stub.Id, stub.ResultSum));
                        PluginContext.Log.Info("Added to order " + stub.Product.Name);
                    }
                }

                // Apply discount if not already applied
                ExecuteWithOrderRetry(os, order, (currentOrder) =>
                {
                    var discountApplied = currentOrder.AppliedDiscounts.FirstOrDefault(d => d.Discount.DiscountType.Id == discountType.Id);
                    var discountSum = discountApplied?.DiscountSum ?? 0;

                    // Example: items with sums 150 and 200 give 350; with no discount yet applied,
                    // 0 differs from 350 and the discount is added. If no products were added, 0
                    // equals 0 and this step is skipped.
                    if (discountSum == itemsToDiscount.Sum(i => i.sum))
                    {
                        PluginContext.Log.Warn("Discount already applied");
                        return;
                    }

                    order = os.GetOrderById(order.Id);
                    // Adds the discount type to the order with amount 1; the covered items and
                    // sums are set in the next step.
                    os.AddFlexibleSumDiscount(1, discountType, currentOrder, creds);
                });

                // Now apply selective discount — separate retry group, fresh order
                ExecuteWithOrderRetry(os, order, (currentOrder) =>
                {
                    order = os.GetOrderById(order.Id);
                    os.ChangeSelectiveDiscount(itemsToDiscount, currentOrder, discountType, creds);

                    PluginContext.Log.Info($"Discount {itemsToDiscount.Sum(i => i.sum)} added to order.");
                });

                PluginContext.Log.Info("End AddGiftDishesWithDiscount");
                return true;
            }
            catch (EntityUsingException ex)
            {
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при применении сертификата. Проверьте корректные  настройки скидки в конфигурационном фале", "E-Gift");
                PluginContext.Log.Error($"Error in AddGiftDishesWithDiscount: {ex}");
                RemoveCertificateRewards(certificateInfo, os, order);
                return false;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in AddGiftDishesWithDiscount: {ex}");
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при применении сертификата. Подробности смотри в логе плагина", "E-Gift");
                RemoveCertificateRewards(certificateInfo, os, order);
                return false;
            }
        }

        /// <summary>
        /// Each attempt reloads the order and passes the fresh copy to the action, so the action
        /// may run up to maxRetries times and must cope with being rerun.
        /// </summary>
        private void ExecuteWithOrderRetry(IOperationService os, IOrder order, Action<IOrder> action, int maxRetries = 3)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                order = os.GetOrderById(order.Id);
                try
                {
                    // Only EntityModifiedException is retried; any other exception leaves
                    // immediately to the caller.
                    action(order);
                    return;
                }
                catch (EntityModifiedException ex)
                {
                    PluginContext.Log.Warn($"Order version conflict. Retry {attempt}/{maxRetries}: {ex.Message}");
                    // With the default of 3, attempts 1 and 2 log and retry, and attempt 3
                    // rethrows the conflict.
                    if (attempt == maxRetries)
                        throw;
                }
            }
            // Reached only when maxRetries is below 1, because then the loop never runs.
            throw new Exception("Retry failed");
        }

        /// <summary>
        /// Parses a QR payload as JSON into QR; malformed input or any deserialization error yields
        /// null instead of an exception.
        /// </summary>
        public QR CheckQR(string qr)
        {
            try
            {

                return JsonConvert.DeserializeObject<QR>(qr);
            }
            catch (Exception)
            {
                return null;
            }
        }


    }
}
