/*
 * Runs card payments through an external terminal library as a payment processor for the host
 * front API, and registers two companion payment systems alongside itself. The library's assembly
 * is located at runtime through an AssemblyResolve hook, and resources are prepared once in the
 * constructor. When the discount setting is on, OnPaymentAdded asks the terminal first and may
 * split the card item into a discount item and a reduced card item. It then stores the terminal
 * operation and starts a stopwatch, which Pay checks before charging. Pay and ReturnPayment hand
 * receipts and rollback data through the shared CompleteOperation and the payment context.
 */
namespace Brarovo.Front.Api.PaymentSystem.DualConnector
{
    using System;
    using System.Reflection;
    using System.Collections.Generic;
    using Microsoft.Win32;
    using System.IO;
    using System.Linq;
    using System.Diagnostics;
    using System.Threading;
    using Brarovo.Front.Api.Attributes;
    using Brarovo.Front.Api.Data.Orders;
    using System.Text.RegularExpressions;
    using Brarovo.Front.Api.Data.Cheques;
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Payments;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.UI;

    [PluginLicenseModuleIdAttribute(21038318)]
    public sealed class DualConnectorPlugin : MarshalByRefObject, IFrontPlugin, IPaymentProcessor
    {
        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so its proxy is not dropped
        /// while the host still holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Init

        /// <summary>
        /// Runs once per type, before any instance exists, so the resolve hook is in place before
        /// the constructor creates a DCLink; Dispose removes the hook again.
        /// </summary>
        static DualConnectorPlugin()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The trailing comma in the matched prefix makes only the exact simple name match, so
            // other assemblies whose names merely start with the same word are passed on by
            // returning null.
            if (!args.Name.StartsWith(DualConnectorLibraryNamePart))
            {
                return null;
            }

            return LoadDualConnector();
        }

        /// <summary>
        /// Takes the path from settings and, if no file is there, builds one from the default value
        /// of a registry key under the current user. A missing key or file logs the reason, shuts
        /// the plugin down and returns null. Any exception is logged and also yields null, which
        /// leaves the assembly unresolved.
        /// </summary>
        public static Assembly LoadDualConnector()
        {
            try
            {
                var fileName = Properties.Settings.Default.FilePath;
                if (!File.Exists(fileName))
                {
                    PluginContext.Log.InfoFormat("File from config '{0}' not found.", fileName);

                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\INPAS\DualConnector"))
                    {
                        if (key == null)
                        {
                            var message = @"No key 'Software\INPAS\DualConnector' in registry.";
                            PluginContext.Log.Info(message);
                            PluginContext.Shutdown(message);
                            return null;
                        }

                        // GetValue(null, string.Empty) reads the key's unnamed default value,
                        // falling back to an empty string, so only the DLL name is then combined.
                        fileName = Path.Combine(key.GetValue(null, string.Empty).ToString(), @"DualConnector.dll");
                        if (!File.Exists(fileName))
                        {
                            var message = string.Format(@"File from registry '{0}' not found.", fileName);
                            PluginContext.Log.Info(message);
                            PluginContext.Shutdown(message);
                            return null;
                        }
                    }
                }

                PluginContext.Log.InfoFormat("Loading {0}", fileName);

                return Assembly.LoadFrom(fileName);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        private const int ModuleId = 21038318;
        /// <summary>
        /// Held only so that Dispose can release it.
        /// </summary>
        private readonly IDisposable additionalOperations;
        /// <summary>
        /// Started in OnPaymentAdded right after the terminal call and checked, then stopped, in
        /// Pay; it stays null until the first OnPaymentAdded with the discount setting on.
        /// </summary>
        private Stopwatch timer;
        /// <summary>
        /// Terminal operation from the latest OnPaymentAdded; Pay aborts it when the stopwatch
        /// shows the timeout was exceeded.
        /// </summary>
        private Inpas.OperationData operation;
        const string DualConnectorLibraryNamePart = "DualConnector,";
        /// <summary>
        /// Order matters here: the settings check, data storage init and terminal resources must
        /// succeed before the payment systems are registered. An init error is logged and rethrown,
        /// so the plugin is not constructed.
        /// </summary>
        public DualConnectorPlugin()
        {
            PluginContext.Log.Info("Begin plugin initialization.");

            // When TerminalId still equals the eight-zero value, the plugin shuts down and returns
            // before storage, terminal or registration steps run.
            if (Properties.Settings.Default.TerminalId == "00000000")
            {
                PluginContext.Shutdown("Plugin is not set up, please change TerminalId");
                return;
            }

            DualConnectorData.Init(PluginContext.Integration.GetDataStorageDirectoryPath());

            try
            {
                // Creating DCLink needs the external library, which the resolve handler supplies;
                // the client is disposed right after InitResources.
                using (var client = new global::DualConnector.DCLink())
                {
                    client.InitResources();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Dual connector initialization error", ex);
                throw;
            }

            PluginContext.Log.Info("Dual connector initialized");

            RegisterPaymentSystem();

            additionalOperations = new DualConnectorAdditionalOperations();

            PluginContext.Log.Info("End plugin initialization");
        }

        /// <summary>
        /// DiscountSystem is assigned before the try, so it is non-null even if registration fails.
        /// </summary>
        private void RegisterPaymentSystem()
        {
            DiscountSystem = new DualConnectorDiscount();
            var sbpSystem = new DualConnectorSBP();
            var paymentSystemName = Properties.Settings.Default.PaymentSystemName;

            // The three registrations run in sequence, so a registration exception stops the
            // remaining ones. Only that exception type is caught and logged as a warning; any
            // other exception propagates to the constructor.
            try
            {
                PluginContext.Operations.RegisterPaymentSystem(this, true);
                PluginContext.Operations.RegisterPaymentSystem(DiscountSystem);
                PluginContext.Operations.RegisterPaymentSystem(sbpSystem);
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", PaymentSystemKey, paymentSystemName, ex.Message);
                return;
            }

            PluginContext.Log.InfoFormat("Payment system '{0}': '{1}' was successfully registered in iiko.", PaymentSystemKey, paymentSystemName);
        }

        #endregion

        #region IPaymentProcessor

        public string PaymentSystemKey
        {
            get { return Properties.Settings.Default.PaymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return Properties.Settings.Default.PaymentSystemName; }
        }

        public DualConnectorDiscount DiscountSystem { get; set; }

        /// <summary>
        /// Makes no terminal call; it only rejects the payment up front when the order carries a
        /// discount whose type name, lower-cased, contains the checked word.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Collect data for order " + orderId.ToString());
            var order = PluginContext.Operations.GetOrderById(orderId);

            var visaDiscount = order.Discounts.FirstOrDefault(a => a.DiscountType.Name.ToLower().Contains("visa"));
            if (visaDiscount != null)
                throw new PaymentActionFailedException("Пожалуйста, удалите все скидки Visa перед началом оплаты");
        }

        /// <summary>
        /// Charges the terminal for the given sum and stores the card and rollback data in the
        /// context. The time since OnPaymentAdded is checked first and, once it reaches
        /// PaymentTimeout, the stored operation is aborted and the cashier must pay again. Failures
        /// always leave as PaymentActionFailedException: ones already of that type are shown as
        /// errors, and any other is logged and wrapped.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var orderId = order.Id;
            // The stopwatch is stopped here and not reset, so a later Pay without a new
            // OnPaymentAdded measures the same frozen interval.
            if (timer != null)
            {
                timer.Stop();
                if (timer.Elapsed >= Properties.Settings.Default.PaymentTimeout)
                {
                    DualConnectorOperationHelper.AbortOperation(operation);
                    throw new PaymentActionFailedException("Превышен таймаут ожидания оплаты. Пожалуйста, повторите оплату заново");
                }
                PluginContext.Log.Info(timer.Elapsed.ToString());
            }
            PluginContext.Log.Info("Pay for order " + orderId.ToString() + ", sum: " + sum.ToString() +", payments count: " + order.Payments.Count);
            // With more than one payment in the order, a two-second pause comes before the
            // terminal call, and a 1.5 second pause follows it.
            if(order.Payments?.Count > 1)
            {
                Thread.Sleep(timeout: TimeSpan.FromSeconds(2));
            }
            try
            {
                if (Properties.Settings.Default.UseDiscount)
                {

                    // The first active payment type of the discount system marks the discount
                    // item; with none, the null-conditional Id matches only payments whose type Id
                    // compares equal to null.
                    IPaymentType discount_type = PluginContext.Operations.GetActivePaymentTypes(DiscountSystem.PaymentSystemKey).FirstOrDefault();

                    // Once the order already holds a discount item, it is rejected if any applied
                    // discount has a positive sum, or if any payment exists of a type other than
                    // the discount type and the current item's type.
                    if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(a => a.Type.Id == discount_type?.Id))
                    {
                        if (PluginContext.Operations.GetOrderById(orderId).AppliedDiscounts.FirstOrDefault(a => a.DiscountSum > 0) != null ||
                            // Добавил отдельную проверку - проверка на сумму скидки недостаточно хорошая, потому что сумма скидки может совпасть с суммой необходимой и тогда программа будет думать что скидка была 
                            // применена, а не является лишь текущей оплатой
                            PluginContext.Operations.GetOrderById(orderId).Payments.Any(a => a.Type.Id != discount_type?.Id && a.Type.Id != paymentItem.Type.Id))
                        {
                            throw new PaymentActionFailedException("Нельзя применять скидку Visa совместно с другими скидками");
                        }
                    }

                    // In discount mode the terminal is asked to change the sum instead of a plain
                    // payout.
                    var result = DualConnectorOperationHelper.ChangeSum(sum);


                    CompleteOperation(result, printer, cashier);

                    // TextResponse is cleared before the context receives report info and rollback
                    // data; the same six fields stored here are what VoidOperation later gets in
                    // ReturnPayment.
                    result.operationData.TextResponse = "";
                    context.SetInfoForReports(result.operationData.CardNumber, result.operationData.CardType);
                    context.SetRollbackData(new DualConnectorContextData
                    {
                        AuthorizationCode = result.operationData.AuthorizationCode,
                        CurrencyCode = result.operationData.CurrencyCode,
                        OriginalOperationCode = result.operationData.OriginalOperationCode,
                        ReferenceNumber = result.operationData.ReferenceNumber,
                        Sum = result.operationData.Sum,
                        TerminalId = result.operationData.TerminalId
                    });
                }
                else
                {
                    var result = DualConnectorOperationHelper.PayOut(sum);

                    CompleteOperation(result, printer, cashier);

                    result.operationData.TextResponse = "";
                    context.SetInfoForReports(result.operationData.CardNumber, result.operationData.CardType);
                    context.SetRollbackData(new DualConnectorContextData
                    {
                        AuthorizationCode = result.operationData.AuthorizationCode,
                        CurrencyCode = result.operationData.CurrencyCode,
                        OriginalOperationCode = result.operationData.OriginalOperationCode,
                        ReferenceNumber = result.operationData.ReferenceNumber,
                        Sum = result.operationData.Sum,
                        TerminalId = result.operationData.TerminalId
                    });
                }
                // Магическое число костыль, чтобы система не путалась при проведении нескольких оплат подряд.
                if (order.Payments?.Count > 1)
                {
                    Thread.Sleep(timeout: TimeSpan.FromMilliseconds(1500));
                }
            }
            catch (PaymentActionFailedException e)
            {
                // Already shaped for the cashier, so it is shown as an error and rethrown
                // unchanged.
                PluginContext.Log.Info(e.Message);
                PluginContext.Operations.AddErrorMessage(e.Message, "Dual connector");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure keeps its full trace in the log, and only its message reaches
                // the caller inside a PaymentActionFailedException.
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Chooses between two terminal paths: a prepay item is refunded by sum alone, while any
        /// other item is voided using the rollback data saved by Pay. A null orderId, a missing
        /// order or no payment of the given type leaves isPrepay null, which takes the void path.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var isPrepay = PluginContext.Operations.TryGetOrderById(orderId ?? Guid.Empty)
                ?.Payments.FirstOrDefault(x => x.Type.Id == paymentTypeId)
                ?.IsPrepay;
            PluginContext.Log.Info($"ReturnPayment {orderId.GetValueOrDefault()}, isPrepay: {isPrepay}");
            if (isPrepay == true)
            {
                ReturnPaymentWithoutOrder(sum, orderId, paymentTypeId, pointOfSale, cashier, printer, viewManager);
                return;
            }

            // The void path needs the rollback data from Pay; CompleteOperation prints the slip
            // and then checks the result.
            var rollbackData = context.GetRollbackData<DualConnectorContextData>();
            var result = DualConnectorOperationHelper.VoidOperation(rollbackData);
            CompleteOperation(result, printer, cashier);
        }

        /// <summary>
        /// With the discount setting on, asks the terminal for a payout of the unpaid rest before
        /// any Pay. If the terminal answers with a confirm-order-change service command, a discount
        /// derived from its data may replace part of the card item. Any other answer, and any
        /// failure, removes the card item by setting its sum to zero.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentAdded " + order.Id.ToString());
            if (!Properties.Settings.Default.UseDiscount) {
                return;
            }

            // A Visa discount removes the card payment item, and the terminal is not asked.
            var visaDiscount = PluginContext.Operations.GetOrderById(order.Id).Discounts.FirstOrDefault(a => a.DiscountType.Name.ToLower().Contains("visa"));
            if (visaDiscount != null)
            {
                PluginContext.Operations.AddErrorMessage("Пожалуйста, удалите все скидки Visa перед началом оплаты", "Dual Connector");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                return;
            }

            try
            {
                // Unpaid rest is ResultSum minus all current payment sums; for example 1000 with
                // 200 already paid asks for 800.
                var result = DualConnectorOperationHelper.PayOut(order.ResultSum - order.Payments.Sum(a => a.Sum));

                 // Stored with a fresh stopwatch so the following Pay can enforce PaymentTimeout
                 // against this operation.
                 operation = result.operationData;
                 timer?.Stop();
                 timer = new Stopwatch();
                 timer.Start();

                PluginContext.Log.Info("result : " + result.operationData.Status.ToString());
                PluginContext.Log.InfoFormat("OperationCode {0} CommandMode {1} Data {2}", result.operationData.ResponseOperationCode, result.operationData.CommandMode2, result.operationData.AdditionalData);

                if (result.operationData.ResponseOperationCode == (int)Inpas.InpasOperationCode.ServiceCommand && result.operationData.CommandMode2 == (int)Inpas.AdditionalOperationCode.ConfirmOrderChange)
                {
                    // The last four characters of AdditionalData serve both as digit pairs and as
                    // text searched for in discount type names; shorter data throws here and the
                    // generic catch removes the card item.
                    var data = result.operationData.AdditionalData.Substring(result.operationData.AdditionalData.Length - 4);
                    PluginContext.Log.Info(data);
                    // Each two-character pair is parsed as a number and 30 subtracted; a first
                    // pair below 30 counts as zero. For example "3235" gives 32-30=2 and 35-30=5,
                    // so result_number is 2*10+5=25.
                    var second_digit = int.Parse(data.Substring(0,2));
                    var first_digit = int.Parse(data.Substring(2));
                    if (second_digit < 30)
                    {
                        second_digit = 0;
                    }
                    else
                    {
                        second_digit = second_digit - 30;
                    }
                    first_digit = first_digit - 30;
                    var result_number = second_digit * 10 + first_digit;

                    PluginContext.Log.Info(result_number.ToString());
                    // The first discount type whose name contains the four raw characters is used,
                    // not the parsed number.
                    var discount_type = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name.Contains(data));
                    // With a matching type but a result_number of zero or less, no branch runs and
                    // the card item keeps its sum.
                    if (result_number > 0 && discount_type != null)
                    {

                        // The trailing number after the last underscore in the type name is the
                        // percent; a name ending in "_10" gives 10/100 = 0.10. A name without that
                        // ending leaves the payment items unchanged.
                        Regex rx = new Regex("([0-9]+)_([0-9]+)$");
                        Match m = rx.Match(discount_type.Name);
                        if (m.Success)
                        {
                            PluginContext.Log.Info(m.Value);
                            PluginContext.Log.Info(m.Groups[2].Value);
                            var percent = decimal.Parse(m.Groups[2].Value)/ 100;
                            PluginContext.Log.Info(percent.ToString());
                            // paid_percent scales each item by the unpaid share of the order, e.g.
                            // 500 unpaid of 1000 gives 0.5.
                            var not_paid = order.ResultSum - order.Payments.Sum(a => a.Sum);
                            var paid_percent = not_paid / order.ResultSum;
                            var sum_discount = 0m;

                            foreach (var orderItem in order.Items.Where(a => a is IOrderProductItem).Where(a => !a.Deleted).Select(a => a as IOrderProductItem))
                            {
                                // Only non-deleted product items whose category name contains "&"
                                // earn the discount; a missing category counts as no match. For
                                // example, such items totalling 753 with 0.10 percent and 1.0
                                // share give 75.30.
                                if (!(orderItem.Product.Category?.Name.Contains("&") ?? false)) continue;
                                sum_discount = sum_discount + (orderItem.ResultSum * paid_percent * percent);
                                PluginContext.Log.InfoFormat("Item sum: {0}, percent: {1}, result: {2}", orderItem.ResultSum, percent, orderItem.ResultSum * percent);
                            }

                            /// Приходится округлять 
                            sum_discount = Math.Round(sum_discount, 2);

                            ///Остачу скидки применяем наличкой, чтобы совпадала сумма итоговая
                            var itog = not_paid - sum_discount;
                            sum_discount = Math.Round(sum_discount, 0);
                            // The card part plus the discount never falls below the unpaid rest.
                            // For example, an unpaid rest of 1000 with discount 75 raises itog
                            // from 924.60 to 925.
                            if (itog + sum_discount < not_paid)
                            {
                                itog = not_paid - sum_discount;
                            }

                            PluginContext.Log.Info("Discount sum: " + sum_discount.ToString());
                            // Three separate submits in this order: the card item is deleted, the
                            // discount item is set with min and max equal to its sum, and the card
                            // item is added again with itog, min 0 and max ResultSum. Each SetType
                            // reloads the order, so each step sees the previous one's result.
                            SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                            SetType(PluginContext.Operations.GetActivePaymentTypes(DiscountSystem.PaymentSystemKey).FirstOrDefault(), order.Id, sum_discount, sum_discount, sum_discount, operationService);
                            SetType(paymentItem.Type, order.Id, itog, 0, order.ResultSum, operationService);
                        }
                    }
                    else if (discount_type == null)
                    {
                        PluginContext.Log.Info("There is no discount contains " + data);
                        foreach (var discount in PluginContext.Operations.GetDiscountTypes())
                        {
                            PluginContext.Log.Info(discount.Name);
                        }
                    }
                }
                else
                {
                    // The terminal did not ask to confirm a change, so the card item is removed
                    // and the cashier warned.
                    SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                    PluginContext.Operations.AddWarningMessage("Операция отменена", "Dual connector");
                }
            }
            catch (PaymentActionFailedException exception)
            {
                PluginContext.Log.Info(exception.Message);
                PluginContext.Operations.AddErrorMessage(exception.Message, "Dual connector");
                // On any failure the card item is dropped so no unconfirmed card sum stays in the
                // order.
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                PluginContext.Operations.AddErrorMessage(e.Message, "Dual connector");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
        }

        /// <summary>
        /// Edits one payment item of the given type in a fresh edit session. A sum of zero deletes
        /// an existing item; a non-zero sum changes it with the given bounds or, when no item
        /// exists, adds one and then applies the bounds. Zero with no item does nothing and submits
        /// nothing. Changes are submitted under the user authenticated by the PIN from settings.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();


            // Math.Round here uses banker's rounding, so with RoundSum on 924.5 becomes 924 and
            // 925.5 becomes 926.
            if (Properties.Settings.Default.RoundSum)
            {

                sum = Math.Round(sum, 0);
                min = Math.Round(min, 0);
                max = Math.Round(max, 0);
            }
            // Only the first payment of the type is touched; further items of the same type are
            // left as they are.
            var payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (payment != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", payment.Type.Name);
                    session.DeletePaymentItem(payment, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", payment.Type.Name);
                    // может кидать исключение
                    session.ChangePaymentItemSum(sum, min, max, payment, order);
                }
                operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.Pin));
            }
            else
            {
                if (sum != 0)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    var new_item = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, new_item, order);
                    operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.Pin));
                }
            }
        }

        /// <summary>
        /// Always returns false and changes nothing.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPreliminaryPaymentEditing");
            return false;
        }

        /// <summary>
        /// Printing comes before the result check, so a slip is printed even for a result the check
        /// then rejects. A print failure is only logged, so the check always runs.
        /// </summary>
        public static void CompleteOperation((Inpas.OperationData operationData, DualConnectorCheque cheque) result, IReceiptPrinter printer, IUser cashier)
        {
            try
            {
                // A null markup means no slip is printed.
                var doc = result.cheque.GetMarkup(cashier);
                if (doc != null)
                {
                    printer.Print(new ReceiptSlip { Doc = doc });
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            DualConnectorOperationHelper.CheckOperationResult(result.operationData);
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Detaching the static resolve hook here means later lookups of the library in this
        /// AppDomain are no longer served by this class.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;

            additionalOperations?.Dispose();
        }

        #endregion

        /// <summary>
        /// Refunds by sum alone, with no rollback data, and prints the resulting slip.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("ReturnPayment without order " + sum.ToString());
            var result = DualConnectorOperationHelper.Refund(sum);
            CompleteOperation(result, printer, cashier);
        }

        /// <summary>
        /// Reloads the order by id and runs the normal Pay with the plugin's operation service and
        /// no view manager.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently");
            Pay(sum, PluginContext.Operations.GetOrderById(order.Id), paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"EmergencyCancelPaymentSilently sum:  {sum}, orderId: {orderId}");
        }

        /// <summary>
        /// Always reports that silent payment is possible.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            return true;
        }

        /// <summary>
        /// Same as ReturnPayment, with no view manager.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"ReturnPaymentSilently sum:  {sum}, orderId: {orderId}");
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Returns money only for items that reached the terminal or were confirmed and have a
        /// positive sum; other deletions pass without a terminal call.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"OnPaymentDeleting sum:  {paymentItem.Sum}, orderId: {order.Id}, status: {paymentItem.Status}");
            if (paymentItem.IsProcessedExternally || paymentItem.Status == PaymentStatus.Confirmed)
            {
                if (paymentItem.Sum > 0)
                {
                    // An empty transaction id and no point of sale are passed; ReturnPayment does
                    // not read either.
                    ReturnPayment(paymentItem.Sum, order.Id, paymentItem.Type.Id, Guid.Empty, null, cashier, printer, null, context);
                }
            }
        }
    }
}
