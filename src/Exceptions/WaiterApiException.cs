using System;

namespace Get.Front.Plugins.EGift.Exceptions
{
    /// <summary>
    /// A check-in failure whose message is answered to the waiter app.
    /// </summary>
    public class WaiterApiException : Exception
    {
        public WaiterApiException(string message) : base(message)
        {
        }

        public WaiterApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
