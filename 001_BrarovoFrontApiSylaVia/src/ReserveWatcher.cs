/*
 * Observer of reserve change notifications that converts each changed reserve with ToReserve and
 * passes the resulting Reserve to the callback. Completion and errors are only logged.
 */
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using System;

namespace Brarovo.Front.Api.SylaVia
{
    public class ReserveWatcher : IObserver<EntityChangedEventArgs<IReserve>>
    {
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("ReserveWatcher");

        private readonly Action<Reserve> Act;

        public ReserveWatcher(Action<Reserve> callback)
        {
            Act = callback;
        }

        public void OnCompleted()
        {
            _logger.Info("OnCompleted");
        }

        public void OnError(Exception error)
        {
            _logger.Error("Error on reserve changed notification", error);
        }

        public void OnNext(EntityChangedEventArgs<IReserve> value)
        {
            // Only the changed entity is used; the rest of the event arguments is dropped.
            Act(value.Entity.ToReserve());
        }
    }
}
