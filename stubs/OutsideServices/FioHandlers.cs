// Stand-in for the Fio bank API (fioapi.fio.cz/v1/rest): accounts, their tokens and transactions come
// from data.json ("fio"). It answers statements for a period, "last" downloads after the mark that
// set-last-date moves, and payment-order imports with a message per order; a token may call once in
// 30 seconds (409), an unknown token gets 500 as the real API answers it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public sealed class FioHandlers
{
    private sealed record Transaction(long Id, DateOnly Date, decimal Amount, string Currency, string CounterAccount, string Message);

    private readonly Dictionary<string, string> _tokens;
    private readonly Dictionary<string, List<Transaction>> _accounts = new();
    private readonly ConcurrentDictionary<string, long> _lastMark = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastCall = new();
    private int _instructions;

    public FioHandlers(JsonObject data)
    {
        var fio = data["fio"]!;
        _tokens = fio["tokens"]!.AsObject().ToDictionary(t => t.Key, t => (string)t.Value!);
        foreach (var (account, list) in fio["accounts"]!.AsObject())
        {
            _accounts[account] = list!.AsArray().Select(t => new Transaction((long)t!["id"]!, DateOnly.Parse((string)t["date"]!, CultureInfo.InvariantCulture),
                (decimal)t["amount"]!, (string)t["currency"]!, (string)t["counterAccount"]!, (string)t["message"]!)).ToList();
            _lastMark[account] = 0;
        }
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/v1/rest").RequireHost("fioapi.fio.cz");

        api.MapGet("/periods/{token}/{from}/{to}/transactions.{format}", (string token, string from, string to, string format) =>
            Guard(token, account =>
            {
                if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out var f) || !DateOnly.TryParseExact(to, "yyyy-MM-dd", out var t))
                    return Results.BadRequest("Chybný formát data.");
                return Statement(account, _accounts[account].Where(x => x.Date >= f && x.Date <= t).ToList(), format);
            }));

        api.MapGet("/last/{token}/transactions.{format}", (string token, string format) =>
            Guard(token, account =>
            {
                var list = _accounts[account].Where(x => x.Id > _lastMark[account]).ToList();
                if (list.Count > 0) _lastMark[account] = list.Max(x => x.Id);
                return Statement(account, list, format);
            }));

        api.MapGet("/set-last-date/{token}/{date}/", (string token, string date) =>
            Guard(token, account =>
            {
                if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out var d))
                    return Results.BadRequest("Chybný formát data.");
                _lastMark[account] = _accounts[account].Where(x => x.Date <= d).Select(x => x.Id).DefaultIfEmpty(0).Max();
                return Results.Ok();
            }));

        api.MapPost("/import/", async (HttpRequest request, string type, string token) =>
        {
            var form = await request.ReadFormAsync();
            return Guard(token, _ => Import(form.Files["file"], type));
        }).DisableAntiforgery();
    }

    private IResult Guard(string token, Func<string, IResult> action)
    {
        if (!_tokens.TryGetValue(token, out var account))
            return Results.Text("<html><body>Internal Server Error</body></html>", "text/html", statusCode: 500);
        var now = DateTime.UtcNow;
        if (_lastCall.TryGetValue(token, out var last) && now - last < TimeSpan.FromSeconds(30))
            return Results.StatusCode(409);
        _lastCall[token] = now;
        return action(account);
    }

    private static IResult Statement(string account, List<Transaction> list, string format)
    {
        // Only json and xml are served here; the real API also gives csv, gpc, html, ofx and pdf.
        // The info block holds only accountId and a fixed CZK, where the real one also has the
        // account's own currency, IBAN, balances and period.
        if (format == "json")
            return Results.Json(new
            {
                accountStatement = new
                {
                    info = new { accountId = account, currency = "CZK" },
                    transactionList = new
                    {
                        transaction = list.Select(t => new
                        {
                            column22 = new { value = t.Id, name = "ID pohybu", id = 22 },
                            column0 = new { value = t.Date.ToString("yyyy-MM-dd") + "+0100", name = "Datum", id = 0 },
                            column1 = new { value = t.Amount, name = "Objem", id = 1 },
                            column14 = new { value = t.Currency, name = "Měna", id = 14 },
                            column2 = new { value = t.CounterAccount, name = "Protiúčet", id = 2 },
                            column16 = new { value = t.Message, name = "Zpráva pro příjemce", id = 16 },
                        })
                    }
                }
            });
        if (format != "xml")
            return Results.BadRequest($"Nepodporovaný formát {format}.");

        static XElement Column(int id, string name, object value) => new($"column_{id}", new XAttribute("name", name), new XAttribute("id", id), value);
        // Dates carry a fixed +0100 offset here, and only six columns are written; the real
        // statement gives the Prague offset of each date (+0200 in summer) and further columns
        // such as the variable symbol and bank code.
        var doc = new XElement("AccountStatement",
            new XElement("Info", new XElement("accountId", account), new XElement("currency", "CZK")),
            new XElement("TransactionList", list.Select(t => new XElement("Transaction",
                Column(22, "ID pohybu", t.Id),
                Column(0, "Datum", t.Date.ToString("yyyy-MM-dd") + "+0100"),
                Column(1, "Objem", t.Amount.ToString("0.00", CultureInfo.InvariantCulture)),
                Column(14, "Měna", t.Currency),
                Column(2, "Protiúčet", t.CounterAccount),
                Column(16, "Zpráva pro příjemce", t.Message)))));
        return Results.Text(new XDocument(new XDeclaration("1.0", "UTF-8", null), doc).ToString(), "application/xml; charset=utf-8");
    }

    /// <summary>Checks each order of a Fio XML import file (Import/Orders/*Transaction).</summary>
    private IResult Import(IFormFile? file, string type)
    {
        // Only the Fio XML format is taken here; the real import also takes ABO and pain.001 files
        // and checks more fields of each order than the amount, account and bank code.
        if (file is null || type != "xml")
            return Results.BadRequest("Očekáván soubor typu xml.");
        XElement orders;
        try
        {
            using var stream = file.OpenReadStream();
            orders = XDocument.Load(stream).Root?.Element("Orders") ?? throw new FormatException("chybí element Orders");
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException)
        {
            return Response(11, "error", [$"Soubor nelze zpracovat: {ex.Message}"], new XElement("ordersDetails"), null);
        }

        var details = new XElement("ordersDetails");
        var index = 0;
        var errors = 0;
        foreach (var order in orders.Elements())
        {
            index++;
            var problems = new List<(int Code, string Text)>();
            if (!decimal.TryParse((string?)order.Element("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                problems.Add((1, "Částka musí být kladné číslo."));
            if (string.IsNullOrWhiteSpace((string?)order.Element("accountTo")))
                problems.Add((2, "Chybí číslo účtu příjemce."));
            if (order.Name.LocalName == "DomesticTransaction" && ((string?)order.Element("bankCode"))?.Length != 4)
                problems.Add((3, "Kód banky musí mít 4 číslice."));
            errors += problems.Count;
            details.Add(new XElement("detail", new XAttribute("id", index),
                new XElement("messages", problems.Count == 0
                    ? [new XElement("message", new XAttribute("status", "ok"), new XAttribute("errorCode", "0"), "OK")]
                    : problems.Select(p => new XElement("message", new XAttribute("status", "error"), new XAttribute("errorCode", p.Code), p.Text)))));
        }
        return errors == 0
            ? Response(0, "ok", ["OK"], details, Interlocked.Increment(ref _instructions))
            : Response(11, "error", ["Příkazy obsahují chyby."], details, null);
    }

    private static IResult Response(int errorCode, string status, string[] messages, XElement details, int? instruction) =>
        Results.Text(new XElement("responseImport",
            new XElement("result",
                new XElement("errorCode", errorCode),
                instruction is null ? null : new XElement("idInstruction", instruction),
                new XElement("status", status),
                messages.Select(m => new XElement("message", m))),
            details).ToString(), "application/xml; charset=utf-8");
}
