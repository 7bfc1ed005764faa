/*
 * Extension helpers on the front API log that prefix messages with a bracketed source tag and
 * write exceptions, splitting an AggregateException into one entry per inner exception.
 */
using System;
using Resto.Front.Api;

namespace Get.Front.Plugins.EGift.Extensions
{
    internal static class LogExtension
    {
        internal static void Info(this ILog log, string source, string message)
        {
            log.Info($"[{source}] - {message}");
        }

        /// <summary>
        /// The optional message is logged first as its own entry, and a null or empty message is
        /// skipped.
        /// </summary>
        internal static void Error(this ILog log, Exception ex, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error(message);
            }

            var aex = ex as AggregateException;
            if (aex != null)
            {
                foreach (var e in aex.InnerExceptions)
                {
                    PrintError(log, e);
                }
            }
            else
            {
                PrintError(log, ex);
            }
        }

        private static void PrintError(ILog log, Exception ex)
        {
            log.Error($"{ex}");
        }

        /// <summary>
        /// Unlike the overload above, this one does not unwrap AggregateException: the whole
        /// exception text goes into a single source-tagged entry.
        /// </summary>
        internal static void Error(this ILog log, Exception ex, string source, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error($"[{source}] - {message}");
            }

            log.Error($"[{source}] - {ex}");
        }
    }
}
