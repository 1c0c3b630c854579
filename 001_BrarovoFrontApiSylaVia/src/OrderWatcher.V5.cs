/*
 * Adapts an order notification stream to a plain callback: each IOrder reaching OnNext is passed
 * unchanged to the supplied action, while completion and errors are only written to
 * PluginContext.Log.
 */
using Brarovo.Front.Api.V5;
using Brarovo.Front.Api.V5.Data.Orders;
using System;
using Brarovo.Front.Api.V5.Data.Brd;
using Brarovo.Front.Api.V5.Data.Brd.Layout;

namespace Brarovo.Front.Api.SylaVia
{
    public class OrderWatcher : IObserver<IOrder>
    {

        Action<IOrder> Act;
        public OrderWatcher(Action<IOrder> callback)
        {
            Act = callback;
        }

        public void OnCompleted()
        {
            PluginContext.Log.Info("OnCompleted");
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnNext(IOrder value)
        {
            Act(value);

        }
    }
}
