// Stand-in of the point-of-sale front that loads the plug-in: an in-memory front with the operations, notifications
// and dialogs the plug-in calls, done for real on live orders. One lock keeps it safe for the waiter server's thread.
using Get.Front.Plugins.EGift;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FrontHost
{
    public sealed partial class Front : IOperationService, INotificationService, IViewManager, IDisposable
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, IPaymentProcessor> _paymentProcessors = new Dictionary<string, IPaymentProcessor>();
        private IFrontPlugin _plugin;

        public Front(string dataFile, TextReader input, TextWriter output)
        {
            Data = JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(dataFile));
            In = input;
            Out = output;
        }

        public FrontData Data { get; }
        public TextReader In { get; set; }
        public TextWriter Out { get; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Button> Buttons { get; } = new List<Button>();
        public IScreen CurrentScreen { get; private set; }
        public Order CurrentOrder { get; private set; }
        public User Cashier => Data.Users[0];

        public event Action<IScreen> ScreenChanged;
        public event Action<IOrder> OrderChanged;
        public event Action<(IOrder Order, IReadOnlyCollection<IPaymentItem> PaymentItems, IOperationService OperationService, IViewManager ViewManager)> BeforeOrderPayment;
        public event Action<(IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext Context)> NavigatingToPaymentScreen;

        /// <summary>
        /// Sets the plug-in's context, creates the plug-in as a front does and shows its buttons.
        /// </summary>
        public void Start(string logFile)
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = new FileLog(logFile);
            lock (_sync)
            {
                _plugin = new EgiftPlugin();
            }

            ShowButtons();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _plugin?.Dispose();
                _plugin = null;
            }
        }

        private void Changed(IOrder order)
        {
            OrderChanged?.Invoke(order);
        }

        private void SetScreen(IScreen screen)
        {
            CurrentScreen = screen;
            ScreenChanged?.Invoke(screen);
        }

        private Order Find(IOrder order)
        {
            return (Order)GetOrderById(order.Id);
        }

        private OrderItem AddItem(Order order, Product product, decimal amount, decimal price)
        {
            var item = new OrderItem(order, product, amount, price);
            order.ItemList.Add(item);
            Changed(order);
            return item;
        }

        private static void Check(ICredentials credentials)
        {
            if (!(credentials is User))
            {
                throw new InvalidOperationException("Операция требует входа пользователя");
            }
        }

        private IDisposable AddButton(Button button)
        {
            lock (_sync)
            {
                Buttons.Add(button);
            }

            return new Subscription(() => Buttons.Remove(button));
        }

        public IOrder GetOrderById(Guid orderId)
        {
            lock (_sync)
            {
                return Orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException($"Заказ {orderId} не найден");
            }
        }

        public IRestaurant GetHostRestaurant() => new Named { Name = Data.Restaurant };

        public ITerminalsGroup GetHostTerminalsGroup() => new Named { Name = Data.TerminalsGroup };

        public void AddNotificationMessage(string message, string source) => Out.WriteLine($"[Уведомление {source}] {message}");

        public void AddErrorMessage(string message, string source) => Out.WriteLine($"[Ошибка {source}] {message}");

        public bool TryEditCurrentOrder(Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback)
        {
            lock (_sync)
            {
                if (!(CurrentScreen is OrderEditScreen screen))
                {
                    return false;
                }

                callback((screen.Order, this, this));
                return true;
            }
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            return Data.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new InvalidOperationException("Неверный PIN-код");
        }

        public ICredentials GetDefaultCredentials() => Cashier;

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Applies what the edit session collected, in order.
        /// </summary>
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                foreach (var change in ((EditSession)editSession).Changes)
                {
                    change(this);
                }

                foreach (var order in ((EditSession)editSession).Orders.Distinct())
                {
                    Changed(GetOrderById(order));
                }
            }
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                Find(order).PaymentList.RemoveAll(p => p.Id == paymentItem.Id);
                Changed(order);
            }
        }

        /// <summary>
        /// This stub ignores isChecked and icon and changes only the caption and enabled state,
        /// while the real front applies the checked state and icon as well.
        /// </summary>
        public void UpdatePaymentScreenButtonState(IPaymentScreenButton button, string caption, bool isChecked, bool isEnabled, byte[] icon)
        {
            var frontButton = (Button)button;
            frontButton.Caption = string.IsNullOrEmpty(caption) ? frontButton.Caption : caption;
            frontButton.IsEnabled = isEnabled;
        }

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                Find(order).DiscountList.Remove((DiscountItem)discount);
                Changed(order);
            }
        }

        public void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials)
        {
            Check(credentials);
            if (item.Status == OrderItemStatus.Printed)
            {
                throw new InvalidOperationException("Напечатанное блюдо удаляется только с причиной удаления");
            }

            RemoveItems(order, new[] { item });
        }

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderItem> items, ICredentials credentials)
        {
            Check(credentials);
            Out.WriteLine($"[Удаление] {((RemovalType)writeoffOptions.RemovalType).Name}: {comment}");
            RemoveItems(order, items);
        }

        private void RemoveItems(IOrder order, IEnumerable<IOrderItem> items)
        {
            lock (_sync)
            {
                var ids = items.Select(i => i.Id).ToList();
                var frontOrder = Find(order);
                frontOrder.ItemList.RemoveAll(i => ids.Contains(i.Id));
                frontOrder.DiscountList.ForEach(d => ids.ForEach(id => d.ItemSums.Remove(id)));
                Changed(order);
            }
        }

        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => Data.RemovalTypes;

        public IReadOnlyList<IProduct> GetAllProducts() => Data.Products;

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => Data.DiscountTypes;

        /// <summary>
        /// Every id gives null in this stub, unlike the real front, which returns the product size
        /// with that id.
        /// </summary>
        public IProductSize TryGetProductSizeById(Guid sizeId) => null;

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                return AddItem(Find(order), (Product)product, amount, ((Product)product).Price ?? 0);
            }
        }

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                Find(order).DiscountList.Add(new DiscountItem { DiscountType = discountType, FlexibleSum = sum });
                Changed(order);
            }
        }

        /// <summary>
        /// Sets the items' sums of the order's discount of this type, which then lowers those
        /// items only.
        /// </summary>
        public void ChangeSelectiveDiscount(IEnumerable<(Guid ItemId, decimal Sum)> itemSums, IOrder order, IDiscountType discountType, ICredentials credentials)
        {
            Check(credentials);
            lock (_sync)
            {
                var frontOrder = Find(order);
                var discount = frontOrder.DiscountList.FirstOrDefault(d => d.DiscountType.Id == discountType.Id);
                if (discount == null)
                {
                    discount = new DiscountItem { DiscountType = discountType };
                    frontOrder.DiscountList.Add(discount);
                }

                discount.ItemSums.Clear();
                foreach (var itemSum in itemSums)
                {
                    discount.ItemSums[itemSum.ItemId] = itemSum.Sum;
                }

                Changed(order);
            }
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            _paymentProcessors[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            return new Subscription(() => _paymentProcessors.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Data.PaymentTypes;

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback)
        {
            return AddButton(new Button { Screen = "Экран заказа", Caption = caption, Press = order => callback((order, this, this)) });
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback)
        {
            // The receipt printer passed to the callback is always null in this stub, whereas the
            // real front hands the plug-in a printer.
            return AddButton(new Button { Screen = "Меню плагинов", Caption = caption, Press = order => callback((this, null)) });
        }

        public (IPaymentScreenButton Button, IDisposable Subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled,
            Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> callback, byte[] icon)
        {
            // The button created here keeps no checked state or icon in this stub; isChecked and
            // icon are dropped, unlike the real front, which shows both.
            var button = new Button { Screen = "Экран оплаты", Caption = caption, IsEnabled = isEnabled, Press = order => callback((order, this, this)) };
            return (button, AddButton(button));
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;

            public Subscription(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose() => _dispose();
        }

        /// <summary>
        /// Collects changes of payments, applied by SubmitChanges.
        /// </summary>
        private sealed class EditSession : IEditSession
        {
            public List<Action<Front>> Changes { get; } = new List<Action<Front>>();
            public List<Guid> Orders { get; } = new List<Guid>();

            private void Add(IOrder order, Action<Order> change)
            {
                Orders.Add(order.Id);
                Changes.Add(front => change(front.Find(order)));
            }

            public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
            {
                var payment = new PaymentItem { Type = paymentType, Sum = sum };
                Add(order, o => o.PaymentList.Add(payment));
                return payment;
            }

            public void ChangePaymentItemSum(decimal sum, decimal originalSum, decimal resultSum, IPaymentItemStub paymentItem, IOrder order)
            {
                Add(order, o => ((PaymentItem)paymentItem).Sum = sum);
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
            {
                Add(order, o => o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id));
            }
        }

        private sealed class FileLog : ILog
        {
            private readonly string _file;

            public FileLog(string file)
            {
                _file = file;
            }

            private void Write(string level, string message)
            {
                lock (this)
                {
                    File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
                }
            }

            public void Info(string message) => Write("INFO", message);
            public void Warn(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");
        }
    }
}
