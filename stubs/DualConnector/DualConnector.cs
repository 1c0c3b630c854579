// Stand-in for the card terminal's DualConnector library: a simulated terminal, not the real one.
// Each answer is computed from its request. What the card holder does comes from the environment
// variable DUALCONNECTOR_ANSWERS, a comma-separated list taken one word per exchange (approve when
// it is empty): approve, refuse, noconnection, interrupt, error (no exchange with the terminal),
// unpaid (a QR payment not paid yet), discount:NNNN (a card that carries a discount: operation 63,
// CommandMode2 27 and NNNN at the end of AdditionalData).
using System;
using System.Text;

namespace DualConnector
{
    public interface ISAPacket
    {
        int OperationCode { get; set; }
        string Amount { get; set; }
        string CurrencyCode { get; set; }
        int CardEntryMode { get; set; }
        string TerminalID { get; set; }
        int TerminalTrxID { get; set; }
        string TerminalDateTime { get; set; }
        string ReferenceNumber { get; set; }
        string AuthorizationCode { get; set; }
        int ProcessingFlag { get; set; }
        int OrigOperation { get; set; }
        int CommandMode2 { get; set; }
        int CommandResult { get; set; }
        string AdditionalData { get; set; }
        int Status { get; set; }
        string TextResponse { get; set; }
        string ReceiptData { get; set; }
        string PAN { get; set; }
        string DateTimeHost { get; set; }
        string ResponseCodeHost { get; set; }
        int HostTrxID { get; set; }
        int TrxID { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public int OperationCode { get; set; }
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public int CardEntryMode { get; set; }
        public string TerminalID { get; set; }
        public int TerminalTrxID { get; set; }
        public string TerminalDateTime { get; set; }
        public string ReferenceNumber { get; set; }
        public string AuthorizationCode { get; set; }
        public int ProcessingFlag { get; set; }
        public int OrigOperation { get; set; }
        public int CommandMode2 { get; set; }
        public int CommandResult { get; set; }
        public string AdditionalData { get; set; }
        public int Status { get; set; }
        public string TextResponse { get; set; }
        public string ReceiptData { get; set; }
        public string PAN { get; set; }
        public string DateTimeHost { get; set; }
        public string ResponseCodeHost { get; set; }
        public int HostTrxID { get; set; }
        public int TrxID { get; set; }
    }

    public delegate void ExchangeEventHandler(int result);

    public class DCLink : IDisposable
    {
        public const string AnswersVariable = "DUALCONNECTOR_ANSWERS";
        const string CardNumber = "4276380012345678";
        static int hostTransactionId;

        public event ExchangeEventHandler OnExchange;

        public int ErrorCode { get; private set; }

        public string ErrorDescription { get; private set; }

        public int InitResources() => 0;

        public int Exchange(ref ISAPacket request, ref ISAPacket response, int timeout)
        {
            var answer = NextAnswer();
            Console.WriteLine($"[терминал] операция {request.OperationCode}/{request.CommandMode2}, сумма {request.Amount}, признак {request.ProcessingFlag}, данные {request.AdditionalData}, ответ клиента: {answer}");
            ErrorCode = 0;
            ErrorDescription = "";
            if (answer == "error")
            {
                ErrorCode = 4;
                ErrorDescription = "Нет связи с терминалом";
                OnExchange?.Invoke(ErrorCode);
                return ErrorCode;
            }

            var status = answer == "refuse" ? 16 : answer == "noconnection" ? 34 : answer == "interrupt" ? 53 : answer == "unpaid" ? 0 : 1;
            var trx = ++hostTransactionId;
            response.OperationCode = request.OperationCode;
            response.CommandMode2 = request.CommandMode2;
            response.Amount = request.Amount;
            response.CurrencyCode = request.CurrencyCode;
            response.TerminalID = request.TerminalID;
            response.TerminalTrxID = request.TerminalTrxID;
            response.OrigOperation = request.OrigOperation != 0 ? request.OrigOperation : request.OperationCode;
            response.Status = status;
            response.TextResponse = status == 1 ? "ОДОБРЕНО" : status == 0 ? "ОЖИДАНИЕ ОПЛАТЫ" : "ОТКАЗ";
            response.PAN = CardNumber;
            response.HostTrxID = trx;
            response.TrxID = trx;
            response.DateTimeHost = DateTime.Now.ToString("yyyyMMddHHmmss");
            response.ResponseCodeHost = status == 1 ? "00" : "05";
            response.AuthorizationCode = status == 1 ? (100000 + trx * 7919 % 900000).ToString() : "";
            response.ReferenceNumber = string.IsNullOrEmpty(request.ReferenceNumber) ? trx.ToString("D12") : request.ReferenceNumber;
            if (answer.StartsWith("discount:"))
            {
                response.OperationCode = 63;
                response.CommandMode2 = 27;
                response.AdditionalData = "DISC" + answer.Substring("discount:".Length);
            }
            response.ReceiptData = "0xDE^CardType^VISA~0xDD^CardHolder^IVANOV IVAN~"
                + "0xDF^Receipt1^" + Slip(request, response, true) + "~"
                + "0xDA^Receipt2^" + Slip(request, response, false) + "~";
            OnExchange?.Invoke(0);
            return 0;
        }

        static string NextAnswer()
        {
            var answers = Environment.GetEnvironmentVariable(AnswersVariable) ?? "";
            var comma = answers.IndexOf(',');
            Environment.SetEnvironmentVariable(AnswersVariable, comma < 0 ? null : answers.Substring(comma + 1));
            var answer = (comma < 0 ? answers : answers.Substring(0, comma)).Trim();
            return answer.Length == 0 ? "approve" : answer;
        }

        static string Slip(ISAPacket request, ISAPacket response, bool merchantCopy)
        {
            var text = new StringBuilder();
            text.Append("ТЕРМИНАЛ ").Append(request.TerminalID).Append("\r\n");
            text.Append(OperationName(request.OperationCode)).Append("\r\n");
            if (!string.IsNullOrEmpty(request.Amount))
                text.Append("СУММА: ").Append(decimal.Parse(request.Amount) / 100).Append(" RUB\r\n");
            text.Append("КАРТА: ************").Append(CardNumber.Substring(12)).Append("\r\n");
            text.Append("КОД АВТ.: ").Append(response.AuthorizationCode).Append(" ССЫЛКА: ").Append(response.ReferenceNumber).Append("\r\n");
            text.Append(response.TextResponse);
            if (merchantCopy)
                text.Append("\r\n\r\n       (ПОДПИСЬ КАССИРА)");
            return text.ToString();
        }

        static string OperationName(int code)
        {
            switch (code)
            {
                case 1: return "ОПЛАТА";
                case 4: return "ОТМЕНА";
                case 26: return "ПРОВЕРКА СВЯЗИ";
                case 29: return "ВОЗВРАТ";
                case 53: return "АВАРИЙНАЯ ОТМЕНА";
                case 59: return "СВЕРКА ИТОГОВ";
                default: return "СЕРВИСНАЯ ОПЕРАЦИЯ";
            }
        }

        public void Dispose()
        {
        }
    }
}
