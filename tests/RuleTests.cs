/*
 * Calls TransactionResponseBuilder directly on hand-built terminal results, without the plug-in or
 * the simulated terminal, and checks how each result maps to a TransactionResponse. Failures map
 * to a result code, authorization status and "error: reason" message; successes map card brand and
 * authentication method to tender type and verification method; text receipts are split into lines
 * for merchant or customer, and the currency comes from the merchant receipt.
 */
using System.Collections.Generic;
using System.Linq;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Common.Receipt;
using Verifone.Vim.Api.Results;
using Xunit;
using Receipt = Verifone.Vim.Api.Common.Receipt.Receipt;
using TransactionType = MelveDex.Engine.Domain.EFT.TransactionType;
using VimTransactionType = Verifone.Vim.Api.Common.TransactionType;

/// <summary>The rules of TransactionResponseBuilder that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Has no state the tests rely on; xUnit builds a new RuleTests for each test anyway.
    /// </summary>
    readonly TransactionResponseBuilder builder = new TransactionResponseBuilder();

    /// <summary>
    /// Builds a text-format receipt, the only format whose text the builder reads for lines and
    /// currency.
    /// </summary>
    static Receipt TextReceipt(DocumentType type, string text) =>
        new Receipt { DocumentType = type, Content = new ReceiptContent { Format = ReceiptFormatType.Text, Text = new TextContent { PlainText = text } } };

    [Theory]
    [InlineData(FailureErrorType.ReferralRequested, "Call the bank", ResultCode.Successfull, AuthorizationStatus.Declined, "ReferralRequested: Call the bank")]
    [InlineData(FailureErrorType.CancellationRequestExpired, null, ResultCode.Successfull, AuthorizationStatus.Cancelled, "CancellationRequestExpired")]
    [InlineData(FailureErrorType.CardProcessingFailure, "Chip error", ResultCode.Error, AuthorizationStatus.TransationError, "CardProcessingFailure: Chip error")]
    public void Failure_MapsTheErrorGroupAndMessage(FailureErrorType error, string reason, ResultCode resultCode, AuthorizationStatus status, string message)
    {
        var response = builder.BuildUnSuccessfulTransactionResponse(new TransactionFailureResult { Error = error, AdditionalReason = reason, TransactionType = VimTransactionType.Refund });

        Assert.Equal((resultCode, status, message), (response.ResultCode, response.AuthorizationStatus, response.EftMessage));
        // The transaction type is mapped even on failure: the terminal's Refund becomes the
        // domain's Refund.
        Assert.Equal(TransactionType.Refund, response.TransactionType);
    }

    [Theory]
    [InlineData("KÖP\nTOTALT NOK 12.00", CurrencyCode.NOK)]
    [InlineData("TOTALT XYZ 12.00", CurrencyCode.Unknown)]
    [InlineData("no total here", CurrencyCode.Unknown)]
    public void CurrencyIsReadFromTheReceipt(string receipt, CurrencyCode expected)
    {
        Assert.Equal(expected, builder.GetCurrencyCodeFromReceipt(receipt));
    }

    [Theory]
    [InlineData("Maestro", AuthenticationMethod.PIN_ONLINE_AND_SIGNATURE, TenderType.Debit, EFTVerificationMethod.ComboOnlinePinAndSignatureCapture)]
    [InlineData("GiftCard", AuthenticationMethod.NO_CVM, TenderType.GiftCard, EFTVerificationMethod.NoCVM)]
    [InlineData("Amex", AuthenticationMethod.OfflinePin, TenderType.Card, EFTVerificationMethod.OfflinePin)]
    public void Success_MapsTenderTypeAndVerificationMethod(string brand, AuthenticationMethod method, TenderType tender, EFTVerificationMethod verification)
    {
        var response = builder.BuildSuccessfulTransactionResponse(new TransactionResult
        {
            TransactionType = VimTransactionType.Purchase,
            AuthenticationMethod = method,
            PaymentInstrumentData = new PaymentInstrumentData { CardData = new CardData { PaymentBrand = brand, MaskedPan = "**1234" } }
        });

        Assert.Equal((tender, verification), (response.TenderType, response.VerificationMethod));
    }

    [Fact]
    public void Receipts_AreSplitIntoLinesAndGivenToMerchantOrCustomer()
    {
        var response = builder.BuildSuccessfulTransactionResponse(new TransactionResult
        {
            TransactionType = VimTransactionType.Purchase,
            AuthorizedAmount = 5,
            Receipts = new List<Receipt> { TextReceipt(DocumentType.Merchant, "TOTALT DKK 5.00\nMERCHANT"), TextReceipt(DocumentType.Customer, "CUSTOMER") }
        });

        // Receipt text is split on "\n", one ReceiptLine per line; the total 5 comes from
        // AuthorizedAmount and DKK from the merchant receipt's TOTALT line.
        Assert.Equal(new[] { "TOTALT DKK 5.00", "MERCHANT" }, response.MerchantReceipt.Lines.Select(l => l.Line));
        Assert.Equal(ReceiptType.Merchant, response.MerchantReceipt.Type);
        Assert.Equal(new[] { "CUSTOMER" }, response.CustomerReceipt.Lines.Select(l => l.Line));
        Assert.Equal((5m, CurrencyCode.DKK), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CurrencyCode));

        var imageFirst = builder.BuildSuccessfulTransactionResponse(new TransactionResult
        {
            TransactionType = VimTransactionType.Purchase,
            Receipts = new List<Receipt> { new Receipt { DocumentType = DocumentType.Merchant, Content = new ReceiptContent { Format = ReceiptFormatType.Image } } }
        });
        // An image receipt has no text, so it yields a single empty line and the currency stays
        // Unknown.
        Assert.Equal(new[] { "" }, imageFirst.MerchantReceipt.Lines.Select(l => l.Line));
        Assert.Equal(CurrencyCode.Unknown, imageFirst.AmountBreakdown.CurrencyCode);
    }
}
