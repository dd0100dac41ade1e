/*
 * Runs the plug-in's jobs end to end against SimulatedTerminal.Device, one xUnit test per job.
 * xUnit builds a new JobTests for each test, so each test gets its own SettingsService and
 * NordicPlugin. The constructor points LocalAppData at a temp folder, presents a VISA card,
 * creates the plug-in over the shared settings and calls Initialize with a callback that records
 * connection states; Dispose calls Cleanup so the next test can Initialize again. The transacting
 * tests pair first and build requests from the current settings, so a ChangeValue earlier in a
 * test shapes what later calls send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using Verifone.Vim.Api;
using AuthenticationMethod = Verifone.Vim.Api.Common.AuthenticationMethod;
using Xunit;
using static MelveDex.Engine.Domain.ExternalAccessoryManagement.Setting;

// The DAL keeps static state and there is one terminal.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs of JOBS.md, through the plug-in joined to the stand-ins as the example host joins them.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// The same instance is handed to the plug-in, so a ChangeValue here is seen by the plug-in's
    /// next call: after Merchant ID is set to "", PairAsync returns false.
    /// </summary>
    readonly SettingsService settings = new SettingsService();
    readonly NordicPlugin plugin;
    /// <summary>
    /// One entry per connection state reported through the Initialize callback, in order:
    /// Connect_ReportsStatus… expects true (constructor), false (Cleanup), true (Initialize again).
    /// </summary>
    readonly List<bool> connections = new List<bool>();
    /// <summary>
    /// Collects the progress texts the plug-in reports during a transaction; a euro purchase of 100
    /// adds "Purchase EUR 100.00".
    /// </summary>
    readonly List<string> progress = new List<string>();

    public JobTests()
    {
        // Set before the plug-in is constructed, so any path the plug-in builds from this variable
        // points into the temp folder.
        Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(Path.GetTempPath(), "nordic-tests"));
        // The device keeps the last card presented across tests, so each constructor resets it to
        // this VISA card with online PIN; a purchase then reports brand "VISA" and the masked
        // number "************0010", the last four digits of this PAN.
        SimulatedTerminal.Device.PresentCard("VISA", "4761739001010010", AuthenticationMethod.OnlinePin);
        plugin = new NordicPlugin(settings);
        plugin.Initialize(connections.Add);
    }

    /// <summary>
    /// Without Cleanup, a second Initialize leaves PairAsync throwing EAException with NoVimApi.
    /// </summary>
    public void Dispose() => plugin.Cleanup();

    /// <summary>
    /// ECRId and Password are read when the request is built, so a password changed to "9999"
    /// earlier in a test makes later refunds and reconciliations fail. Request(0) is used where the
    /// amount plays no part, as for GetLastTransactionAsync.
    /// </summary>
    VIMRequest Request(decimal amount, decimal cashback = 0, CurrencyCode currency = CurrencyCode.Krona) => new VIMRequest
    {
        ECRId = settings.GetValue(SettingType.ID),
        Password = settings.GetValue(SettingType.Password),
        TransactionId = "1",
        TotalAmount = amount,
        CashbackAmount = cashback,
        CurrencyType = currency
    };

    Task<TransactionResponse> Purchase(decimal amount) => plugin.PurchaseAsync(Request(amount), progress.Add);

    /// <summary>
    /// Swaps the card for one that asks for signature capture, so the purchase of 50 returns paused
    /// with EftMessage "Check the signature" and stays open until VerifySignatureAsync or
    /// AbortAsync.
    /// </summary>
    async Task<TransactionResponse> PausedSignaturePurchase()
    {
        SimulatedTerminal.Device.PresentCard("MASTERCARD", "5500000000000004", AuthenticationMethod.SignatureCapture);
        Assert.True(await plugin.PairAsync());
        return await Purchase(50);
    }

    [Fact]
    public void Settings_AreRegisteredAndOnlyEditableOnesChange()
    {
        // Seven settings are registered; Merchant ID takes a new value, while Software Version and
        // Plugin Description refuse one and keep theirs.
        Assert.Equal(7, settings.GetSettings().Count);
        Assert.True(settings.ChangeValue("Merchant ID", "456"));
        Assert.Equal("456", settings.GetValue(SettingType.ID));
        Assert.False(settings.ChangeValue("Software Version", "2"));
        Assert.False(settings.ChangeValue("Plugin Description", "x"));
        Assert.Equal("1.2.4 build 8", settings.GetValue(SettingType.VERSION));
    }

    [Fact]
    public async Task Connect_ReportsStatusAndCleanupThenInitializeConnectsAfresh()
    {
        plugin.Cleanup();
        plugin.Initialize(connections.Add);

        Assert.Equal(new[] { true, false, true }, connections);
        Assert.True(await plugin.PairAsync());
    }

    [Fact]
    public async Task Connect_InitializeAgainWithoutCleanupThrowsNoVimApi()
    {
        // Initialize again with no Cleanup in between.
        plugin.Initialize(connections.Add);

        var e = await Assert.ThrowsAsync<EAException>(() => plugin.PairAsync());
        Assert.Equal(EAException.EAErrorCode.NoVimApi, e.ErrorCode);
    }

    [Fact]
    public async Task Pair_IsAcceptedAndAnEmptyMerchantIdIsRefused()
    {
        Assert.True(await plugin.PairAsync());

        settings.ChangeValue("Merchant ID", "");
        Assert.False(await plugin.PairAsync());
    }

    [Fact]
    public async Task Unpair_ThenTheTerminalRefusesTransactions()
    {
        Assert.True(await plugin.PairAsync());
        Assert.True(await plugin.UnpairAsync());

        // Failure messages take the form "error: reason", here InvalidRequest with the terminal's
        // reason.
        var e = await Assert.ThrowsAsync<EFTException>(() => Purchase(10));
        Assert.Equal("InvalidRequest: Not logged in", e.Message);
    }

    [Fact]
    public async Task Purchase_ReturnsTheTerminalsResult()
    {
        Assert.True(await plugin.PairAsync());

        var response = await plugin.PurchaseAsync(Request(100, 20, CurrencyCode.Euro), progress.Add);

        // Amounts in progress texts and receipts carry two decimals, so 100 becomes "100.00" after
        // the currency code.
        Assert.Contains("Purchase EUR 100.00", progress);
        Assert.Equal((ResultCode.Successfull, AuthorizationStatus.Authorized, TransactionType.Payment), (response.ResultCode, response.AuthorizationStatus, response.TransactionType));
        Assert.Equal((100m, 20m, CurrencyCode.Euro), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CashbackAmount, response.AmountBreakdown.CurrencyCode));
        Assert.Equal((TenderType.Credit, "VISA", "************0010", EFTVerificationMethod.OnlinePin), (response.TenderType, response.CardIssuer, response.MaskedCardNumber, response.VerificationMethod));
        Assert.Contains(response.MerchantReceipt.Lines, l => l.Line == "TOTALT EUR 100.00");
        Assert.Contains(response.CustomerReceipt.Lines, l => l.Line == "CUSTOMER COPY");
        Assert.False(string.IsNullOrEmpty(response.EFTTransactionId));
    }

    [Fact]
    public async Task Purchase_OfZeroIsRefused()
    {
        Assert.True(await plugin.PairAsync());

        // A zero amount is refused with InvalidRequest.
        var e = await Assert.ThrowsAsync<EFTException>(() => Purchase(0));
        Assert.Equal("InvalidRequest: The amount must be more than zero", e.Message);
    }

    [Fact]
    public async Task Refund_IsAnsweredWithThePasswordAndAWrongOneIsRefused()
    {
        Assert.True(await plugin.PairAsync());

        var response = await plugin.RefundAsync(Request(30), progress.Add);
        Assert.Equal((TransactionType.Refund, AuthorizationStatus.Authorized, 30m), (response.TransactionType, response.AuthorizationStatus, response.AmountBreakdown.TotalAmount));

        // Any password other than the accepted "1234" gives Failed with "Wrong merchant password".
        settings.ChangeValue("Password", "9999");
        var e = await Assert.ThrowsAsync<EFTException>(() => plugin.RefundAsync(Request(30), progress.Add));
        Assert.Equal("Failed: Wrong merchant password", e.Message);
    }

    [Fact]
    public async Task Reversal_OfTheLastTransactionIsAVoidAndAnotherAmountIsCancelled()
    {
        Assert.True(await plugin.PairAsync());
        await Purchase(70);

        // The last purchase was 70, so a reversal of 71 comes back Cancelled with
        // ConflictingAmounts instead of throwing, and the reversal of 70 then succeeds as a Void.
        var refused = await plugin.ReversalAsync(Request(71), progress.Add);
        Assert.Equal(AuthorizationStatus.Cancelled, refused.AuthorizationStatus);
        Assert.StartsWith("ConflictingAmounts: ", refused.EftMessage);

        var response = await plugin.ReversalAsync(Request(70), progress.Add);
        Assert.Equal((TransactionType.Void, AuthorizationStatus.Authorized, 70m), (response.TransactionType, response.AuthorizationStatus, response.AmountBreakdown.TotalAmount));
    }

    [Fact]
    public async Task Signature_PausesThePurchaseAndYesAuthorizesIt()
    {
        var paused = await PausedSignaturePurchase();
        Assert.Equal(EFTVerificationMethod.SignatureCapture, paused.VerificationMethod);
        // A paused purchase is not an error, although it is not yet authorized.
        Assert.NotEqual(ResultCode.Error, paused.ResultCode);
        Assert.Equal("Check the signature", paused.EftMessage);

        var response = await plugin.VerifySignatureAsync(true);
        Assert.Equal((AuthorizationStatus.Authorized, TransactionType.Payment, 50m), (response.AuthorizationStatus, response.TransactionType, response.AmountBreakdown.TotalAmount));
    }

    [Fact]
    public async Task Signature_RefusedCancelsThePurchaseOrRefundWithItsOwnAmount()
    {
        await PausedSignaturePurchase();

        // A refused signature ends the paused purchase as Cancelled with TransactionCancelled.
        var response = await plugin.VerifySignatureAsync(false);
        Assert.Equal(AuthorizationStatus.Cancelled, response.AuthorizationStatus);
        Assert.StartsWith("TransactionCancelled: ", response.EftMessage);

        // The signature card from PausedSignaturePurchase is still presented, so this refund of 30
        // pauses as well, and refusing it returns a Refund cancelled with its own amount of 30.
        await plugin.RefundAsync(Request(30), progress.Add);
        var refund = await plugin.VerifySignatureAsync(false);
        Assert.Equal((TransactionType.Refund, AuthorizationStatus.Cancelled, 30m), (refund.TransactionType, refund.AuthorizationStatus, refund.AmountBreakdown.TotalAmount));
    }

    [Fact]
    public async Task Abort_EndsAPausedPurchaseAsAborted()
    {
        await PausedSignaturePurchase();

        // The abort ends the paused purchase, so the VerifySignatureAsync below gets back the
        // aborted result.
        await plugin.AbortAsync();

        // The transaction has ended, so a late answer finds it over and answers nothing.
        var response = await plugin.VerifySignatureAsync(true);
        Assert.Equal(AuthorizationStatus.Cancelled, response.AuthorizationStatus);
        Assert.StartsWith("Aborted: ", response.EftMessage);
    }

    [Fact]
    public async Task Abort_WithNothingRunningChangesNothing()
    {
        Assert.True(await plugin.PairAsync());
        var purchase = await Purchase(15);

        // Nothing is running here, so the abort leaves the stored last transaction untouched: it
        // is still the authorized purchase of 15.
        await plugin.AbortAsync();

        var last = await plugin.GetLastTransactionAsync(Request(0));
        Assert.Equal((purchase.EFTTransactionId, AuthorizationStatus.Authorized), (last.EFTTransactionId, last.AuthorizationStatus));
    }

    [Fact]
    public async Task LastTransaction_ByIdElseTheStoredOneAndUnknownThrows()
    {
        Assert.True(await plugin.PairAsync());
        var first = await Purchase(11);
        var second = await Purchase(12);

        var request = Request(0);
        // With an EFTTransactionId the matching transaction is returned (11), even if a later one
        // exists; without one the most recent (12) is returned.
        request.EFTTransactionId = first.EFTTransactionId;
        Assert.Equal(11m, (await plugin.GetLastTransactionAsync(request)).AmountBreakdown.TotalAmount);
        Assert.Equal(second.EFTTransactionId, (await plugin.GetLastTransactionAsync(Request(0))).EFTTransactionId);

        // An id the terminal never issued throws InvalidRequest with "No such transaction".
        request.EFTTransactionId = "unknown";
        var e = await Assert.ThrowsAsync<EFTException>(() => plugin.GetLastTransactionAsync(request));
        Assert.Equal("InvalidRequest: No such transaction", e.Message);
    }

    [Fact]
    public async Task LastTransactionRaw_IsTheResultAsJson()
    {
        Assert.True(await plugin.PairAsync());
        var purchase = await Purchase(13);

        // The raw result is JSON whose property names match TransactionResponse's, such as
        // EFTTransactionId and AmountBreakdown.TotalAmount.
        var json = JsonDocument.Parse(await plugin.GetLastTransactionRawAsync()).RootElement;

        Assert.Equal(purchase.EFTTransactionId, json.GetProperty("EFTTransactionId").GetString());
        Assert.Equal(13m, json.GetProperty("AmountBreakdown").GetProperty("TotalAmount").GetDecimal());
    }

    [Fact]
    public async Task Reconcile_ReturnsTheServiceIdentificationAndNothingNewWhenNotPairedOrTheWrongPassword()
    {
        // Unpairing first makes ReconcileAsync return null, as a wrong password does; only paired
        // with "1234" does it return the service identification.
        Assert.True(await plugin.UnpairAsync());
        Assert.Null(await plugin.ReconcileAsync());

        Assert.True(await plugin.PairAsync());
        settings.ChangeValue("Password", "9999");
        Assert.Null(await plugin.ReconcileAsync());

        settings.ChangeValue("Password", "1234");
        Assert.Equal("Reconcile", await plugin.ReconcileAsync());
    }
}
