// Stand-in for the payment terminal (a device) behind the terminal library: one simulated terminal that computes
// every result from what it is asked, the card it was last given and the transactions it has done.
// Results come back on a thread of the terminal's own, never inside the call that asked for them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Common.Receipt;
using Verifone.Vim.Api.DeviceRequests.Display;
using Verifone.Vim.Api.DeviceRequests.Input;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Parameters;
using Verifone.Vim.Api.Results;
using Verifone.Vim.Api.TerminalInformation;

namespace Verifone.Vim.Api
{
    public class SimulatedTerminal : IVimApi
    {
        public static SimulatedTerminal Device { get; } = new SimulatedTerminal();

        const string MerchantPassword = "1234";
        const string TerminalId = "SIM00001";

        public TerminalDetails Information { get; } = new TerminalDetails { Model = "Simulated terminal", SerialNumber = "SIM-0001", SoftwareVersion = "1.0" };

        readonly object gate = new object();
        readonly List<TransactionStatusResult> journal = new List<TransactionStatusResult>();
        readonly Dictionary<string, CurrencyType> currencies = new Dictionary<string, CurrencyType>();
        int lastNumber;
        string loggedInEcrId;
        PaymentInstrumentData card;
        AuthenticationMethod cardMethod;
        Thread transaction;
        InputReceiver pendingInput;
        IInputRequestListener pendingListener;

        SimulatedTerminal() => PresentCard("VISA", "4761739001010010", AuthenticationMethod.OnlinePin);

        /// <summary>The card that the next purchase or refund reads.</summary>
        public void PresentCard(string brand, string cardNumber, AuthenticationMethod verification)
        {
            lock (gate)
            {
                card = new PaymentInstrumentData { CardData = new CardData { PaymentBrand = brand, MaskedPan = new string('*', cardNumber.Length - 4) + cardNumber.Substring(cardNumber.Length - 4) } };
                cardMethod = verification;
            }
        }

        public void Login(LoginParameters parameters, ILoginResultListener listener) => OnOwnThread(() =>
        {
            if (string.IsNullOrEmpty(parameters.EcrId))
            {
                listener.OnFailure(new LoginFailureResult { Error = FailureErrorType.InvalidRequest, AdditionalReason = "An ECR id is needed to log in" });
                return;
            }
            lock (gate) loggedInEcrId = parameters.EcrId;
            listener.OnSuccess(new LoginResult { TerminalGlobalStatus = TerminalGlobalStatus.Ok });
        });

        public void Logout(LogoutParameters parameters, ILogoutResultListener listener) => OnOwnThread(() =>
        {
            lock (gate) loggedInEcrId = null;
            listener.OnSuccess(new LogoutResult());
        });

        public void StartTransaction(TransactionParameters parameters, ITransactionResultListener listener)
        {
            lock (gate) transaction = OnOwnThread(() => Transact(parameters, listener));
        }

        public void TransactionStatus(TransactionStatusParameters parameters, ITransactionStatusResultListener listener) => OnOwnThread(() =>
        {
            TransactionStatusResult status;
            lock (gate)
                status = journal.LastOrDefault(s => string.IsNullOrEmpty(parameters.ReferenceServiceId) || ServiceIdOf(s) == parameters.ReferenceServiceId);
            if (status == null)
                listener.OnFailure(new TransactionStatusFailureResult { Error = FailureErrorType.InvalidRequest, AdditionalReason = "No such transaction" });
            else
                listener.OnSuccess(status);
        });

        public void StartAdmin(AdminParameters parameters, IAdminResultListener listener) => OnOwnThread(() =>
        {
            if (!LoggedIn(parameters.EcrId))
                listener.OnFailure(new AdminFailureResult { Error = FailureErrorType.InvalidRequest, AdditionalReason = "Not logged in" });
            else if (Ask(listener, InputType.Password, "Merchant password").Text != MerchantPassword)
                listener.OnFailure(new AdminFailureResult { Error = FailureErrorType.Failed, AdditionalReason = "Wrong merchant password" });
            else
                listener.OnSuccess(new AdminResult { ServiceIdentification = parameters.ServiceIdentification });
        });

        /// <summary>Ends a transaction that waits for an input answer, and returns once it has ended.</summary>
        public void Abort(AbortParameters parameters)
        {
            Thread running;
            InputReceiver input;
            IInputRequestListener listener;
            lock (gate)
            {
                running = transaction;
                input = pendingInput;
                listener = pendingListener;
            }
            if (input == null)
                return;
            listener.OnInputRequestAborted(new InputRequestAbortedData());
            input.Abort();
            running?.Join();
        }

        void Transact(TransactionParameters parameters, ITransactionResultListener listener)
        {
            TransactionResult original = null;
            if (parameters.Type == TransactionType.Reversal)
                lock (gate)
                    original = journal.Where(s => s.IsTransactionSuccess).Select(s => s.TransactionResult)
                        .LastOrDefault(t => t.TerminalId == parameters.TerminalId && t.TerminalTransactionId == parameters.TerminalTransactionId);
            CurrencyType currency;
            lock (gate) currency = original == null ? parameters.Currency : currencies[original.ServiceId];
            Show(listener, $"{parameters.Type} {currency} {Money(parameters.Amount)}");

            PaymentInstrumentData instrument = null;
            AuthenticationMethod method;
            lock (gate) method = cardMethod;
            FailureErrorType? error = null;
            string reason = null;
            InputReceiver answer;

            if (!LoggedIn(parameters.EcrId))
                (error, reason) = (FailureErrorType.InvalidRequest, "Not logged in");
            else if (parameters.Type != TransactionType.Reversal && parameters.Amount <= 0)
                (error, reason) = (FailureErrorType.InvalidRequest, "The amount must be more than zero");
            else if (parameters.Type == TransactionType.Reversal && original == null)
                (error, reason) = (FailureErrorType.InvalidRequest, "No such transaction to reverse");
            else if (parameters.Type == TransactionType.Reversal && original.AuthorizedAmount != parameters.Amount)
                (error, reason) = (FailureErrorType.ConflictingAmounts, $"The original amount is {Money(original.AuthorizedAmount)}");
            else
            {
                if (original != null)
                    (instrument, method) = (original.PaymentInstrumentData, original.AuthenticationMethod.Value);
                else
                    lock (gate) instrument = card;

                if (parameters.Type != TransactionType.Purchase && (answer = Ask(listener, InputType.Password, "Merchant password")).Text != MerchantPassword)
                    (error, reason) = answer.Aborted ? (FailureErrorType.Aborted, "Aborted by the ECR") : (FailureErrorType.Failed, "Wrong merchant password");
                else if (parameters.Type != TransactionType.Reversal && SignedFor(method) && (answer = Ask(listener, InputType.Confirmation, "Check the signature")).Confirmed != true)
                    (error, reason) = answer.Aborted ? (FailureErrorType.Aborted, "Aborted by the ECR") : (FailureErrorType.TransactionCancelled, "The signature was refused");
            }

            var amount = original?.AuthorizedAmount ?? parameters.Amount;
            var cashback = original?.CashbackAmount ?? parameters.CashbackAmount;
            string serviceId;
            int terminalTransactionNumber;
            lock (gate)
            {
                serviceId = (++lastNumber).ToString("D8");
                terminalTransactionNumber = lastNumber;
            }
            var receipts = instrument == null ? new List<Receipt>()
                : Receipts(parameters.Type, currency, amount, cashback, instrument, method, error == null ? "APPROVED" : error.ToString());

            if (error == null)
            {
                var result = new TransactionResult
                {
                    TransactionType = parameters.Type,
                    EcrId = parameters.EcrId,
                    ServiceId = serviceId,
                    TerminalId = TerminalId,
                    TerminalTransactionId = terminalTransactionNumber.ToString(),
                    AuthorizedAmount = amount,
                    CashbackAmount = cashback,
                    AuthenticationMethod = method,
                    PaymentInstrumentData = instrument,
                    Receipts = receipts
                };
                lock (gate)
                {
                    journal.Add(new TransactionStatusResult { IsTransactionSuccess = true, TransactionResult = result });
                    currencies[serviceId] = currency;
                }
                listener.OnSuccess(result);
            }
            else
            {
                var failure = new TransactionFailureResult
                {
                    Error = error.Value,
                    AdditionalReason = reason,
                    TransactionType = parameters.Type,
                    EcrId = parameters.EcrId,
                    ServiceId = serviceId,
                    PaymentInstrumentData = instrument,
                    Receipts = receipts
                };
                lock (gate) journal.Add(new TransactionStatusResult { TransactionFailureResult = failure });
                listener.OnFailure(failure);
            }
        }

        /// <summary>Asks the ECR for an input and waits for the answer, or for Abort.</summary>
        InputReceiver Ask(object listener, InputType type, string prompt)
        {
            var receiver = new InputReceiver();
            var inputListener = (IInputRequestListener)listener;
            lock (gate) (pendingInput, pendingListener) = (receiver, inputListener);
            inputListener.OnInputRequest(new InputRequestData
            {
                InputType = type,
                DisplayOutput = Output(prompt)
            }, receiver);
            receiver.Answered.Wait();
            lock (gate) (pendingInput, pendingListener) = (null, null);
            return receiver;
        }

        static void Show(ITransactionResultListener listener, string text) =>
            (listener as IDisplayRequestListener)?.OnDisplayRequest(new DisplayRequestData { DisplayOutput = new List<DisplayOutput> { Output(text) } });

        static DisplayOutput Output(string text) => new DisplayOutput
        {
            Content = new DisplayContent { Format = DisplayFormatType.PlainText, Text = new TextContent { PlainText = text } }
        };

        static List<Receipt> Receipts(TransactionType type, CurrencyType currency, decimal amount, decimal cashback,
            PaymentInstrumentData instrument, AuthenticationMethod method, string outcome)
        {
            Receipt Copy(DocumentType documentType) => new Receipt
            {
                DocumentType = documentType,
                SignatureRequired = documentType == DocumentType.Merchant && SignedFor(method),
                Content = new ReceiptContent
                {
                    Format = ReceiptFormatType.Text,
                    Text = new TextContent
                    {
                        PlainText = string.Join("\n",
                            $"TERMINAL {TerminalId}",
                            type.ToString().ToUpperInvariant(),
                            $"{instrument.CardData.PaymentBrand} {instrument.CardData.MaskedPan}",
                            $"TOTALT {currency} {Money(amount)}",
                            $"CASHBACK {currency} {Money(cashback)}",
                            $"VERIFIED BY {method}",
                            outcome,
                            documentType == DocumentType.Merchant ? "MERCHANT COPY" : "CUSTOMER COPY")
                    }
                }
            };
            return new List<Receipt> { Copy(DocumentType.Merchant), Copy(DocumentType.Customer) };
        }

        static bool SignedFor(AuthenticationMethod method) =>
            method == AuthenticationMethod.SignatureCapture || method == AuthenticationMethod.PIN_OFFLINE_AND_SIGNATURE || method == AuthenticationMethod.PIN_ONLINE_AND_SIGNATURE;

        static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        static string ServiceIdOf(TransactionStatusResult status) =>
            status.IsTransactionSuccess ? status.TransactionResult.ServiceId : status.TransactionFailureResult.ServiceId;

        bool LoggedIn(string ecrId)
        {
            lock (gate) return loggedInEcrId != null && loggedInEcrId == ecrId;
        }

        static Thread OnOwnThread(Action work)
        {
            var thread = new Thread(() => work()) { IsBackground = true, Name = "Simulated terminal" };
            thread.Start();
            return thread;
        }

        class InputReceiver : IInputReceiver
        {
            public readonly ManualResetEventSlim Answered = new ManualResetEventSlim();
            public string Text;
            public bool? Confirmed;
            public bool Aborted;

            public void InputText(string text) { Text = text; Answered.Set(); }
            public void InputConfirmation(bool confirmed) { Confirmed = confirmed; Answered.Set(); }
            public void Abort() { Aborted = true; Answered.Set(); }
        }
    }
}
