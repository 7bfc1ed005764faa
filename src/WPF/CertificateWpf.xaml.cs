/*
 * Code-behind for a WPF window that shows a certificate's balance, denomination, status, validity
 * date, type and description, or, in a reduced form, the amount of an offline request. Owners
 * subscribe to OkClicked and CancelClicked. OK raises its event and closes the window. Cancel
 * first checks whether the order still has a cached certificate; if so, it raises its event,
 * removes that cache entry and notifies the cashier, and in every case it then closes.
 */
using Get.Front.Plugins.EGift.Exceptions;
using Get.Front.Plugins.EGift.Models;
using System;
using System.Windows;
using System.Windows.Markup;

namespace Get.Front.Plugins.EGift.WPF
{
    public partial class CertificateWpf : Window, IComponentConnector
    {
        private Guid _orderId;
        public event EventHandler CancelClicked;
        
        public event EventHandler OkClicked;
        public CertificateWpf(Models.Certificate certificate, Guid orderId)
        {
            InitializeComponent();

            // Service and package certificates count as one unit, so both fields show 1 instead of
            // an amount, while Money and Subscription certificates show the service's balance and
            // denomination.
            if (certificate.CertificateInfo.Type == CertificateType.Service ||
                certificate.CertificateInfo.Type == CertificateType.SubscriptionPackage)
            {
                Balance.Content = 1;
                Denomination.Content = 1;
            }
            else
            {
                Balance.Content = certificate.CertificateInfo.Balance;
                Denomination.Content = certificate.CertificateInfo.Denomination;
            }

            // The status code is looked up in the plugin's status table, and a code absent from
            // that table shows a fixed unknown-status label.
            var hasStatus = EgiftPlugin.Status.TryGetValue(certificate.CertificateInfo?.Status ?? (int)CardStatus.Available,
                out string status);

            if (hasStatus)
            {
                Status.Content = status;
            }
            else
            {
                Status.Content = "Неизвестный статус";
            }

            Date.Content = certificate.CertificateInfo.ValidityDate;
            Type.Content = certificate.CertificateInfo.Type.GetEnumMemberValue();
            Description.Text = certificate.CertificateInfo.Description;
            _orderId = orderId;

            // Any status other than Available hides OK, so from this window only an available
            // certificate can be confirmed.
            if (certificate.CertificateInfo.Status != (int)CardStatus.Available)
            {
                Ok.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Offline variant: both amount fields show the requested amount, and with Cancel hidden
        /// and OK's margin zeroed, OK is the only button left.
        /// </summary>
        public CertificateWpf(CertificateOfflineRequest certificateOfflineRequest, Guid orderId)
        {
            InitializeComponent();

            Balance.Content = certificateOfflineRequest.Amount;
            _orderId = orderId;
            Denomination.Content = certificateOfflineRequest.Amount;
            Cancel.Visibility = Visibility.Hidden;
            Type.Visibility = Visibility.Hidden;
            Description.Visibility = Visibility.Hidden;
            Ok.Margin = new Thickness(0);
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            OkClicked?.Invoke(this, EventArgs.Empty);
            base.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            bool isExist = EgiftPlugin.EntitiesCache.TryGetById(_orderId, out Models.Certificate _);

            if (isExist)
            {
                CancelClicked?.Invoke(this, EventArgs.Empty);
                EgiftPlugin.EntitiesCache.Delete(_orderId);
                Resto.Front.Api.PluginContext.Operations.AddNotificationMessage($"E-Gift: Сертификат отвязан.", "E-Gift");
                Resto.Front.Api.PluginContext.Log.Info($"Certificate successfully detached from order {_orderId}.");
            }

            base.Close();
        }
    }
}
