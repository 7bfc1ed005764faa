// Stand-in of the point-of-sale front's SDK (Resto.Front.Api): the data, dialog, screen, editor and exception types
// the plug-in uses. Not the real SDK.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Common
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        string Name { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        bool Deleted { get; }
        IProductScale Scale { get; }
    }

    public interface IProductScale
    {
        IProductSize DefaultSize { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        string PaymentSystemKey { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed
    }

    public enum OrderItemStatus
    {
        Added,
        Printed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
    }

    public interface IOrderGuest
    {
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        OrderItemStatus Status { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool CanApplySelectively { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public enum WriteoffType
    {
        None,
        Writeoff
    }

    public interface IRemovalType
    {
        WriteoffType WriteoffType { get; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType)
        {
            RemovalType = removalType;
        }

        public IRemovalType RemovalType { get; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType)
        {
            return new WriteoffOptions(removalType);
        }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        PositiveInteger
    }

    public interface IInputDialogResult
    {
    }

    public sealed class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public sealed class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string fullCardTrack) => FullCardTrack = fullCardTrack;
        public string FullCardTrack { get; }
    }

    public sealed class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
        public string Barcode { get; }
    }

    public sealed class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number) => Number = number;
        public int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength, bool capitalize, bool multiline, bool enableBarcode, bool enableKeyboard, string hint = null, string placeholder = null);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        void ShowErrorPopup(string message);
        void ShowClosePopup(string title, string message, string closeButtonText);
    }

    public interface IPaymentScreenButton
    {
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal originalSum, decimal resultSum, IPaymentItemStub paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool isCritical) : base(message)
        {
            IsCritical = isCritical;
        }

        public bool IsCritical { get; }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class EntityUsingException : Exception
    {
        public EntityUsingException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}
