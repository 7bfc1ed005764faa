// Stand-in of the point-of-sale front: the console where a person plays the cashier. Commands and dialog answers
// are read from In, everything the front shows is written to Out.
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Globalization;
using System.Linq;

namespace FrontHost
{
    public sealed partial class Front
    {
        public const string Help = "Команды: new, add <товар> [цена], price <n> <цена>, delete <n>, print, buttons, press <n>, pay, payment <тип> [сумма], close, return, order, quit";

        /// <summary>
        /// Reads commands until quit (which disposes the plug-in) or the end of input.
        /// </summary>
        public void Run()
        {
            string line;
            while ((line = In.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                if (words[0] == "quit")
                {
                    Dispose();
                    return;
                }

                try
                {
                    lock (_sync)
                    {
                        Execute(words);
                    }
                }
                catch (Exception ex)
                {
                    Out.WriteLine($"[Ошибка] {ex.Message}");
                }
            }
        }

        private static decimal Number(string word) => decimal.Parse(word, CultureInfo.InvariantCulture);

        private void Execute(string[] words)
        {
            var order = CurrentOrder;
            switch (words[0])
            {
                case "new":
                    CurrentOrder = order = new Order { Number = Orders.Count + 1 };
                    Orders.Add(order);
                    Out.WriteLine($"Заказ №{order.Number} {order.Id}");
                    SetScreen(new OrderEditScreen { Order = order });
                    break;
                case "add":
                    var product = Data.Products.First(p => p.Number == words[1] || string.Equals(p.Name, words[1], StringComparison.OrdinalIgnoreCase));
                    AddItem(order, product, 1, words.Length > 2 ? Number(words[2]) : product.Price ?? 0);
                    break;
                case "price":
                    order.ItemList[int.Parse(words[1]) - 1].Price = Number(words[2]);
                    Changed(order);
                    break;
                case "delete":
                    RemoveItems(order, new[] { order.ItemList[int.Parse(words[1]) - 1] });
                    break;
                case "print":
                    order.ItemList.ForEach(i => i.Status = OrderItemStatus.Printed);
                    Changed(order);
                    break;
                case "buttons":
                    ShowButtons();
                    break;
                case "press":
                    Buttons[int.Parse(words[1]) - 1].Press(order);
                    break;
                case "pay":
                    // PointOfSale and the context are passed as null in this stub; the real front
                    // passes both.
                    NavigatingToPaymentScreen?.Invoke((order, null, this, this, null));
                    SetScreen(new PaymentScreen());
                    Data.PaymentTypes.Select((t, i) => $"{i + 1}. {t.Name}").ToList().ForEach(Out.WriteLine);
                    break;
                case "payment":
                    AddPayment(order, Data.PaymentTypes[int.Parse(words[1]) - 1], words.Length > 2 ? Number(words[2]) : Math.Max(order.ResultSum - order.PaidSum, 0));
                    break;
                case "close":
                    Close(order);
                    break;
                case "return":
                    Return(order);
                    break;
                case "order":
                    ShowOrder(order);
                    break;
                default:
                    Out.WriteLine(Help);
                    break;
            }
        }

        /// <summary>
        /// A payment of a plug-in's type: CollectData unless it can pay silently, then the
        /// payment is added and the processor told of it.
        /// </summary>
        private void AddPayment(Order order, PaymentType type, decimal sum)
        {
            var payment = new PaymentItem { Type = type, Sum = sum };
            if (type.PaymentSystemKey == null || !_paymentProcessors.TryGetValue(type.PaymentSystemKey, out var processor))
            {
                order.PaymentList.Add(payment);
                Changed(order);
                return;
            }

            if (!processor.CanPaySilently(sum, order.Id, type.Id, null))
            {
                processor.CollectData(order.Id, type.Id, Cashier, null, this, null);
            }

            order.PaymentList.Add(payment);
            Changed(order);
            processor.OnPaymentAdded(order, payment, Cashier, this, null, this, null);
        }

        private void Close(Order order)
        {
            if (order.PaidSum < order.ResultSum)
            {
                Out.WriteLine($"[Ошибка] Оплачено {order.PaidSum} из {order.ResultSum}");
                return;
            }

            BeforeOrderPayment?.Invoke((order, order.PaymentList, this, this));
            foreach (var payment in order.PaymentList.Where(p => p.Type.PaymentSystemKey != null).ToList())
            {
                _paymentProcessors[payment.Type.PaymentSystemKey].Pay(payment.Sum, order, payment, Guid.NewGuid(), null, Cashier, this, null, this, null);
            }

            order.Status = OrderStatus.Closed;
            Out.WriteLine($"Заказ №{order.Number} закрыт");
            SetScreen(null);
            Changed(order);
        }

        private void Return(Order order)
        {
            if (order.Status != OrderStatus.Closed)
            {
                Out.WriteLine("[Ошибка] Вернуть можно только закрытый заказ");
                return;
            }

            foreach (var payment in order.PaymentList.Where(p => p.Type.PaymentSystemKey != null))
            {
                _paymentProcessors[payment.Type.PaymentSystemKey].ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), null, Cashier, null, this, null);
            }

            Out.WriteLine($"Заказ №{order.Number} возвращён");
        }

        private void ShowButtons()
        {
            Buttons.Select((b, i) => $"{i + 1}. [{b.Screen}] {b.Caption}{(b.IsEnabled ? "" : " (недоступна)")}").ToList().ForEach(Out.WriteLine);
        }

        private void ShowOrder(Order order)
        {
            Out.WriteLine($"Заказ №{order.Number} {order.Id} {(order.Status == OrderStatus.Closed ? "закрыт" : "открыт")}");
            order.ItemList.Select((item, i) => $"  {i + 1}. {item.Product.Name} x{item.Amount} цена {item.Price} итого {item.ResultSum}{(item.Status == OrderItemStatus.Printed ? " (напечатано)" : "")}")
                .ToList().ForEach(Out.WriteLine);
            order.DiscountList.ForEach(d => Out.WriteLine($"  Скидка «{d.DiscountType.Name}» {d.DiscountSum}"));
            order.PaymentList.ForEach(p => Out.WriteLine($"  Оплата «{p.Type.Name}» {p.Sum}"));
            Out.WriteLine($"  К оплате {order.ResultSum}, оплачено {order.PaidSum}");
        }

        /// <summary>
        /// card:TRACK is a card swipe, scan:CODE a barcode, an empty line a cancel, other text is typed.
        /// </summary>
        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength, bool capitalize, bool multiline,
            bool enableBarcode, bool enableKeyboard, string hint = null, string placeholder = null)
        {
            // initialText, maxLength and the enable flags are ignored in this stub; the real front
            // applies them to the dialog.
            Out.WriteLine($"[Диалог] {title}");
            var answer = In.ReadLine();
            if (string.IsNullOrEmpty(answer))
            {
                return null;
            }

            if (answer.StartsWith("card:"))
            {
                return new CardInputDialogResult(answer.Substring(5));
            }

            return answer.StartsWith("scan:") ? new BarcodeInputDialogResult(answer.Substring(5)) : new StringInputDialogResult(answer);
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            // type is ignored in this stub: any answer counts only as a positive whole number,
            // else null. The real front shows the dialog of that type.
            Out.WriteLine($"[Диалог] {title}");
            return int.TryParse(In.ReadLine(), out var number) && number > 0 ? new NumberInputDialogResult(number) : null;
        }

        public void ShowErrorPopup(string message) => Out.WriteLine($"[Окно ошибки] {message}");

        public void ShowClosePopup(string title, string message, string closeButtonText) => Out.WriteLine($"[Окно {title}] {message}");
    }
}
