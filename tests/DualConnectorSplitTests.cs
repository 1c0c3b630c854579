/*
 * Drives the Dual Connector plug-in with UseDiscount on through the cashier commands of HostTests.
 * Each test first scripts the terminal's answers with Answers, then reads the resulting payments
 * back through Payments. A card payment first goes to the terminal for the whole sum. A discount
 * answer then splits it into a fixed terminal-discount entry and a smaller card entry, which pay
 * confirms. The СБП type instead polls its status, steered by the cashier's console answers.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.PaymentSystem.DualConnector;
using Xunit;

namespace FrontPluginTests
{
    /// <summary>UseDiscount on: the terminal's discount split, and the SBP (QR) payment system.</summary>
    public class DualConnectorSplitTests : HostTests
    {
        /// <summary>
        /// Every test here starts from the discount settings file; tests that need other values
        /// stop the host and call Start with a generated file.
        /// </summary>
        public DualConnectorSplitTests() : base("dualconnector-discount.config")
        {
        }

        /// <summary>
        /// Renders an order's payments as type, sum and allowed range, so one string compares the
        /// whole split; the discount entry shows min equal to max, a fixed amount, while the card
        /// keeps 0 up to the order total.
        /// </summary>
        string Payments(int order) => string.Join("; ", Order(order).Payments.Select(p => $"{p.Type.Name} {p.Sum:0.00} {p.MinSum:0.##}..{p.MaxSum:0.##}"));

        [Fact]
        public void ADiscountCardSplitsThePaymentAndTheCardRestIsConfirmedThroughChangeSum()
        {
            Answers("discount:3135");
            // Before the split the terminal is asked for the whole 974.00 of four Морс and one
            // Борщ, sent as 97400 in hundredths.
            Assert.Contains("[терминал] операция 1/0, сумма 97400,", Run("order 1", "add 1 4 Морс", "add 1 1 Борщ", "payment 1 rest Карта"));
            Assert.Equal("Скидка терминала 94.00 94..94; Карта 880.40 0..974", Payments(1));

            var paid = Run("pay 1");
            // Pay makes exactly one terminal operation: the card rest of 880.40 goes as 88040, and
            // both entries end confirmed.
            Assert.Single(paid.Split('\n'), l => l.StartsWith("[терминал]"));
            Assert.Contains("[терминал] операция 63/27, сумма 88040,", paid);
            Assert.All(Order(1).Payments, p => Assert.Equal(PaymentStatus.Confirmed, p.Status));
        }

        [Fact]
        public void TheSplitDecodesTheCodeTakesThePercentFromTheTypeNameRoundsAndKeepsTheOrderTotal()
        {
            Answers("discount:2934");
            Run("order 1", "add 1 1 Морс", "add 1 1 Борщ", "payment 1 rest Карта");
            Assert.Equal("Скидка терминала 16.00 16..16; Карта 490.40 0..506", Payments(1));

            Answers("discount:3135");
            Run("order 2", "add 2 1 Морс", "add 2 1 Борщ", "payment 2 rest Карта");
            Assert.Equal("Скидка терминала 23.00 23..23; Карта 483.00 0..506", Payments(2));

            Answers("discount:3135");
            Run("order 3", "add 3 4 Морс", "add 3 1 Борщ", "payment 3 100 Наличные", "payment 3 rest Карта");
            // With 100 paid in cash first, the discount drops from 94 to 84 and the card rest is
            // 790.01.
            Assert.Equal("Наличные 100.00 0..100; Скидка терминала 84.00 84..84; Карта 790.01 0..974", Payments(3));

            host.Stop();
            // RoundSum drops the card rest's fraction: the same order that gave 880.40 above now
            // gives 880.00, with the discount unchanged.
            Start(Config(Setting("UseDiscount", "True"), Setting("RoundSum", "True")));
            Answers("discount:3135");
            Run("order 1", "add 1 4 Морс", "add 1 1 Борщ", "payment 1 rest Карта");
            Assert.Equal("Скидка терминала 94.00 94..94; Карта 880.00 0..974", Payments(1));
        }

        [Fact]
        public void WithoutASplitAnswerTheCardItemIsRemovedOrKept()
        {
            // The answers are used in order over three attempts: the first cancels with a warning
            // and the second fails with an error, both leaving no payment, and the third keeps one
            // card item for the full 350.
            Answers("approve,discount:XYZW,discount:3030,approve");
            Assert.Contains("[предупреждение] Dual connector: Операция отменена", Run("order 1", "add 1 1 Борщ", "payment 1 rest Карта"));
            Assert.Empty(Order(1).Payments);
            Assert.Contains("[ошибка] Dual connector:", Run("payment 1 rest Карта"));
            Assert.Empty(Order(1).Payments);
            Run("payment 1 rest Карта");
            Assert.Equal("Карта 350.00 0..350", Payments(1));

            // With the discount from the command on the order, the split refuses before the
            // terminal is reached and adds no payment.
            var visa = Run("order 2", "add 2 1 Стейк", "discount 2 Visa Gold", "payment 2 rest Карта");
            Assert.Contains("Пожалуйста, удалите все скидки Visa перед началом оплаты", visa);
            Assert.DoesNotContain("[терминал]", visa);
            Assert.Empty(Order(2).Payments);
        }

        [Fact]
        public void ASplitOrderRefusesAThirdPaymentTypeAndAPayAfterTheTimeoutAbortsTheOperation()
        {
            Answers("discount:3135");
            // A cash item added after the split makes pay fail with the discount message, and the
            // card's pay operation never runs.
            var mixed = Run("order 1", "add 1 4 Морс", "add 1 1 Борщ", "payment 1 rest Карта", "payment 1 10 Наличные", "pay 1");
            Assert.Contains("оплата Карта 880.40 не проведена: Нельзя применять скидку Visa совместно с другими скидками", mixed);
            Assert.DoesNotContain("операция 63/", mixed);

            host.Stop();
            // A zero PaymentTimeout makes any pay late: the terminal still gets the whole-sum
            // operation, then the payment fails on the timeout.
            Start(Config(Setting("UseDiscount", "True"), Setting("PaymentTimeout", "00:00:00")));
            Answers("discount:3135");
            var late = Run("order 1", "add 1 4 Морс", "add 1 1 Борщ", "payment 1 rest Карта", "pay 1");
            Assert.Contains("[терминал] операция 53/0, сумма 97400,", late);
            Assert.Contains("не проведена: Превышен таймаут ожидания оплаты. Пожалуйста, повторите оплату заново", late);
        }

        [Fact]
        public void SbpPaymentPollsTheStatusUntilApprovedOrCancelledAndIsRefundedWithThePasswordBlock()
        {
            Run("order 1", "add 1 1 Борщ", "payment 1 rest СБП");
            Assert.Contains("[терминал] операция 1/0, сумма 35000, признак 1,", Run("pay 1"));
            Assert.Matches("^[0-9a-f]{32}$", Order(1).Payments[0].GetRollbackData<DualConnectorContextData>().ReferenceNumber);
            Assert.Contains("[терминал] операция 29/0, сумма 35000, признак 3, данные F608D206303030303030,", Run("return 1"));

            // Two unpaid status answers, each followed by the cashier's console answer 0, give two
            // status polls before the approval confirms the payment.
            Answers("unpaid,unpaid,approve");
            Console.SetIn(new StringReader("0\n0\n"));
            var polled = Run("order 2", "add 2 1 Борщ", "payment 2 rest СБП", "pay 2");
            Assert.Equal(2, polled.Split('\n').Count(l => l.Contains("признак 2,")));
            Assert.Equal(PaymentStatus.Confirmed, Order(2).Payments[0].Status);
            Assert.Matches("^[0-9a-f-]{36}$", Order(2).Payments[0].GetRollbackData<DualConnectorContextData>().ReferenceNumber);

            Answers("unpaid");
            // A console answer 1 after an unpaid status ends the polling, and the payment fails.
            Console.SetIn(new StringReader("1\n"));
            Assert.Contains("не проведена: Операция не выполнена. Статус: Undefined", Run("order 3", "add 3 1 Борщ", "payment 3 rest СБП", "pay 3"));
        }
    }
}
