// Stand-in for the MelveDex engine, the host program that loads the plug-in and is not to be had here:
// only the types and members that the plug-in calls, and a plain settings service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveDex.Engine.Domain;

namespace MelveDex.Engine.Core
{
    public static class Logger
    {
        public static void Log(LoggingLevel level, string text) => Console.Error.WriteLine($"[{level}] {text}");
    }
}

namespace MelveDex.Engine.Domain
{
    public enum LoggingLevel { TraceDetailed, Debug, InfoDetailed, InfoBlock, Info, Warn, Warning, Error }
}

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public delegate void ConnectionStatusChanged(bool connected);

    public class EAException : Exception
    {
        public enum EAErrorCode { NoVimApi }

        public EAException(EAErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public EAErrorCode ErrorCode { get; }
    }

    public class Setting
    {
        public enum SettingType { DescriptionText, ID, VERSION, ECRNAME, ECRMANUFACTURER, SERIALNUMBER, Password }
        public enum DataType { String }

        // dataType, isVisible and isMultiLine are hints for the engine's settings screen, which this stand-in has not.
        public Setting(SettingType type, string name, object value, DataType dataType = DataType.String,
            Func<object, bool> validate = null, bool isVisible = true, bool canBeEdited = true, bool isMultiLine = false)
        {
            Type = type;
            Name = name;
            Value = value;
            Validate = validate;
            CanBeEdited = canBeEdited;
        }

        public SettingType Type { get; }
        public string Name { get; }
        public object Value { get; internal set; }
        public Func<object, bool> Validate { get; }
        public bool CanBeEdited { get; }
    }

    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        string GetValue(Setting.SettingType type);
        IReadOnlyList<Setting> GetSettings();
        bool ChangeValue(string name, object value);
    }

    public class SettingsService : ISettingsService
    {
        readonly List<Setting> settings = new List<Setting>();

        public void AddSetting(Setting setting) => settings.Add(setting);

        public string GetValue(Setting.SettingType type) => settings.First(s => s.Type == type).Value?.ToString();

        public IReadOnlyList<Setting> GetSettings() => settings;

        /// <summary>False for an unknown or read-only setting and for a value its validator refuses; a validator
        /// that throws ArgumentException passes it on.</summary>
        public bool ChangeValue(string name, object value)
        {
            var setting = settings.FirstOrDefault(s => s.Name == name);
            if (setting == null || !setting.CanBeEdited || !setting.Validate(value))
                return false;
            setting.Value = value;
            return true;
        }
    }
}

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string text);

    public enum ResultCode { Successfull, Error }
    public enum AuthorizationStatus { Authorized, Declined, Cancelled, Rejected, TransationError }
    public enum TransactionType { Unknown, Payment, Refund, Void }
    public enum EFTVerificationMethod { Unknown, SignatureCapture, OnlinePin, OfflinePin, ComboOfflinePinAndSignatureCapture, ComboOnlinePinAndSignatureCapture, NoCVM }
    public enum TenderType { Card, Debit, Credit, GiftCard }
    public enum CurrencyCode { Unknown, Krona, Euro, USD, GBP, DKK, ISK, NOK, HKD }
    public enum ReceiptType { Customer, Merchant }

    public class EFTException : Exception
    {
        public enum EFTErrorCode { TransactionError }

        public EFTException(EFTErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public EFTErrorCode ErrorCode { get; }
    }

    public interface IVIMRequest
    {
        string ECRId { get; }
        string TransactionId { get; }
        decimal TotalAmount { get; }
        decimal CashbackAmount { get; }
        CurrencyCode CurrencyType { get; }
        string Password { get; }
        string EFTTransactionId { get; }
    }

    public class VIMRequest : IVIMRequest
    {
        public string ECRId { get; set; }
        public string TransactionId { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public CurrencyCode CurrencyType { get; set; } = CurrencyCode.Krona;
        public string Password { get; set; }
        public string EFTTransactionId { get; set; }
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }
    }

    public class ReceiptLine
    {
        public string Line { get; set; }
    }

    public class Receipt
    {
        public Receipt(ReceiptType type, bool mandatory)
        {
            Type = type;
            Mandatory = mandatory;
        }

        public ReceiptType Type { get; }
        public bool Mandatory { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
    }

    public class TransactionResponse
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

        public ResultCode ResultCode { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public TransactionType TransactionType { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TenderType TenderType { get; set; }
        public string CardIssuer { get; set; }
        public string MaskedCardNumber { get; set; }
        public string EftMessage { get; set; }
        public Receipt MerchantReceipt { get; set; }
        public Receipt CustomerReceipt { get; set; }

        public override string ToString() => JsonSerializer.Serialize(this, Json);
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        public CurrencyCode GetCurrencyCode(string isoCode)
        {
            switch (isoCode)
            {
                case "SEK": return CurrencyCode.Krona;
                case "EUR": return CurrencyCode.Euro;
                case "USD": return CurrencyCode.USD;
                case "GBP": return CurrencyCode.GBP;
                case "DKK": return CurrencyCode.DKK;
                case "ISK": return CurrencyCode.ISK;
                case "NOK": return CurrencyCode.NOK;
                case "HKD": return CurrencyCode.HKD;
                default: throw new ArgumentException("Unknown currency code: " + isoCode);
            }
        }
    }

    public static class ReceiptService
    {
        /// <summary>The merchant keeps a printed copy of what the customer signed.</summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response) =>
            response.VerificationMethod == EFTVerificationMethod.SignatureCapture
            || response.VerificationMethod == EFTVerificationMethod.ComboOfflinePinAndSignatureCapture
            || response.VerificationMethod == EFTVerificationMethod.ComboOnlinePinAndSignatureCapture;

        /// <summary>The customer gets a printed proof of an authorized payment.</summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response) =>
            response.AuthorizationStatus == AuthorizationStatus.Authorized;
    }
}
