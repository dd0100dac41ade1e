// The example host: plays the engine's part. It reads one command a line from standard input and prints what the
// plug-in returns.
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using Verifone.Vim.Api;
using Verifone.Vim.Api.Common;
using static MelveDex.Engine.Domain.ExternalAccessoryManagement.Setting;

var settings = new SettingsService();
var plugin = new NordicPlugin(settings);
ConnectionStatusChanged connectionStatusChanged = connected => Console.WriteLine(connected ? "connection: connected" : "connection: disconnected");
EFTProgressUpdate progressUpdate = text => Console.WriteLine("progress: " + text);
// Each Request call takes the next number as TransactionId (1, 2, 3 …), including requests for
// "last" and for refunds.
int transactionNumber = 0;

// The plug-in connects once before the first command; "connect" calls Initialize again.
plugin.Initialize(connectionStatusChanged);
string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so repeated spaces between words are ignored.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    try
    {
        var result = await Run(words, line);
        // A bool prints as lowercase "true" or "false", and a null result prints as "null".
        Console.WriteLine(result is bool b ? (b ? "true" : "false") : result?.ToString() ?? "null");
    }
    catch (Exception e)
    {
        // A missing word, an unparsable number or a failing plug-in call prints its message, and
        // the loop reads the next line.
        Console.WriteLine("error: " + e.Message);
    }
}

async Task<object> Run(string[] words, string line)
{
    switch (words[0])
    {
        case "settings":
            return string.Join("\n", settings.GetSettings().Select(s => $"{s.Name}: {s.Value}{(s.CanBeEdited ? "" : " (read-only)")}"));
        case "set":
            // This matches against the raw line rather than the split words, so a value keeps its
            // inner spaces. Example: "set ID 12 34" gives "12 34".
            var setting = settings.GetSettings().FirstOrDefault(s => line.TrimStart().StartsWith("set " + s.Name + " "));
            return setting != null && settings.ChangeValue(setting.Name, line.TrimStart().Substring(("set " + setting.Name + " ").Length));
        case "connect":
            plugin.Initialize(connectionStatusChanged);
            return "ok";
        case "disconnect":
            plugin.Cleanup();
            return "ok";
        case "pair": return await plugin.PairAsync();
        case "unpair": return await plugin.UnpairAsync();
        case "card":
            SimulatedTerminal.Device.PresentCard(words[1], words[2], Enum.Parse<AuthenticationMethod>(words[3], true));
            return "ok";
        case "purchase": return await plugin.PurchaseAsync(Request(words), progressUpdate);
        // For a refund, cashback is always 0 and the optional third word is the currency.
        case "refund": return await plugin.RefundAsync(Request(words[0], words[1], "0", words.ElementAtOrDefault(2)), progressUpdate);
        case "reversal": return await plugin.ReversalAsync(Request(words), progressUpdate);
        case "sign": return await plugin.VerifySignatureAsync(words[1] == "yes");
        case "abort":
            await plugin.AbortAsync();
            return "ok";
        case "last": return await plugin.GetLastTransactionAsync(Request("last", "0", "0", null, words.ElementAtOrDefault(1)));
        case "raw": return await plugin.GetLastTransactionRawAsync();
        case "reconcile": return await plugin.ReconcileAsync();
        default: return "unknown command: " + words[0];
    }
}

// The words are the command, amount, cashback, currency code and EFT transaction id, in that
// order. Example: "purchase 100.50 20 EUR" gives 100.50 total and 20 cashback in Euro. Numbers
// parse with '.' as the decimal separator, and a missing currency gives Krona.
VIMRequest Request(params string[] words) => new VIMRequest
{
    ECRId = settings.GetValue(SettingType.ID),
    Password = settings.GetValue(SettingType.Password),
    TransactionId = (++transactionNumber).ToString(),
    TotalAmount = decimal.Parse(words[1], CultureInfo.InvariantCulture),
    CashbackAmount = decimal.Parse(words.ElementAtOrDefault(2) ?? "0", CultureInfo.InvariantCulture),
    CurrencyType = words.ElementAtOrDefault(3) == null ? CurrencyCode.Krona : CurrencyCodeService.Instance.GetCurrencyCode(words[3]),
    EFTTransactionId = words.ElementAtOrDefault(4)
};
