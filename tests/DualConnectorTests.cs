/*
 * Hosts the Dual Connector plug-in in a runner Session and drives it with the cashier's text
 * commands, capturing what each batch of commands prints. The HostTests constructor redirects
 * Console.Out, clears any scripted terminal answers and starts the plug-in. Run executes command
 * lines and returns their output, Order reads orders back and Config writes changed settings
 * files. Dispose stops the host unless the start failed or a test already stopped it, then
 * restores the console. DualConnectorTests uses the plain settings to cover registration, library
 * loading, payments, failures, voids, refunds, menu buttons and, in a separate runner process, the
 * persisted transaction number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.PaymentSystem.DualConnector;
using Brarovo.Front.Api.Stand;
using DualConnector;
using FrontRunner;
using Microsoft.Win32;
using Xunit;
using static FrontPluginTests.TestFront;

namespace FrontPluginTests
{
    /// <summary>The Dual Connector plug-in started and driven by the runner's host part, as the cashier's commands.</summary>
    public abstract class HostTests : IDisposable
    {
        /// <summary>
        /// The real console writer, kept so Dispose can put it back after the redirect to output.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        protected Session host = new Session();
        /// <summary>
        /// Null after a successful start, otherwise the runner's shutdown text such as "плагин
        /// остановлен"; tests that stop the host themselves set it to an empty string so Dispose
        /// does not stop it twice.
        /// </summary>
        protected string started;

        protected HostTests(string config)
        {
            Console.SetOut(output);
            // Clearing the answer variable first keeps a script left by an earlier test from
            // steering this start.
            Answers(null);
            Start(Path.Combine(Dir, config));
        }

        protected void Start(string config)
        {
            // A fresh Session for every start, so a stopped host is never reused after a restart.
            host = new Session();
            // config may be a full path, as Config returns, and Path.Combine then keeps that path
            // unchanged.
            started = host.Start(Path.Combine(Dir, "restaurant.json"), typeof(DualConnectorPlugin).Assembly, config);
        }

        public void Dispose()
        {
            if (started == null)
                host.Stop();
            started = "";
            Console.SetOut(console);
        }

        /// <summary>
        /// Sets the environment variable named by DCLink.AnswersVariable to a comma-separated list
        /// of terminal answers used in order; null removes the variable.
        /// </summary>
        protected static void Answers(string answers) => Environment.SetEnvironmentVariable(DCLink.AnswersVariable, answers);

        protected string Run(params string[] lines)
        {
            // Clearing first makes the result hold only what these lines printed.
            output.GetStringBuilder().Clear();
            foreach (var line in lines)
                host.Execute(line);
            return output.ToString();
        }

        /// <summary>
        /// Order numbers in commands start at 1 and orders are held in creation order, so number 1
        /// is index 0.
        /// </summary>
        protected Order Order(int number) => host.Front.Data.Orders[number - 1];

        protected static string Setting(string name, string value) => $"<setting name=\"{name}\" serializeAs=\"String\"><value>{value}</value></setting>";

        /// <summary>A settings file with the runner's values and these changed.</summary>
        protected static string Config(params string[] settings)
        {
            var config = XDocument.Load(Path.Combine(Dir, "dualconnector.config"));
            var section = config.Root.Element("applicationSettings").Elements().Single();
            // Each fragment replaces any setting of the same name, so a name given twice keeps its
            // last value.
            foreach (var setting in settings.Select(XElement.Parse))
            {
                section.Elements().Where(e => e.Attribute("name").Value == setting.Attribute("name").Value).Remove();
                section.Add(setting);
            }
            // A unique file name gives each test its own settings without touching the shared
            // dualconnector.config.
            var file = Path.Combine(Dir, Guid.NewGuid() + ".config");
            config.Save(file);
            return file;
        }
    }

    public class DualConnectorTests : HostTests
    {
        public DualConnectorTests() : base("dualconnector.config")
        {
        }

        [Fact]
        public void StartRegistersThreePaymentSystemsAndFiveButtonsAndStopReleasesThem()
        {
            Assert.Null(started);
            // Compares the keys as a sequence, so the registration order of the three payment
            // systems is checked too.
            Assert.Equal(new[] { "dualConnector", "DualConnectorDiscount", "DualConnectorSBP" }, host.Front.PaymentSystems.Keys);
            Assert.Equal(5, host.Front.PluginButtons.Count);

            host.Stop();
            Assert.Empty(host.Front.PluginButtons);
            Assert.DoesNotContain("[терминал]", Run("closeshift"));
            // The host is already stopped, so Dispose must not stop it again.
            started = "";
        }

        [Fact]
        public void AnUnsetTerminalShutsThePluginDown()
        {
            host.Stop();
            // With this TerminalId the start reports the plug-in stopped and leaves the shutdown
            // message checked below.
            Start(Config(Setting("TerminalId", "00000000")));
            Assert.Equal("плагин остановлен", started);
            Assert.Equal("Plugin is not set up, please change TerminalId", host.Front.ShutdownMessage);
        }

        [Fact]
        public void TheLibraryIsLoadedFromFilePathElseFromTheRegistryKeyElseThePluginShutsDown()
        {
            var library = typeof(DCLink).Assembly.Location;
            Front.ApplySettings(typeof(DualConnectorPlugin).Assembly, Config(Setting("FilePath", library)));
            Assert.Equal(library, DualConnectorPlugin.LoadDualConnector().Location);

            // When the FilePath file is missing, the load falls back to the registry; with the key
            // deleted it returns null and shuts the plug-in down, naming the key.
            Front.ApplySettings(typeof(DualConnectorPlugin).Assembly, Config(Setting("FilePath", "/nowhere/DualConnector.dll")));
            // The false argument makes the delete do nothing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\INPAS", false);
            Assert.Null(DualConnectorPlugin.LoadDualConnector());
            Assert.Equal(@"No key 'Software\INPAS\DualConnector' in registry.", host.Front.ShutdownMessage);

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\INPAS\DualConnector"))
                key.SetValue("", Path.GetDirectoryName(library));
            try
            {
                Assert.Equal(library, DualConnectorPlugin.LoadDualConnector().Location);
            }
            finally
            {
                // Removed even when the assert fails, so the key cannot affect later tests.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\INPAS");
            }
        }

        [Fact]
        public void CardPaymentPrintsTheSlipWithTheCashierAndKeepsReportAndRollbackData()
        {
            var printed = Run("order 1", "add 1 1 Борщ", "payment 1 123.456 Карта", "pay 1");
            // 123.456 reaches the terminal as 12345, in hundredths with the third decimal dropped.
            Assert.Contains("[терминал] операция 1/0, сумма 12345,", printed);
            Assert.Contains("Кассир: Иванова Мария", printed);
            // Only the printed slip is searched, from the printer marker on; the signature
            // placeholder there has been replaced by the cashier line.
            Assert.DoesNotContain("(ПОДПИСЬ КАССИРА)", printed.Substring(printed.IndexOf("[принтер]")));
            var payment = Order(1).Payments.Single();
            Assert.Equal((PaymentStatus.Confirmed, "VISA ************5678"), (payment.Status, payment.ReportInfo));
            var rollback = payment.GetRollbackData<DualConnectorContextData>();
            // The rollback data holds the sum as sent, the terminal id from the settings and code
            // 1 of the pay operation.
            Assert.Equal(("12345", "643", "10203040", 1), (rollback.Sum, rollback.CurrencyCode, rollback.TerminalId, rollback.OriginalOperationCode));
        }

        [Fact]
        public void RefusalsAndExchangeErrorsFailThePaymentWithTheirMessage()
        {
            Run("order 1", "add 1 1 Борщ", "payment 1 rest Карта");
            // One scripted answer per pay; each failure leaves the payment New, so the next pay
            // can try again.
            Answers("refuse,noconnection,interrupt,unpaid,error");
            Assert.Contains("Статус: Refused (Отказано). ОТКАЗ", Run("pay 1"));
            Assert.Contains("Статус: NoConnection (Нет связи)", Run("pay 1"));
            Assert.Contains("Статус: OperationIsInterrupted (Операция прервана)", Run("pay 1"));
            Assert.Contains("Статус: Undefined (Неизвестный статус)", Run("pay 1"));
            Assert.Contains("не проведена: Ошибка обмена с терминалом. Код: 4; описание: Нет связи с терминалом", Run("pay 1"));
            Assert.Equal(PaymentStatus.New, Order(1).Payments.Single().Status);
        }

        [Fact]
        public void ReturnAndEmergencyCancelVoidFromTheRollbackDataAndAPrepayIsRefundedBySum()
        {
            Run("order 1", "add 1 1 Борщ", "payment 1 rest Карта", "pay 1");
            var reference = Order(1).Payments.Single().GetRollbackData<DualConnectorContextData>().ReferenceNumber;
            // The void sends the whole sum again and prints the reference kept in the rollback
            // data.
            var voided = Run("return 1");
            Assert.Contains("[терминал] операция 4/0, сумма 35000,", voided);
            Assert.Contains("ССЫЛКА: " + reference, voided);

            Run("order 2", "add 2 1 Стейк", "payment 2 rest Карта", "pay 2");
            Assert.Contains("[терминал] операция 4/0, сумма 120000,", Run("cancel 2"));

            Run("order 3", "add 3 1 Борщ");
            // Splitting at the first "проведена" keeps only the output after the prepay was
            // reported, so the refund by sum must come from return.
            Assert.Contains("[терминал] операция 29/0, сумма 35000,", Run("prepay 3 350 Карта", "return 3").Split(new[] { "проведена" }, 2, StringSplitOptions.None)[1]);
        }

        [Fact]
        public void RefundWithoutAnOrderGoesToTheTerminalBySum()
        {
            Assert.Contains("[терминал] операция 29/0, сумма 10000,", Run("refund 100 Карта"));
        }

        [Fact]
        public void SilentCallsPayAndReturnButAnEmergencyCancelOnlyLogsAndEditingIsDeclined()
        {
            Run("order 1", "add 1 1 Борщ", "payment 1 rest Карта");
            Assert.Contains("изменение оплаты запрещено", Run("edit 1 Карта"));
            Assert.Contains("[терминал] операция 1/", Run("pay 1 silent"));
            // A silent emergency cancel only logs and never reaches the terminal; the status is
            // then set by hand so the silent return has a confirmed payment to void.
            Assert.DoesNotContain("[терминал]", Run("cancel 1 silent"));
            Order(1).Payments[0].Status = PaymentStatus.Confirmed;
            Assert.Contains("[терминал] операция 4/", Run("return 1 silent"));
        }

        [Fact]
        public void DeletingAConfirmedPaymentVoidsItAtTheTerminalAndANewOneNot()
        {
            Run("order 1", "add 1 1 Борщ", "payment 1 rest Карта");
            Assert.DoesNotContain("[терминал]", Run("delete 1 Карта"));
            Run("payment 1 rest Карта", "pay 1");
            Assert.Contains("[терминал] операция 4/", Run("delete 1 Карта"));
            Assert.Empty(Order(1).Payments);
        }

        [Fact]
        public void AVisaDiscountBlocksThePayment()
        {
            var printed = Run("order 1", "add 1 1 Стейк", "discount 1 Visa Gold", "payment 1 rest Карта", "pay 1");
            Assert.Contains("не проведена: Пожалуйста, удалите все скидки Visa перед началом оплаты", printed);
            Assert.DoesNotContain("[терминал]", printed);
        }

        [Fact]
        public void MenuButtonsAndShiftClosingPrintTheTerminalSlipOrAnErrorSlip()
        {
            // Buttons 0 to 4, in order, and the terminal operation each one should start.
            var codes = new[] { "операция 59/", "операция 26/", "операция 63/", "операция 63/", "операция 63/" };
            for (var i = 0; i < codes.Length; i++)
                Assert.Contains("[терминал] " + codes[i], Run($"press {i}"));
            Assert.Contains("[принтер]\nТЕРМИНАЛ 10203040\nСЕРВИСНАЯ ОПЕРАЦИЯ", Run("press 4"));

            // The error answer fails the shift-closing operation, which is logged and printed as
            // an error slip instead of the terminal slip.
            Answers("error");
            var failed = Run("closeshift");
            Assert.Contains("[терминал] операция 59/", failed);
            Assert.Contains("[ошибка] Dual Connector: Ошибка выполнения операции: Ошибка обмена с терминалом", failed);
            Assert.Contains("[принтер]\nОшибка обмена с терминалом. Код: 4; описание: Нет связи с терминалом", failed);
        }

        [Fact]
        public void TransactionNumbersPersistAcrossTwoStartsOfTheRunner()
        {
            var work = Path.Combine(Dir, "runs", Guid.NewGuid().ToString());
            // A fresh working folder per test, since the plug-in stores its data file under the
            // working directory.
            Directory.CreateDirectory(work);
            var file = Path.Combine(work, "PluginData", "Brarovo.Front.Api.PaymentSystem.DualConnector", "DualConnector.xml");
            int LastNumber()
            {
                // Starts the runner as its own process under mono with the same restaurant,
                // plug-in and settings files, so the number must survive a real process exit.
                var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "FrontRunner.exe")}\" \"{Path.Combine(Dir, "restaurant.json")}\" \"{Path.Combine(Dir, "Brarovo.Front.Api.PaymentSystem.DualConnector.dll")}\" \"{Path.Combine(Dir, "dualconnector.config")}\"")
                {
                    WorkingDirectory = work, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                };
                using (var runner = Process.Start(start))
                {
                    runner.StandardInput.WriteLine("press 1");
                    runner.StandardInput.WriteLine("quit");
                    // Reading all output before WaitForExit keeps a full output pipe from blocking
                    // the runner; that output is the failure text if the data file is missing.
                    var printed = runner.StandardOutput.ReadToEnd();
                    runner.WaitForExit();
                    Assert.True(File.Exists(file), printed);
                }
                return (int)XDocument.Load(file).Root.Element("LastTransactionId");
            }

            Assert.Equal(1, LastNumber());
            Assert.Equal(2, LastNumber());

            // A hand-written file with an XML comment and the value 7 is read as it stands: the
            // next two runs continue at 8 and 9.
            File.WriteAllText(file,
                "<?xml version=\"1.0\"?>\n<!-- номер последней операции терминала, перенесён с прежней кассы вручную -->\n<Data>\n    <LastTransactionId>7</LastTransactionId>\n</Data>\n");
            Assert.Equal(8, LastNumber());
            Assert.Equal(9, LastNumber());
        }
    }
}
