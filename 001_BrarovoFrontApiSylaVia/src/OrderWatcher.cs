/*
 * Observer of order notifications that passes each order to the callback given at construction,
 * and logs completion and errors with its own logger.
 */
using Brarovo.Front.Api.Data.Orders;
using System;

namespace Brarovo.Front.Api.SylaVia
{
    public class OrderWatcher : IObserver<IOrder>
    {
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("OrderWatcher");

        private readonly Action<IOrder> Act;

        public OrderWatcher(Action<IOrder> callback)
        {
            Act = callback;
        }

        public void OnCompleted()
        {
            _logger.Info("OnCompleted");
        }

        public void OnError(Exception error)
        {
            _logger.Error("Error on order changed notification", error);
        }

        public void OnNext(IOrder value)
        {
            // Exceptions thrown by the callback are not caught here and go back to whatever pushes
            // the notification.
            Act(value);
        }
    }
}
