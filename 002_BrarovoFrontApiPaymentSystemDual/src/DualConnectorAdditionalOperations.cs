/*
 * Adds five plug-in menu buttons and a subscription to cafe-session closing. Each one runs a
 * terminal operation from DualConnectorOperationHelper and prints the cheque that comes back.
 * Every registration's IDisposable goes into one CompositeDisposable, so disposing this object
 * removes all of them together. DoOperation is the shared path: it runs the operation, checks the
 * result, turns a PaymentActionFailedException into an error message plus a cheque made from that
 * message, and prints whatever markup the cheque yields. Any other exception is logged and not
 * rethrown.
 */
using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Brarovo.Front.Api.PaymentSystem.DualConnector.Resources;

namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    sealed class DualConnectorAdditionalOperations : IDisposable
    {
        readonly CompositeDisposable disposable;

        public DualConnectorAdditionalOperations()
        {
            disposable = new CompositeDisposable();
            // DoOperation takes a receipt printer, so the element passed has to be the printer:
            // Item2 in the button callback's tuple, but Item1 in the session-closing
            // notification's tuple.
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(DualConnectorLocalResources.VerifyButtonTitle, v => DoOperation(v.Item2, DualConnectorOperationHelper.Verify))); 
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(DualConnectorLocalResources.CheckButtonTitle, v => DoOperation(v.Item2, DualConnectorOperationHelper.CheckConnection)));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(DualConnectorLocalResources.ShortReportButtonTitle, v => DoOperation(v.Item2, DualConnectorOperationHelper.ShortReport)));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(DualConnectorLocalResources.FullReportButtonTitle, v => DoOperation(v.Item2, DualConnectorOperationHelper.FullReport)));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(DualConnectorLocalResources.ChequeCopyButtonTitle, v => DoOperation(v.Item2, DualConnectorOperationHelper.ChequeCopy)));
            // Closing the cafe session runs Verify automatically and prints on the printer the
            // notification supplies.
            disposable.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(v => DoOperation(v.Item1, DualConnectorOperationHelper.Verify)));
        }

        void DoOperation(IReceiptPrinter printer, Func<(OperationData operationData, DualConnectorCheque cheque)> operation)
        {
            PluginContext.Log.Info("DoOperation:");
            try
            {
                DualConnectorCheque result;
                // opData is declared outside the inner try so the catch can log whatever data the
                // operation returned before CheckOperationResult threw. If Invoke itself threw,
                // opData is still null here.
                OperationData opData = null;
                try
                {
                    var tuple = operation.Invoke();
                    opData = tuple.operationData;
                    DualConnectorOperationHelper.CheckOperationResult(opData);
                    result = tuple.cheque;
                }
                catch (PaymentActionFailedException e)
                {
                    PluginContext.Log.Error(e.Message);
                    // ReferenceLoopHandling.Ignore makes Json.NET skip self-references instead of
                    // throwing, so this logging cannot fail on a cyclic object graph.
                    PluginContext.Log.Info(JsonConvert.SerializeObject(opData, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                    PluginContext.Operations.AddErrorMessage(string.Format(DualConnectorLocalResources.OperationErrorPrefix, e.Message), DualConnectorLocalResources.DualConnectorTitle);
                    // The cheque from the tuple is discarded. This one, built from the message,
                    // still goes through the markup check and printing below.
                    result = new DualConnectorCheque(e.Message, null);
                }


                var markup = result.GetMarkup(null);
                // Null markup means there is nothing to print: the cheque is logged as JSON and
                // the printer is never called.
                if (markup == null)
                {
                    PluginContext.Log.Info("Receipt is empty");
                    PluginContext.Log.Info(JsonConvert.SerializeObject(result, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    return;
                }

                PluginContext.Log.Info("Printing result");
                printer.Print(new ReceiptSlip { Doc = markup });
            }
            
            catch (Exception e)
            {
                // This also catches failures from printing and from the error path above; they are
                // only logged, with the full stack trace.
                PluginContext.Log.Error(e.ToString());
            }
        }


        public void Dispose()
        {
            disposable.Dispose();
        }
    }
}
