/*
 * Observes reservation notifications and converts each IReserve to a Reserve with ToReserve before
 * handing it to the callback, so subscribers never see the IReserve itself; completion and errors
 * are only logged.
 */
using Brarovo.Front.Api.V5;
using Brarovo.Front.Api.V5.Data.Brd;
using System;

namespace Brarovo.Front.Api.SylaVia
{

    public class ReserveWatcher : IObserver<IReserve>
    {

        Action<Reserve> Act;
        public ReserveWatcher(Action<Reserve> callback)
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

        public void OnNext(IReserve value)
        {
            Act(value.ToReserve());

        }
    }
}
