/*
 * Formats log lines for the plugin and sends them to the host log in PluginContext at info,
 * warning or error level. Each line starts with a bracketed prefix: the class label given to the
 * constructor, then the calling member's name, which the compiler fills in through
 * CallerMemberName. The order overloads append a short tag for a regular order (O) or a kitchen
 * order (KO). The private builders make this tag, and they shorten the Guid with ToTrimString to
 * its first and last four characters. Overloads without an exception parameter pass null on to the
 * ones that take one, and they forward the caller name explicitly.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Runtime.CompilerServices;

using GuidExtensions = Brarovo.Front.Api.SylaVia.ExtensionMethods.GuidExtensions;

namespace Brarovo.Front.Api.SylaVia.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// Label that comes before the caller name in every prefix; it is set once per instance.
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }
        
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }
        /// <summary>
        /// A non-nullable Guid always adds a tag, so an empty message gives a line with only the
        /// tag.
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null orderId leaves the message unchanged and adds no tag.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null order leaves the message unchanged; otherwise the tag includes the order number
        /// as well as the trimmed id.
        /// </summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// BuildMessageWithOrder returns the empty message here, so the line holds only the prefix
        /// and a trailing space.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");
        }

        /// <summary>
        /// With a null message the line carries only the order tag; a null order makes the text
        /// null, and interpolation writes that as nothing.
        /// </summary>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(null, order)}");
        }

        /// <summary>
        /// The message is null, so BuildMessageWithOrderId returns only the O- tag.
        /// </summary>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(null, orderId)}");
        }

        /// <summary>
        /// Same as InfoOrder but tags with KO and the kitchen order's number.
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(null, order)}");
        }

        /// <summary>
        /// The id gets a KO- tag, not O-, so kitchen order ids stay apart from regular order ids in
        /// the log.
        /// </summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(null, orderId)}");
        }

        /// <summary>
        /// When present, the exception is appended as text after ". Ex: " using its ToString, which
        /// includes the stack trace.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        /// <summary>
        /// Caller is passed on explicitly; without it the compiler would fill in this overload's
        /// own name, and every prefix would read WarnOrder.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, order, null, caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// A null orderId gives a warning with no tag, through BuildMessageWithOrderId's nullable
        /// overload.
        /// </summary>
        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Forwards to the exception-taking kitchen overload with null and keeps the original
        /// caller name.
        /// </summary>
        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// The exception text is added after the order tag, so the line reads as prefix, message,
        /// tag in parentheses, then ". Ex: ...".
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}" + (ex != null ? $". Ex: {ex.ToString()}" : ""));
        }

        /// <summary>
        /// Unlike Warn, the exception goes to the host log as a separate argument instead of being
        /// joined into the message text.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // Null and non-null exceptions go to different host log overloads, so no null
            // exception argument is passed.
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
        }

        /// <summary>
        /// Sends null as the exception so that the error-level overload below writes the line
        /// without an exception argument, keeping the caller's name.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// A null orderId logs the bare message with no tag.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Builds the message once per branch in the same way; only the exception argument differs.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
        }
        
        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// A null orderId skips the tag; the message can still be logged with an exception
        /// attached.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        #region Отдельные функции принятия текста

        /// <summary>
        /// Joins message and tag as "message (tag)". For example, "Saved" with order number 12
        /// whose id starts 1a2b and ends 9f0e gives "Saved (O #12-1a2b..9f0e)". An empty message
        /// returns only the tag, and a null order returns the message as it is.
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null) return message;

            var orderMsg = BuildOrderMessage(order);
            if (string.IsNullOrEmpty(message))
                return orderMsg;

            if (string.IsNullOrEmpty(orderMsg))
                return message;

            return $"{message} ({orderMsg})";
        }

        /// <summary>
        /// Always produces a tag, so only an empty or null message changes the shape of the result.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMsg = BuildOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return orderMsg;

            return $"{message} ({orderMsg})";
        }

        /// <summary>
        /// Unwraps the nullable id and hands it to the non-nullable overload; without a value it
        /// returns the message as it is.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue)
                return message;

            return BuildMessageWithOrderId(message, orderId.Value);
        }

        /// <summary>
        /// Same joining rules as BuildMessageWithOrder, using the KO tag.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null) return message;

            var orderMsg = BuildKitchenOrderMessage(order);
            if (string.IsNullOrEmpty(message))
                return orderMsg;

            if (string.IsNullOrEmpty(orderMsg))
                return message;

            return $"{message} ({orderMsg})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMsg = BuildKitchenOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return orderMsg;

            return $"{message} ({orderMsg})";
        }

        /// <summary>
        /// Returns "O #&lt;Number&gt;-&lt;trimmed id&gt;", or an empty string for a null order.
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
                return "";

            return $"O #{order.Number}-{GuidExtensions.ToTrimString(order.Id, 4)}";
        }

        /// <summary>
        /// Only the id is known here, so the tag is "O-" and the trimmed id, with no number.
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{GuidExtensions.ToTrimString(orderId, 4)}";
        }

        /// <summary>
        /// Returns "KO #&lt;Number&gt;-&lt;trimmed id&gt;", or an empty string for a null order.
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
                return "";

            return $"KO #{order.Number}-{GuidExtensions.ToTrimString(order.Id, 4)}";
        }

        /// <summary>
        /// Gives a "KO-" tag with the trimmed id, to match BuildOrderIdMessage.
        /// </summary>
        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{GuidExtensions.ToTrimString(orderId, 4)}";
        }
        #endregion
    }
}
