// Example host: does the hosting panel's part and no more. It creates the real PayUPaymentPlugin,
// with the PayU stand-in behind its client factory, and runs one command a line from standard input.
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PayUStandIn;
using Renrelia.Plugins.PayU;

// Runs the plugin by hand: reads an optional appsettings.json next to the binary, builds one
// PayUServer from the merchant key and salt, and gives it to PayUPaymentPlugin as its client
// factory. Each standard-input line is split on spaces and dispatched on its first word by
// RunAsync, and any exception is printed as "error:" before the next line is read. Commands for
// one order must come in order: pay saves the checkout form in forms, checkout saves the signed
// reply in answers, and return or notify replay it. Out of order, the dictionary lookup throws
// KeyNotFoundException.
const string Rupee = "356";
const string CallbackUrl = "https://panel.example/plugins/payu/return";

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
    .Build();
// Every log level goes to standard error, so standard output carries only command results.
using var loggers = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var payU = new PayUServer(configuration["Plugins:payu:MerchantKey"] ?? "", configuration["Plugins:payu:Salt"] ?? "");
var plugin = new PayUPaymentPlugin(
    configuration,
    loggers.CreateLogger<PayUPaymentPlugin>(),
    payU,
    new InMemoryPluginStore(TimeProvider.System),
    TimeProvider.System);

var forms = new Dictionary<string, IReadOnlyDictionary<string, string>>();
var answers = new Dictionary<string, IReadOnlyDictionary<string, string>>();

while (Console.ReadLine() is { } line)
{
    // RemoveEmptyEntries keeps repeated spaces from shifting argument positions. A blank line
    // gives no words and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (words.Length > 0)
        {
            await RunAsync(words);
        }
    }
    catch (Exception error)
    {
        Console.WriteLine($"error: {error.Message}");
    }
}

async Task RunAsync(string[] w)
{
    // Arguments are read by position, so a missing one throws IndexOutOfRangeException, which the
    // loop prints.
    switch (w[0])
    {
        // This guarded case must stay above the plain "pay" case, because a switch takes the first
        // case that matches.
        case "pay" when !plugin.AcceptsCurrency(w[3]):
            Console.WriteLine($"currency {w[3]} is not accepted");
            break;
        case "pay":
            // Arguments are order, amount text, currency, first name, email and return address. No
            // phone is sent, and the product text is built from the order id.
            var session = await plugin.CreatePaymentAsync(
                new PaymentInstruction(w[1], PluginMoney.ToMinorUnits(w[2], w[3]), w[3], $"Order {w[1]}", w[4], w[5], null, w[6], CallbackUrl),
                default);
            forms[w[1]] = session.FormFields;
            Console.WriteLine($"action: {session.RedirectUrl}");
            Print(session.FormFields);
            break;
        case "checkout":
            // "checkout <order> success" records a paid order, and any other second word records a
            // failure.
            answers[w[1]] = payU.Checkout(forms[w[1]], w[2] == "success");
            Print(answers[w[1]]);
            break;
        case "return" or "notify":
            // The copy leaves the saved answer unchanged. Each further name=value argument
            // overwrites or adds a field, as in "return ORD-1 amount=1.00". An argument without
            // '=' gives a one-element array, so change[1] throws.
            var fields = new Dictionary<string, string>(answers[w[1]]);
            foreach (var change in w[2..].Select(pair => pair.Split('=', 2)))
            {
                fields[change[0]] = change[1];
            }

            var reply = await plugin.HandleAsync(new PluginCall(w[0], fields), default);
            Console.WriteLine($"status: {reply.StatusCode}, redirect: {reply.RedirectUrl ?? "-"}, order: {reply.OrderId ?? "-"}");
            break;
        case "status":
            var status = await plugin.GetStatusAsync(w[1], default);
            Console.WriteLine($"state: {status.State}, payu id: {status.TransactionId ?? "-"}, raw: {status.RawStatus}, amount: {status.AmountMinor?.ToString() ?? "-"}");
            break;
        case "refund":
            // Arguments are order, refund id, amount and an optional PayU id. ElementAtOrDefault
            // gives null when the PayU id is absent, the fifth argument is always 0 and the
            // currency is always Rupee.
            var refund = new RefundInstruction(w[2], w[1], w.ElementAtOrDefault(4), PluginMoney.ToMinorUnits(w[3], Rupee), 0, Rupee);
            Console.WriteLine($"reference: {(await plugin.StartRefundAsync(refund, default)).Reference}");
            break;
        case "refund-state":
            // Arguments are order, refund id, and the reference that "refund" printed.
            var state = await plugin.GetRefundStateAsync(new RefundInstruction(w[2], w[1], null, 0, 0, Rupee), w[3], default);
            Console.WriteLine($"state: {state.State}");
            break;
        default:
            Console.WriteLine("commands: pay, checkout, return, notify, status, refund, refund-state");
            break;
    }
}

static void Print(IReadOnlyDictionary<string, string> fields)
{
    foreach (var (name, value) in fields)
    {
        Console.WriteLine($"  {name} = {value}");
    }
}
