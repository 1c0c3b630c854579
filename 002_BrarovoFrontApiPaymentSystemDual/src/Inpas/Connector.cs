/*
 * Wraps one request/response round trip through the DualConnector link and describes the fields of
 * a card operation result. InpasExchangeOperation creates a DCLink, initialises its resources,
 * makes empty request and response packets and subscribes to the link's exchange callback. Callers
 * fill Request, call Exchange, then read Response and the link's error state. Both packets are
 * written to the plugin log as XML before and after each exchange. OperationData is a separate
 * serializable holder of plain get/set properties for amount, card, host and terminal details.
 */
using System;
using System.Text;
using DualConnector;
using System.Xml.Serialization;
using System.IO;
using Brarovo.Front.Api.PaymentSystem.DualConnector.Resources;

namespace Brarovo.Front.Api.PaymentSystem.DualConnector.Inpas
{
    public class InpasExchangeOperation : IDisposable
    {
        /// <summary>
        /// These are fields rather than readonly because Exchange passes them by ref, so the link
        /// may put other packet objects in them.
        /// </summary>
        ISAPacket request;
        ISAPacket response;

        /// <summary>
        /// True only when the link's last error code is zero; it reads the link's live state, so
        /// the value means something once Exchange has run.
        /// </summary>
        public bool IsSuccess => link.ErrorCode == 0;

        readonly DCLink link;

        /// <summary>
        /// Returns the current field, so fill the packet obtained here just before Exchange and
        /// read Response again afterwards instead of keeping an earlier reference.
        /// </summary>
        public ISAPacket Request => request;

        public ISAPacket Response => response;

        public int ErrorCode => link.ErrorCode;

        public string ErrorDescription => link.ErrorDescription;

        public InpasExchangeOperation()
        {

            link = new DCLink();

            // Resources are initialised before the packets are created and the callback attached,
            // so the link is ready before any Exchange call.
            link.InitResources();

            request = new SAPacket();
            response = new SAPacket();

            // Attached once per instance; the handler only writes log entries and does not change
            // the packets or the error state.
            link.OnExchange += Link_OnExchange;

        }

        /// <summary>
        /// Logs the result code the link reports and, when it is zero, the operation code, mode and
        /// additional data of the response. Any exception raised while logging is caught and
        /// logged, so it does not propagate back into the link.
        /// </summary>
        void Link_OnExchange(int result)
        {
            try
            {
                PluginContext.Log.Info("Link_OnExchange " + result);
                PluginContext.Log.Info(response.Status + " " + response.TextResponse);
                if (response != null && result == 0)
                {
                    PluginContext.Log.InfoFormat("{0} {1} {2}",
                        response.OperationCode,
                        response.CommandMode2,
                        response.AdditionalData
                        );
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Only the link is disposed; the packets are not disposed here.
        /// </summary>
        public void Dispose()
        {
            link.Dispose();
        }

        /// <summary>
        /// Logs and dumps the request, hands both packets to the link with the given timeout, then
        /// dumps the response. This method returns nothing, so success is read afterwards from
        /// IsSuccess or ErrorCode.
        /// </summary>
        public void Exchange(int timeout)
        {
            PluginContext.Log.InfoFormat("Exchange started {0}", request?.OperationCode);
            PrintObject(request);
            link.Exchange(ref request, ref response, timeout);
            PrintObject(response);
            PluginContext.Log.InfoFormat("Exchange finished {0}", response?.Status);
        }

        /// <summary>
        /// Serializes the packet's runtime type to XML for the log. XmlSerializer throws
        /// InvalidOperationException when a type cannot be serialized, and a null packet fails at
        /// GetType. Both are caught and logged as warnings, so diagnostics never interrupt an
        /// exchange.
        /// </summary>
        private void PrintObject(ISAPacket data)
        {
            try{
            XmlSerializer xsSubmit = new XmlSerializer(data.GetType());
            StringBuilder sb = new StringBuilder();

            xsSubmit.Serialize(new StringWriter(sb), data);
            PluginContext.Log.Info(sb.ToString());
            }
            catch(InvalidOperationException ex){
                PluginContext.Log.Warn(ex.Message);
            }
            catch(Exception ex){
                PluginContext.Log.Warn(ex.Message);
            }
        }
    }

    /// <summary>
    /// Plain container with no validation: every property is a simple get/set, amounts and dates
    /// are held as strings, and numeric ids stay zero until set.
    /// </summary>
    [Serializable]
    public sealed class OperationData
    {
        string sum;

        public string Sum
        {
            get { return this.sum; }
            set { this.sum = value; }
        }

        string currencyCode;

        public string CurrencyCode
        {
            get { return this.currencyCode; }
            set { this.currencyCode = value; }
        }

        string cardNumber;

        public string CardNumber
        {
            get { return this.cardNumber; }
            set { this.cardNumber = value; }
        }

        string authorizationCode;

        public string AuthorizationCode
        {
            get { return this.authorizationCode; }
            set { this.authorizationCode = value; }
        }

        string hostDateTime;

        public string HostDateTime
        {
            get { return this.hostDateTime; }
            set { this.hostDateTime = value; }
        }

        string hostResponseCode;

        public string HostResponseCode
        {
            get { return this.hostResponseCode; }
            set { this.hostResponseCode = value; }
        }
        int hostTransactionId;

        public int HostTransactionId
        {
            get { return this.hostTransactionId; }
            set { this.hostTransactionId = value; }
        }

        string referenceNumber;

        public string ReferenceNumber
        {
            get { return this.referenceNumber; }
            set { this.referenceNumber = value; }
        }

        string terminalDateTime;

        public string TerminalDateTime
        {
            get { return this.terminalDateTime; }
            set { this.terminalDateTime = value; }
        }

        string terminalId;

        public string TerminalId
        {
            get { return this.terminalId; }
            set { this.terminalId = value; }
        }

        int terminalTransactionId;

        public int TerminalTransactionId
        {
            get { return this.terminalTransactionId; }
            set { this.terminalTransactionId = value; }
        }

        int transactionId;

        public int TransactionId
        {
            get { return this.transactionId; }
            set { this.transactionId = value; }
        }

        int operationCode;

        public int OperationCode
        {
            get { return this.operationCode; }
            set { this.operationCode = value; }
        }

        public int CommandMode2 { get; set; }

        public int ResponseOperationCode { get; set; }

        public string AdditionalData { get; set; }

        int originalOperationCode;

        public int OriginalOperationCode
        {
            get { return this.originalOperationCode; }
            set { this.originalOperationCode = value; }
        }

        InpasTransactionStatus status;

        public InpasTransactionStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        string textResponse;

        public string TextResponse
        {
            get { return this.textResponse; }
            set { this.textResponse = value; }
        }

        string cardHolder;

        public string CardHolder
        {
            get { return this.cardHolder; }
            set { this.cardHolder = value; }
        }

        string cardType;

        public string CardType
        {
            get { return this.cardType; }
            set { this.cardType = value; }
        }
    }
}
