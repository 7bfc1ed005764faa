// Stand-in of the point-of-sale front: its data (read from front.json) and its live orders.
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FrontHost
{
    public class FrontData
    {
        public string Restaurant { get; set; }
        public string TerminalsGroup { get; set; }
        public List<User> Users { get; set; }
        public List<Product> Products { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<DiscountType> DiscountTypes { get; set; }
        public List<RemovalType> RemovalTypes { get; set; }
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class Named : IRestaurant, ITerminalsGroup
    {
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>Null for a product with an open price.</summary>
        public decimal? Price { get; set; }
        public bool Deleted { get; set; }
        [JsonIgnore]
        public IProductScale Scale => null;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public bool IsActive { get; set; }
        public bool CanApplySelectively { get; set; }
    }

    public class RemovalType : IRemovalType
    {
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }

    public class Guest : IOrderGuest
    {
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<OrderItem> ItemList { get; } = new List<OrderItem>();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public List<DiscountItem> DiscountList { get; } = new List<DiscountItem>();
        public IReadOnlyList<IOrderItem> Items => ItemList;
        public IReadOnlyList<IOrderGuest> Guests { get; } = new[] { new Guest() };
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList;
        public IReadOnlyList<IAppliedDiscount> AppliedDiscounts => DiscountList.Where(d => d.DiscountSum > 0).ToList();
        public decimal ResultSum => ItemList.Sum(i => i.Price * i.Amount) - DiscountList.Sum(d => d.DiscountSum);
        public decimal PaidSum => PaymentList.Sum(p => p.Sum);
    }

    public class OrderItem : IOrderProductItem
    {
        private readonly Order _order;

        public OrderItem(Order order, Product product, decimal amount, decimal price)
        {
            _order = order;
            Product = product;
            Amount = amount;
            Price = price;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price { get; set; }
        public OrderItemStatus Status { get; set; }
        /// <summary>The price less this item's part of the selective discounts.</summary>
        public decimal ResultSum => Price * Amount - _order.DiscountList.Sum(d => d.ItemSums.TryGetValue(Id, out var sum) ? sum : 0);
    }

    public class PaymentItem : IPaymentItem, IPaymentItemStub
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// A discount on the whole order by a flexible sum, or, once item sums are set, a selective
    /// one that lowers those items only.
    /// </summary>
    public class DiscountItem : IDiscountItem, IAppliedDiscount
    {
        public IDiscountType DiscountType { get; set; }
        public decimal FlexibleSum { get; set; }
        public Dictionary<Guid, decimal> ItemSums { get; } = new Dictionary<Guid, decimal>();
        public IDiscountItem Discount => this;
        public decimal DiscountSum => ItemSums.Count > 0 ? ItemSums.Values.Sum() : FlexibleSum;
    }

    public class OrderEditScreen : IOrderEditScreen
    {
        public IOrder Order { get; set; }
    }

    public class PaymentScreen : IScreen
    {
    }

    public class Button : IPaymentScreenButton
    {
        public string Screen { get; set; }
        public string Caption { get; set; }
        public bool IsEnabled { get; set; } = true;
        public Action<Order> Press { get; set; }
    }
}
