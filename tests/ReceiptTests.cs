/*
 * Checks two receipt helpers on fixed input: Parse reading tagged fields from a terminal answer,
 * and DualConnectorCheque building printer markup that puts the cashier's name where the signature
 * line was.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.PaymentSystem.DualConnector;
using Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas;
using Xunit;

namespace FrontPluginTests
{
    public class ReceiptTests
    {
        class Cashier : IUser
        {
            public string Name => "Петрова";
        }

        [Fact]
        public void ParseTakesTaggedFieldsAndIgnoresUntaggedOnes()
        {
            // Fields are split at "~"; the field without a hex tag is skipped, and the repeated
            // card type ends as its later value.
            var data = InpasOperationData.Parse("^Skip^x~0xDE^CardType^VISA~0xDD^Holder^IVANOV~0xDF^R1^line1\r\nline2~0xDA^R2^copy~0xDE^CardType^MIR~");

            Assert.Equal("MIR", data.CardType);
            Assert.Equal("IVANOV", data.CardHolder);
            Assert.Equal("line1\r\nline2", data.Receipt1);
            Assert.Equal("copy", data.Receipt2);
            Assert.Null(InpasOperationData.Parse(null).Receipt1);
        }

        [Fact]
        public void MarkupPutsCashierNameInPlaceOfTheSignatureLineAndCutsBetweenSlips()
        {
            var doc = new DualConnectorCheque("ОПЛАТА\r\n       (ПОДПИСЬ КАССИРА)", "КОПИЯ").GetMarkup(new Cashier());

            Assert.Equal(new[] { "np", "np", "pagecut", "np" }, doc.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("ОПЛАТАКассир: ПетроваКОПИЯ", doc.Value);
            // Without a first slip there is no markup at all.
            Assert.Null(new DualConnectorCheque(null, "КОПИЯ").GetMarkup());
        }
    }
}
