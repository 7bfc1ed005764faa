/*
 * Runs the gift-certificate purchase flow for orders that contain the configured trigger product.
 * Pending offline requests live in the static EgiftPlugin.PurchasedCertificates cache, keyed by
 * order id. RegisterCertificatePurchase keeps a cached entry's Amount in line with the item price
 * or, when none is cached, opens the code input dialog; ValidateCertificateBeforePayment stamps
 * the payment amount, sends the entry and then retries the rest; TrySendCertificates walks every
 * cached entry. TrySendCertificateToService turns service status codes into a success flag and
 * message. SetCurrentScreen must be kept up to date, because the dialog only opens when this
 * order's edit screen is current.
 */
using Common.Cache;
using Get.Front.Plugins.EGift.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Get.Front.Plugins.EGift
{
    public class CertificateService
    {
        /// <summary>
        /// Last screen passed to SetCurrentScreen; while it is null, RegisterCertificatePurchase
        /// never shows the input dialog.
        /// </summary>
        private IScreen _currentScreen;
        /// <summary>
        /// One ApiEgift, and so one HttpClient, per service instance.
        /// </summary>
        private ApiEgift _apiEgift;

        public CertificateService()
        {
            _apiEgift = new ApiEgift();
        }

        public void ProcessPendingCertificates(
            (IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) tuple)
        {
            // The view manager and printer in the tuple are not used; this only retries every
            // cached entry.
            TrySendCertificates();
        }

        public void ValidateCertificateBeforePayment(
            (
                IOrder Order,
                IReadOnlyCollection<IPaymentItem> PaymentItems,
                IOperationService OperationService,
                IViewManager ViewManager) tuple)
        {
            try
            {
                // Item sums are read from a fresh lookup by id instead of from the passed-in order
                // object.
                var order = PluginContext.Operations.GetOrderById(tuple.Order.Id);
                var certificateItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => i.Product.Id == Properties.AppSettings.Default.CertificatePurchaseTriggerProductId);
                // Orders without the trigger product pass through untouched, and only the first
                // matching item is considered.
                if (certificateItem == null)
                {
                    return;
                }

                // A zero result sum stops here: the exception is logged and rethrown by the first
                // catch below, so nothing is sent or cached by this call.
                if (certificateItem != null && certificateItem.ResultSum == 0)
                {
                    PluginContext.Log.Warn($"Certificate for order {order.Number}[{order.Id}] cannot be issued with 0 value.");
                    throw new OperationCanceledException("Не удалось выпустить сертификат с 0 стоимостью.");
                }

                // Only orders that already have a cached request are sent; an order with the item
                // but no entry just returns.
                if (EgiftPlugin.PurchasedCertificates.Contains(order.Id))
                {
                    if (EgiftPlugin.PurchasedCertificates.TryGetById(order.Id, out CertificateOfflineRequest certificateRequest))
                    {
                        PluginContext.Log.Info("OnOrderClosed method for certificate registration");
                        certificateRequest.PaymentAmount = certificateItem.ResultSum;
                        // A zero Amount only produces a notification and a log line; the request
                        // is still stored and sent.
                        if (certificateRequest.Amount == 0)
                        {
                            PluginContext.Operations.AddNotificationMessage($"Сертификат {certificateRequest.PromoCode} для заказа {order.Number}[{order.Id}] не может быть выпущен с 0 стоимостью.", "E-Gift");
                            PluginContext.Log.Error($"Certificate {certificateRequest.PromoCode} for order {order.Number}[{order.Id}] cannot be issued with 0 value.");
                        }

                        // Written back before sending, so if the send fails or throws, the cached
                        // entry already carries the new PaymentAmount for later retries.
                        EgiftPlugin.PurchasedCertificates.AddOrUpdate(order.Id, certificateRequest);
                        var sendResult = TrySendCertificateToService(certificateRequest);
                        // On success the entry is deleted first, so the following
                        // TrySendCertificates does not resend it. If no other entries remain,
                        // TrySendCertificates posts its no-data notification.
                        if (sendResult.IsSuccessful)
                        {
                            EgiftPlugin.PurchasedCertificates.Delete(order.Id);
                            PluginContext.Operations.AddNotificationMessage(sendResult.Message, "E-Gift");
                            PluginContext.Log.Info($"Certificate {certificateRequest.PromoCode} for order {order.Number}[{order.Id}] has been sent successfully.");

                            TrySendCertificates();
                        }
                        else
                        {
                            PluginContext.Operations.AddErrorMessage(sendResult.Message, "E-Gift");
                            PluginContext.Log.Info($"Error sending certificate {certificateRequest.PromoCode} for order {order.Number}[{order.Id}]");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Catches the zero-sum refusal and a status-2 refusal from
                // TrySendCertificateToService. Delete was not reached, so any entry stays cached,
                // and the rethrow passes the exception on to the caller.
                PluginContext.Log.Error($"Error sending certificate for order {tuple.Order.Number}[{tuple.Order.Id}]. The certificate will not be written to the cache.");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged at Info level and also rethrown.
                PluginContext.Log.Info($"Error sending certificate for order {tuple.Order.Number}[{tuple.Order.Id}]. The certificate will not be written to the cache." + ex.ToString());
                throw;
            }
        }

        public void ValidateCertificateOnPaymentScreen(
            (
                IOrder Order,
                IPointOfSale PointOfSale,
                IOperationService OperationService,
                IViewManager ViewManager,
                INavigatingToPaymentScreenOperationContext context) tuple)
        {
            var certificateItem = tuple.Order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => i.Product.Id == Properties.AppSettings.Default.CertificatePurchaseTriggerProductId);
            // Only warns the cashier with a popup and leaves the navigation context untouched; the
            // check that throws is in ValidateCertificateBeforePayment.
            if (certificateItem != null && certificateItem.ResultSum == 0)
            {
                tuple.ViewManager.ShowClosePopup("E-Gift", $"Стоимость сертификата не может быть 0. Пожалуйста, измените стоимость сертификата или удалите скидку.", null);
            }
        }

        private void TrySendCertificates()
        {
            try
            {
                var certificateCache = EgiftPlugin.PurchasedCertificates;
                // Keys are copied to a list first because entries are deleted inside the loop.
                // TryGetById skips any key whose entry is gone by the time it is reached.
                var keys = certificateCache.Keys.ToList();
                PluginContext.Log.Info($"Number of entries in cache {keys.Count}. Attempting to send certificates");
                if (!keys.Any())
                {
                    PluginContext.Operations.AddNotificationMessage($"В кэше нет данных для выгрузки.", "E-Gift");
                    PluginContext.Log.Info("There is no data in the cache to send.");
                    return;
                }

                foreach (var orderId in keys)
                {
                    if (certificateCache.TryGetById(orderId, out CertificateOfflineRequest certificateOfflineRequest))
                    {
                        (bool IsSuccessful, string Message) result;
                        try
                        {
                            result = TrySendCertificateToService(certificateOfflineRequest);
                        }
                        catch (OperationCanceledException ex)
                        {
                            // A status-2 refusal fails this entry only: it stays for the cashier to
                            // correct, and the rest are still sent.
                            result = (false, ex.Message);
                        }
                        // Success, meaning status 1 or 3, removes the entry. A failure keeps it
                        // for the next pass and shows its message.
                        if (result.IsSuccessful)
                        {
                            certificateCache.Delete(orderId);
                            PluginContext.Log.Info($"Successfully sent certificate {certificateOfflineRequest.PromoCode}. Order [{orderId}]");
                        }
                        else
                        {
                            PluginContext.Operations.AddErrorMessage(result.Message, "E-Gift");
                            PluginContext.Log.Info($"Error sending certificate {certificateOfflineRequest.PromoCode}. {result.Message}. Order [{orderId}]");
                        }
                    }
                }
                // Posted once the loop ends, whatever the per-entry results; failures were already
                // reported one by one.
                PluginContext.Operations.AddNotificationMessage("Данные в кэше успешно выгружены", "E-Gift");
            }
            catch (Exception ex)
            {
                // Any other exception ends the pass, and entries not yet reached stay cached for
                // the next call.
                PluginContext.Operations.AddNotificationMessage(ex.Message, "E-Gift");
                PluginContext.Log.Error("Error sending certificate", ex);
            }
        }

        /// <summary>
        /// Status 1 (created) and 3 (existing certificate topped up) succeed. Status 4 and any
        /// other code fail with a message. Status 2 throws OperationCanceledException with
        /// correction instructions instead of returning. For example, StatusCode 3 gives (true,
        /// ...), and the caller deletes the cached entry.
        /// </summary>
        public (bool IsSuccessful, string Message) TrySendCertificateToService(CertificateOfflineRequest certificateOfflineRequest)
        {
            var response = _apiEgift.SendCertificateOffline(certificateOfflineRequest);
            if (response != null)
            {
                switch (response.StatusCode)
                {
                    case 1:
                        return (true, "Сертификат успешно создан");
                    case 2:
                        throw new OperationCanceledException("Введённые данные сертификата не соответствуют требованиям. Вернитесь в блок заказа, удалите блюдо-сертификат и проведите его добавление повторно, корректно указав \"Стоимость\" (номинал) и уникальный идентификационный номер сертификата");
                    case 3:
                        return (true, "Сертификат существует, выполнено пополнение");
                    case 4:
                        return (false, "Внутренняя ошибка сервиса");
                    default:
                        return (false, "Непредвиденная ошибка при создании сертификата");
                }
            }
            // A null reply, from a failed post or a null deserialization, is reported as no
            // connection to the service.
            return (false, "Нет связи с сервисом. Сертификат не зарегистрирован.");
        }

        public void RegisterCertificatePurchase(IOrder order)
        {
            var certificateItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => i.Product.Id == Properties.AppSettings.Default.CertificatePurchaseTriggerProductId);
            // With a cached entry, a missing item or a zero price deletes the entry. Whenever the
            // item exists and Amount differs from Price, Amount is set to Price on the returned
            // request; for example, a cached 500 with price 1000 gives 1000.
            if (EgiftPlugin.PurchasedCertificates.TryGetById(order.Id, out CertificateOfflineRequest certificateRequest))
            {

                PluginContext.Log.Info($"In RegisterCertificatePurchase. Order Id: [{order.Id}]");
                PluginContext.Log.Info($"Certificate item: " + certificateItem?.Product.Name);
                if (certificateItem == null || certificateItem.Price == 0)
                {
                    EgiftPlugin.PurchasedCertificates.Delete(order.Id);
                }
                if (certificateItem != null && certificateRequest.Amount != certificateItem.Price)
                {
                    certificateRequest.Amount = certificateItem.Price;
                }
            }
            else if (certificateItem != null)
            {
                PluginContext.Log.Info($"In RegisterCertificatePurchase. Order Id: [{order.Id}]");
                PluginContext.Log.Info($"Certificate item: " + certificateItem?.Product.Name);
                PluginContext.Log.Info($"Certificate not found in cache. Registering certificate for order {order.Number}[{order.Id}] item price: {certificateItem?.Price}");
                // A new registration needs a positive price and this same order's edit screen
                // being current; otherwise nothing is registered and no dialog appears.
                if (certificateItem != null && certificateItem.Price > 0)
                {
                    if (_currentScreen is IOrderEditScreen editScreen && editScreen.Order.Id == order.Id)
                    {
                        PluginContext.Log.Info("Current screen is OrderEditScreen. Showing input dialog.");

                        // The dialog runs inside TryEditCurrentOrder, whose tuple supplies the
                        // editable order (Item1) and the view manager (Item3). The price is passed
                        // on, and the code is handled as an offline certificate.
                        PluginContext.Operations.TryEditCurrentOrder((tuple) =>
                        {
                            PluginContext.Log.Info($"RegisterCertificatePurchase. Order Id: [{order.Id}]");
                            ShowCardInputDialog(tuple.Item1, PluginContext.Operations, tuple.Item3, certificateItem.Price, true);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns the typed text, the scanned barcode, or the card track with leading and trailing
        /// non-word characters stripped; for example, ";1234?" gives "1234". Any other result type
        /// yields null.
        /// </summary>
        private string ExtractInputString(object inputResult)
        {
            if (inputResult is StringInputDialogResult stringInput)
                return stringInput.Result;

            if (inputResult is CardInputDialogResult cardInput)
                return Regex.Replace(cardInput.FullCardTrack, @"^\W+|\W+$", string.Empty);

            if (inputResult is BarcodeInputDialogResult barcodeInput)
                return barcodeInput.Barcode;

            return null;
        }

        private void ProcessInputString(IOrder order, IOperationService os, string input, decimal priceItem, bool isOfflineCertificate)
        {
            var helper = new Helper();

            // When CheckQR recognizes the input, its Content is processed as the code; otherwise
            // the raw input is used as is.
            QR qr = helper.CheckQR(input);
            if (qr == null)
            {
                helper.ProcessCertificateCode(order, os, input, priceItem, isOfflineCertificate);
            }
            else
            {
                helper.ProcessCertificateCode(order, os, qr.Content, priceItem, isOfflineCertificate);
            }
        }

        public void ShowCardInputDialog(IOrder order, IOperationService os, IViewManager viewManager, decimal priceItem = 0, bool isOfflineCertificate = false)
        {
            // Shown before the try block, so an exception from the dialog itself reaches the
            // caller. Errors after input are shown to the cashier and logged.
            var inputResult = viewManager.ShowExtendedKeyboardDialog("E-Gift отсканируйте карту или введите ее вручную", "", true, int.MaxValue, false, false, true, true, null, null);

            try
            {
                var inputString = ExtractInputString(inputResult);

                // Null or empty input, including a result type ExtractInputString does not handle,
                // ends here without contacting the service.
                if (string.IsNullOrEmpty(inputString))
                {
                    PluginContext.Log.Info("Empty input received.");
                    return;
                }

                PluginContext.Log.Info("Input string received: " + inputString);

                ProcessInputString(order, os, inputString, priceItem, isOfflineCertificate);
            }
            catch (Exception ex)
            {
                // Processing errors are not rethrown: the cashier sees a generic message, and the
                // details go to the plugin log.
                PluginContext.Operations.AddErrorMessage("Возникла ошибка при обработке сертификата. Подробности смотри в логе плагина", "E-Gift");
                PluginContext.Log.Error("Error processing input dialog", ex);
            }
        }

        public void SetCurrentScreen(IScreen screen)
        {
            // The only place _currentScreen changes.
            _currentScreen = screen;
        }
    }
}
