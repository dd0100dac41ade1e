// Stand-in for the terminal library Verifone.Vim.Api, which is not to be had here: the types and members that the
// plug-in calls, in the namespaces it imports. The terminal behind them is SimulatedTerminal.cs.
using System.Collections.Generic;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Common.Receipt;
using Verifone.Vim.Api.Common.Token;
using Verifone.Vim.Api.Configuration;
using Verifone.Vim.Api.DeviceRequests.Display;
using Verifone.Vim.Api.DeviceRequests.Input;
using Verifone.Vim.Api.DeviceRequests.Print;
using Verifone.Vim.Api.Events;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Parameters;
using Verifone.Vim.Api.Results;
using Verifone.Vim.Api.TerminalInformation;

namespace Verifone.Vim.Api
{
    public interface IVim
    {
        void SetTerminalConnectListener(ITerminalConnectListener listener);
        void AddVimListener(IVimListener listener);
        void Initialise();
        void UnInitialise();
    }

    public interface IVimApi
    {
        void Login(LoginParameters parameters, ILoginResultListener listener);
        void Logout(LogoutParameters parameters, ILogoutResultListener listener);
        void StartTransaction(TransactionParameters parameters, ITransactionResultListener listener);
        void TransactionStatus(TransactionStatusParameters parameters, ITransactionStatusResultListener listener);
        void StartAdmin(AdminParameters parameters, IAdminResultListener listener);
        void Abort(AbortParameters parameters);
    }

    public static class VimFactory
    {
        public static IVim CreateVim(VimConfig config) => new Vim();
    }

    /// <summary>The library's connection to the one simulated terminal.</summary>
    class Vim : IVim
    {
        ITerminalConnectListener terminalConnectListener;
        readonly List<IVimListener> vimListeners = new List<IVimListener>();

        public void SetTerminalConnectListener(ITerminalConnectListener listener) => terminalConnectListener = listener;

        public void AddVimListener(IVimListener listener) => vimListeners.Add(listener);

        public void Initialise()
        {
            var connectEvent = new TerminalConnectEvent(SimulatedTerminal.Device.Information);
            terminalConnectListener.OnTerminalConnect(connectEvent);
            if (!connectEvent.Accepted)
                return;
            foreach (var listener in vimListeners)
                listener.OnTerminalReady(SimulatedTerminal.Device);
        }

        public void UnInitialise()
        {
            foreach (var listener in vimListeners)
                listener.OnTerminalDisconnected();
        }
    }
}

namespace Verifone.Vim.Api.Configuration
{
    public enum VimLogLevel { DEBUG }

    public class VimConfig
    {
        public string LogLocation { get; private set; }
        public VimLogLevel LogLevel { get; private set; }

        public class Builder
        {
            readonly VimConfig built = new VimConfig();
            public Builder LogLocation(string location) { built.LogLocation = location; return this; }
            public Builder LogLevel(VimLogLevel level) { built.LogLevel = level; return this; }
            public VimConfig Build() => built;
        }
    }
}

namespace Verifone.Vim.Api.Common
{
    public enum EcrCapabilitiesType { DISPLAY, INPUT, PRINT, TOKENIZE, DO_CREDIT, DO_DEBIT }

    /// <summary>Capabilities that stand for several at once.</summary>
    public static class CapabilitiesMap
    {
        public static readonly EcrCapabilitiesType[] ALL_TRANSACTION = { EcrCapabilitiesType.DO_CREDIT, EcrCapabilitiesType.DO_DEBIT };
        public static readonly EcrCapabilitiesType[] RETAIL_CAPABILITIES = { EcrCapabilitiesType.DISPLAY, EcrCapabilitiesType.INPUT, EcrCapabilitiesType.PRINT };
    }

    public enum LanguageType { ENGLISH }
    public enum CurrencyType { SEK, EUR, USD, GBP, DKK, ISK, NOK, HKD }
    public enum TransactionType { Purchase, Refund, Reversal }
    public enum TransactionStatusType { LastResult }
    public enum ServiceIdentificationType { Reconcile }
    public enum DocumentType { Merchant, Customer }
    public enum AuthenticationMethod { SignatureCapture, OnlinePin, OfflinePin, PIN_OFFLINE_AND_SIGNATURE, PIN_ONLINE_AND_SIGNATURE, NO_CVM }
    public enum TimeoutReason { }

    public enum FailureErrorType
    {
        UnableToGoOnline, ReferralRequested,
        TransactionCancelled, CancellationRequestExpired, CancellationRequestWasRejected, ConflictingAmounts, Aborted,
        ConnectionError, CardProcessingFailure, AmountOverTheLimit, Complication, UnsupportedMethod, Failed, InvalidRequest, Other
    }

    /// <summary>The ECR's own id of a transaction.</summary>
    public class TransactionId
    {
        TransactionId(string id) { Id = id; }

        public string Id { get; }

        public static TransactionId CreateNext(string id) => new TransactionId(id);
    }

    public class TextContent
    {
        public string PlainText { get; set; }
    }
}

namespace Verifone.Vim.Api.Common.Token
{
    public enum TokenType { CardInformation }

    public class TokenRequest
    {
        public TokenType Type { get; private set; }

        public class Builder
        {
            readonly TokenRequest built = new TokenRequest();
            public Builder Type(TokenType type) { built.Type = type; return this; }
            public TokenRequest Build() => built;
        }
    }
}

namespace Verifone.Vim.Api.Common.Receipt
{
    public enum ReceiptFormatType { Text, Image }

    public class ReceiptContent
    {
        public ReceiptFormatType Format { get; set; }
        public TextContent Text { get; set; }
    }

    public class Receipt
    {
        public DocumentType DocumentType { get; set; }
        public bool SignatureRequired { get; set; }
        public ReceiptContent Content { get; set; }
    }
}

namespace Verifone.Vim.Api.TerminalInformation
{
    public enum TerminalGlobalStatus { Ok }

    public class TerminalDetails
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareVersion { get; set; }

        public override string ToString() => $"{Model}, serial number {SerialNumber}, software {SoftwareVersion}";
    }
}

namespace Verifone.Vim.Api.Events
{
    public class TerminalConnectEvent
    {
        public TerminalConnectEvent(TerminalDetails terminalInformation) { TerminalInformation = terminalInformation; }

        public TerminalDetails TerminalInformation { get; }
        public bool Accepted { get; private set; }

        public void AcceptTerminal() => Accepted = true;
    }
}

namespace Verifone.Vim.Api.Parameters
{
    public class LoginParameters
    {
        public string SoftwareVersion { get; private set; }
        public string SoftwareName { get; private set; }
        public string SoftwareManufacturer { get; private set; }
        public string EcrId { get; private set; }
        public string EcrSerial { get; private set; }
        public List<EcrCapabilitiesType> EcrCapabilities { get; } = new List<EcrCapabilitiesType>();
        public LanguageType EcrLanguage { get; private set; }

        public class Builder
        {
            readonly LoginParameters built = new LoginParameters();
            public Builder SoftwareVersion(string value) { built.SoftwareVersion = value; return this; }
            public Builder SoftwareName(string value) { built.SoftwareName = value; return this; }
            public Builder SoftwareManufacturer(string value) { built.SoftwareManufacturer = value; return this; }
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public Builder EcrSerial(string value) { built.EcrSerial = value; return this; }
            public Builder AddEcrCapability(params EcrCapabilitiesType[] capabilities) { built.EcrCapabilities.AddRange(capabilities); return this; }
            public Builder EcrLanguage(LanguageType language) { built.EcrLanguage = language; return this; }
            public LoginParameters Build() => built;
        }
    }

    public class LogoutParameters
    {
        public string EcrId { get; private set; }

        public class Builder
        {
            readonly LogoutParameters built = new LogoutParameters();
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public LogoutParameters Build() => built;
        }
    }

    public class TransactionParameters
    {
        public TransactionType Type { get; private set; }
        public string EcrId { get; private set; }
        public TransactionId EcrTransactionId { get; private set; }
        public decimal Amount { get; private set; }
        public decimal CashbackAmount { get; private set; }
        public CurrencyType Currency { get; private set; }
        public List<TokenRequest> TokenRequests { get; } = new List<TokenRequest>();
        public string TerminalId { get; private set; }
        public string TerminalTransactionId { get; private set; }

        public abstract class Builder
        {
            readonly TransactionParameters built = new TransactionParameters();
            protected Builder(TransactionType type) { built.Type = type; }
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public Builder EcrTransactionId(TransactionId value) { built.EcrTransactionId = value; return this; }
            public Builder Amount(decimal value) { built.Amount = value; return this; }
            public Builder CashbackAmount(decimal value) { built.CashbackAmount = value; return this; }
            public Builder Currency(CurrencyType value) { built.Currency = value; return this; }
            public Builder AddTokenRequest(TokenRequest value) { built.TokenRequests.Add(value); return this; }
            public Builder TerminalId(string value) { built.TerminalId = value; return this; }
            public Builder TerminalTransactionId(string value) { built.TerminalTransactionId = value; return this; }
            public TransactionParameters Build() => built;
        }

        public class PurchaseBuilder : Builder { public PurchaseBuilder() : base(TransactionType.Purchase) { } }
        public class RefundBuilder : Builder { public RefundBuilder() : base(TransactionType.Refund) { } }
        public class ReversalBuilder : Builder { public ReversalBuilder() : base(TransactionType.Reversal) { } }
    }

    public class TransactionStatusParameters
    {
        public string EcrId { get; private set; }
        public TransactionStatusType TransactionStatusType { get; private set; }
        public string ReferenceServiceId { get; private set; }

        public class Builder
        {
            readonly TransactionStatusParameters built = new TransactionStatusParameters();
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public Builder TransactionStatusType(TransactionStatusType value) { built.TransactionStatusType = value; return this; }
            public Builder ReferenceServiceId(string value) { built.ReferenceServiceId = value; return this; }
            public TransactionStatusParameters Build() => built;
        }
    }

    public class AdminParameters
    {
        public string EcrId { get; private set; }
        public ServiceIdentificationType ServiceIdentification { get; private set; }

        public class Builder
        {
            readonly AdminParameters built = new AdminParameters();
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public Builder ServiceIdentification(ServiceIdentificationType value) { built.ServiceIdentification = value; return this; }
            public AdminParameters Build() => built;
        }
    }

    public class AbortParameters
    {
        public string EcrId { get; private set; }

        public class Builder
        {
            readonly AbortParameters built = new AbortParameters();
            public Builder EcrId(string value) { built.EcrId = value; return this; }
            public AbortParameters Build() => built;
        }
    }
}

namespace Verifone.Vim.Api.Results
{
    public class LoginResult
    {
        public TerminalGlobalStatus TerminalGlobalStatus { get; set; }
    }

    public class LogoutResult { }
    public class LogoutFailureResult { }

    public class FailureResult
    {
        public FailureErrorType Error { get; set; }
        public string AdditionalReason { get; set; }
    }

    public class LoginFailureResult : FailureResult { }
    public class AdminFailureResult : FailureResult { }
    public class TransactionStatusFailureResult : FailureResult { }

    public class AdminResult
    {
        public ServiceIdentificationType ServiceIdentification { get; set; }
    }

    public class CardData
    {
        public string PaymentBrand { get; set; }
        public string MaskedPan { get; set; }
    }

    public class PaymentInstrumentData
    {
        public CardData CardData { get; set; }
    }

    public class TransactionResult
    {
        public TransactionType TransactionType { get; set; }
        public string EcrId { get; set; }
        public string ServiceId { get; set; }
        public string TerminalId { get; set; }
        public string TerminalTransactionId { get; set; }
        public decimal AuthorizedAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public AuthenticationMethod? AuthenticationMethod { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public List<Receipt> Receipts { get; set; } = new List<Receipt>();
    }

    public class TransactionFailureResult : FailureResult
    {
        public TransactionType TransactionType { get; set; }
        public string EcrId { get; set; }
        public string ServiceId { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public List<Receipt> Receipts { get; set; } = new List<Receipt>();
    }

    public class TransactionStatusResult
    {
        public bool IsTransactionSuccess { get; set; }
        public TransactionResult TransactionResult { get; set; }
        public TransactionFailureResult TransactionFailureResult { get; set; }
    }
}

namespace Verifone.Vim.Api.Listeners
{
    public interface ITerminalConnectListener { void OnTerminalConnect(TerminalConnectEvent connectEvent); }

    public interface IVimListener
    {
        void OnTerminalReady(IVimApi vimApi);
        void OnTerminalDisconnected();
    }

    public interface ITimeoutListener { void OnTimeout(TimeoutReason reason); }

    public interface ILoginResultListener
    {
        void OnSuccess(LoginResult result);
        void OnFailure(LoginFailureResult result);
    }

    public interface ILogoutResultListener
    {
        void OnSuccess(LogoutResult result);
        void OnFailure(LogoutFailureResult result);
    }

    public interface ITransactionResultListener
    {
        void OnSuccess(TransactionResult result);
        void OnFailure(TransactionFailureResult result);
    }

    public interface ITransactionStatusResultListener
    {
        void OnSuccess(TransactionStatusResult result);
        void OnFailure(TransactionStatusFailureResult result);
    }

    public interface IAdminResultListener
    {
        void OnSuccess(AdminResult result);
        void OnFailure(AdminFailureResult result);
    }
}

namespace Verifone.Vim.Api.DeviceRequests.Display
{
    public enum DisplayFormatType { PlainText }

    public class DisplayContent
    {
        public DisplayFormatType Format { get; set; }
        public TextContent Text { get; set; }
    }

    public class DisplayOutput
    {
        public DisplayContent Content { get; set; }
    }

    public class DisplayRequestData
    {
        public List<DisplayOutput> DisplayOutput { get; set; }
    }

    public interface IDisplayRequestListener { void OnDisplayRequest(DisplayRequestData requestData); }
}

namespace Verifone.Vim.Api.DeviceRequests.Input
{
    public enum InputType { Password, Confirmation }

    public class InputRequestData
    {
        public InputType InputType { get; set; }
        public DisplayOutput DisplayOutput { get; set; }
    }

    public class InputRequestAbortedData { }

    public interface IInputReceiver
    {
        void InputText(string text);
        void InputConfirmation(bool confirmed);
    }

    public interface IInputRequestListener
    {
        void OnInputRequest(InputRequestData requestData, IInputReceiver inputReceiver);
        void OnInputRequestAborted(InputRequestAbortedData data);
    }
}

namespace Verifone.Vim.Api.DeviceRequests.Print
{
    public class PrintRequestData { }
    public interface IPrintReceiver { }
    public interface IPrintRequestListener { void OnPrintRequest(PrintRequestData requestData, IPrintReceiver printReceiver); }
}
