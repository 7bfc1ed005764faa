// Stand-in of the point-of-sale front's SDK (Resto.Front.Api): the operations the plug-in calls. Not the real SDK.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback);
        ICredentials AuthenticateByPin(string pin);
        ICredentials GetDefaultCredentials();
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void UpdatePaymentScreenButtonState(IPaymentScreenButton button, string caption, bool isChecked, bool isEnabled, byte[] icon);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderItem> items, ICredentials credentials);
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IProductSize TryGetProductSizeById(Guid sizeId);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void ChangeSelectiveDiscount(IEnumerable<(Guid ItemId, decimal Sum)> itemSums, IOrder order, IDiscountType discountType, ICredentials credentials);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback);
        (IPaymentScreenButton Button, IDisposable Subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback, byte[] icon);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IReadOnlyList<IProduct> GetActiveProducts(this IOperationService operationService)
        {
            return operationService.GetAllProducts().Where(p => !p.Deleted).ToList();
        }
    }
}
