// Stand-in of the point-of-sale front's SDK (Resto.Front.Api): only the types and members the plug-in calls,
// and those the front stand-in (stubs/FrontHost) needs to start it. Not the real SDK.
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface INotificationService
    {
        event Action<IScreen> ScreenChanged;
        event Action<IOrder> OrderChanged;
        event Action<(IOrder Order, IReadOnlyCollection<IPaymentItem> PaymentItems, IOperationService OperationService, IViewManager ViewManager)> BeforeOrderPayment;
        event Action<(IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext Context)> NavigatingToPaymentScreen;
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}
