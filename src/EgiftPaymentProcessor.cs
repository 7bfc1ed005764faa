/*
 * Lets the cashier pay an order with an e-gift certificate. CollectData prompts for a code by
 * keyboard, card swipe or barcode. It takes the content from Helper.CheckQR when that returns an
 * object, and otherwise uses the raw text, then passes the code to Helper.ProcessCertificateCode.
 * OnPaymentAdded reads the certificate cached under the order id in EgiftPlugin.EntitiesCache. For
 * a money certificate, AddOrUpdatePayment clears the plugin's payments and adds a discount item
 * and a real-money item in one edit session; in every other case, and on any exception,
 * Helper.DeletePayments runs instead. Silent payment, emergency cancel and return calls throw.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Get.Front.Plugins.EGift.Models;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Get.Front.Plugins.EGift.Properties;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Get.Front.Plugins.EGift
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call the processor by reference across an
    /// application domain boundary.
    /// </summary>
    public sealed class EgiftPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        public string PaymentSystemKey => "EgiftPaymentType";

        public string PaymentSystemName => "Egift Payment";

        /// <summary>
        /// Returns false for any sum, order or payment type.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Returns before showing any dialog when the cache already holds a certificate for this
        /// order, so a second call does not prompt the cashier again.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (EgiftPlugin.EntitiesCache.TryGetById(orderId, out Certificate _))
            {
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            var result = viewManager.ShowExtendedKeyboardDialog("E-Gift отсканируйте карту или введите ее вручную", "", true, int.MaxValue, false, false, true, true);
            var helper = new Helper();
            // Only string, card and barcode results are handled. Any other result type, such as a
            // cancelled dialog, matches no case and the method ends without processing a code.
            switch (result)
            {
                case StringInputDialogResult sres:
                    string inputString = sres.Result;
                    PluginContext.Log.Info($"String input dialog result received. Input string: {inputString}");
                    var qr = helper.CheckQR(inputString);
                    if (qr == null)
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, inputString, 0M, false, "CollectData");
                    }
                    else
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, qr.Content, 0M, false, "CollectData");
                    }
                    break;
                case CardInputDialogResult cres:
                    string cardInputString = cres.FullCardTrack;
                    PluginContext.Log.Info($"Card input dialog result received. Input string: {cardInputString}");
                    // Strips a run of non-word characters from the start and end of the track.
                    // Example: ";12345?" becomes "12345", while characters in the middle are kept.
                    string pattern = @"^\W+|\W+$";
                    PluginContext.Log.Info($"CardSlide card {cardInputString}");
                    string trimmedCardTrack = Regex.Replace(cardInputString, pattern, string.Empty);
                    PluginContext.Log.Info($"CardSlide Regex.Replace {trimmedCardTrack}");
                    var cardQr = helper.CheckQR(trimmedCardTrack);
                    if (cardQr == null)
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, trimmedCardTrack, 0, false, "CollectData");
                    }
                    else
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, cardQr.Content, 0, false, "CollectData");
                    }
                    break;
                case BarcodeInputDialogResult bres:
                    string barcodeInputString = bres.Barcode;
                    PluginContext.Log.Info($"Barcode input dialog result received. Input string: {barcodeInputString}");
                    var barcodeQr = helper.CheckQR(barcodeInputString);
                    if (barcodeQr == null)
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, barcodeInputString, 0M, false, "CollectData");
                    }
                    else
                    {
                        helper.ProcessCertificateCode(order, PluginContext.Operations, barcodeQr.Content, 0M, false, "CollectData");
                    }

                    break;
            }
        }

        /// <summary>
        /// Emergency cancellation is not handled by this processor, in either the interactive or
        /// the silent form.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Any exception raised here is logged and followed by Helper.DeletePayments, so a failure
        /// never leaves this handler with an exception.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                bool isCached = EgiftPlugin.EntitiesCache.TryGetById(order.Id, out Certificate checkin);
                // SubmitChanges runs as the signed-in cashier.
                var credentials = operationService.GetDefaultCredentials();

                // The certificate must be in the cache and be of the Money type to be applied. A
                // missing entry or another certificate type leads to the plugin's payments being
                // deleted.
                if (isCached && checkin.CertificateInfo.Type == CertificateType.Money)
                {
                    PluginContext.Log.Info("OnPaymentAdded");
                    AddOrUpdatePayment(order, operationService, checkin, credentials, viewManager, paymentItem);
                }
                else
                {
                    Helper.DeletePayments(operationService, order);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
                Helper.DeletePayments(operationService, order);
            }
        }

        /// <summary>
        /// Computes how much of the order the certificate covers, clears existing payments, and
        /// then splits that amount into a discount part and a real-money part. Both parts are added
        /// in one edit session and committed by a single SubmitChanges call.
        /// </summary>
        public void AddOrUpdatePayment(IOrder order, IOperationService operationService, Certificate checkin, ICredentials credentials, IViewManager viewManager, IPaymentItem paymentItem = null)
        {
            try
            {
                // A denomination of zero or less returns before any payment is deleted. It also
                // guards the division by nominal further down.
                if (checkin.CertificateInfo.Denomination <= 0)
                {
                    PluginContext.Log.Error("Certificate nominal must be greater than zero.");
                    return;
                }
                int limit = 0;
                if (AppSettings.Default.UsePartialPayment)
                {
                    limit = ShowAndCalculateSumForPay(order, checkin, viewManager, operationService, credentials);
                }
                else
                {
                    // The cast truncates the order total. Example: ResultSum 499.60 with balance
                    // 1000 gives limit 499.
                    limit = Math.Min((int)order.ResultSum, checkin.CertificateInfo.Balance);
                }
                // Deletion runs before the limit check, so a limit of 0 (a cancelled or rejected
                // amount prompt) still leaves the order without the plugin's payments.
                Helper.DeletePayments(operationService, order);

                if (limit <= 0)
                {
                    return;
                }

                if (limit > 0)
                {
                    #region Применение оплаты

                    // The order is re-read after the deletion so the edit session works with the
                    // order as it stands now.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    var editSession = PluginContext.Operations.CreateEditSession();
                    // Вычесляем сумму оплаты сертификатом
                    var nominal = checkin.CertificateInfo.Denomination;
                    var paymentAmount = checkin.CertificateInfo.PaymentAmount;

                    // Splits the limit in the ratio PaymentAmount / Denomination, rounded to
                    // cents, with midpoint values rounded away from zero. Example: limit 499,
                    // nominal 1000, paymentAmount 800 gives 499*800/1000 = 399.20 real money and
                    // 99.80 discount.
                    var realMoneyPart = Math.Round(limit * (decimal)paymentAmount / nominal, 2, MidpointRounding.AwayFromZero);
                    var discountPart = limit - realMoneyPart;

                    PluginContext.Log.Info($"Calculated real money part: {realMoneyPart} and discount part: {discountPart} for amount to apply: {limit}");

                    // Each part is added only when it is positive. When PaymentAmount equals
                    // Denomination, discountPart is 0 and only the real-money item is created.
                    if (discountPart > 0)
                    {
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        var discountPaymentStub = editSession.AddPaymentItem(discountPart, null, EgiftPlugin.CertificateDiscountPaymentType, order);
                        editSession.ChangePaymentItemSum(discountPart, discountPart, discountPart, discountPaymentStub, order);

                        PluginContext.Log.Info($"Added payment item with sum {discountPart} and type {EgiftPlugin.CertificateDiscountPaymentType.Name}[{EgiftPlugin.CertificateDiscountPaymentType.Id}]");
                    }

                    if (realMoneyPart > 0)
                    {
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        var realMoneyPaymentStub = editSession.AddPaymentItem(realMoneyPart, null, EgiftPlugin.ExternalCertificatePaymentType, order);
                        editSession.ChangePaymentItemSum(realMoneyPart, realMoneyPart, realMoneyPart, realMoneyPaymentStub, order);

                        PluginContext.Log.Info($"Added payment item with sum {realMoneyPart} and type {EgiftPlugin.ExternalCertificatePaymentType.Name}[{EgiftPlugin.ExternalCertificatePaymentType.Id}]");
                    }

                    // The cashier's chosen payment item is checked against the split. A warning is
                    // shown when it is the real-money or discount type but that part came out as
                    // 0, or when it is another type from PaymentTypesEgift. The computed items are
                    // submitted either way.
                    if (paymentItem != null)
                    {
                        var paymentTypeId = paymentItem.Type.Id;
                        bool isRealMoneyPart = paymentTypeId == EgiftPlugin.ExternalCertificatePaymentType.Id;
                        bool isDiscountPart = paymentTypeId == EgiftPlugin.CertificateDiscountPaymentType.Id;
                        bool isOtherPaymentType = EgiftPlugin.PaymentTypesEgift.Any(x => x.Id == paymentTypeId);

                        var isRealMoneyPartWithZeroSum = isRealMoneyPart && realMoneyPart == 0;
                        var isDiscountPartWithZeroSum = isDiscountPart && discountPart == 0;
                        var isOtherPaymentTypePart = !isDiscountPart && !isRealMoneyPart && isOtherPaymentType;

                        if (isRealMoneyPartWithZeroSum || isDiscountPartWithZeroSum || isOtherPaymentTypePart)
                        {
                            viewManager.ShowErrorPopup("Не удалось применить выбранный способ оплаты. Он будет заменен на подходящий");
                            PluginContext.Log.Warn($"Incorrect payment item {paymentTypeId}, Sum={paymentItem.Sum}, RealMoneyPart={realMoneyPart}, DiscountPart={discountPart}");
                        }
                    }

                    // Nothing added in the edit session reaches the order until this call, which
                    // runs with the credentials passed in.
                    operationService.SubmitChanges(editSession, credentials);

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown from ShowAndCalculateSumForPay or raised by
                // SubmitChanges, clears the plugin's payments before logging.
                Helper.DeletePayments(operationService, order);
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Asks for a positive integer amount. It returns 0 when the dialog does not give a number
        /// or the amount exceeds the certificate balance, and otherwise returns the amount capped
        /// at the truncated order total. Example: balance 1000, ResultSum 350.40, input 500 gives
        /// 350.
        /// </summary>
        public int ShowAndCalculateSumForPay(IOrder order, Certificate certificate, IViewManager viewManager, IOperationService operationService, ICredentials credentials)
        {
            try
            {

                if (viewManager.ShowInputDialog("Введите сумму для списания бонусов", InputDialogTypes.PositiveInteger) is not NumberInputDialogResult numberInputResult)
                {
                    return 0;
                }

                PluginContext.Log.Info($"User input for sum to pay: {numberInputResult.Number}");

                var limit = numberInputResult.Number;

                if (limit > certificate.CertificateInfo.Balance)
                {
                    viewManager.ShowErrorPopup($"Сумма для частичного списания больше доступного номинала сертификата! Баланс сертификата: {certificate.CertificateInfo.Balance}");
                    PluginContext.Log.Warn($"Entered sum for pay {limit} is greater than certificate balance {certificate.CertificateInfo.Balance}");
                    return 0;
                }

                if (limit > order.ResultSum)
                {
                    // Truncated, so the limit never exceeds ResultSum. Example: 499.60 becomes 499.
                    limit = (int)order.ResultSum;
                }

                return limit;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the caller's catch deletes the
                // payments.
                PluginContext.Log.Error("Got exception in ShowAndCalculateSumForPay", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false for every order and payment item.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Matches CanPaySilently returning false: a silent payment request throws.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Any return of an e-gift payment with an order fails with a
            // PaymentActionFailedException carrying a cashier-facing message.
            throw new PaymentActionFailedException("Возврат оплаты e-gift не поддерживается.", false);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            
        }

        /// <summary>
        /// Does no work at payment time. The certificate amounts are placed on the order earlier,
        /// by AddOrUpdatePayment when the payment is added.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }
    }
}
