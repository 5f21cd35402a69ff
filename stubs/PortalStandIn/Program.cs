// Stand-in for the vendor's portal/API server and the SQS queue it sends match notifications on,
// which cannot be had here. An in-memory minimal API, seeded from seed.json, serving just the
// routes that the program calls, the windows' own routes included. Every route checks the caller
// against the seeded clients (pk-client-id/client-key headers, the login or web-token body, a web
// token, or a queue access key from the registration) and answers 401 otherwise. Start it with
//   dotnet run --project stubs/PortalStandIn -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PortalStandIn;

PortalApp.Create(args).Run();

namespace PortalStandIn
{
    public sealed record LoginBody(string? ClientId, string? ClientSecret);
    public sealed record LineBody(int LineNumber, string? CleanPn, string? Type);
    public sealed record UploadBody(string FileName, string Year, string Make, string Model, string Vin, string LastModified, List<LineBody>? PartsItemList);
    public sealed record WebTokenBody(string? ClientId, string? AccessKey);
    public sealed record HistoryBody(string? Vin, string? File, [property: JsonPropertyName("pn_id")] long? PnId);
    public sealed record InvoiceSearchBody(string? Vin, long? InvoiceNumber, DateTime? StartDate, DateTime? EndDate);
    public sealed record InvoiceVoidBody(long Id, bool ReturnQty);
    public sealed record SearchBody(DateTime? StartDate, DateTime? EndDate, string? Vin, string? Year, string? Make, string? Model, bool IncludeNoMatches, int Limit);

    public static class PortalApp
    {
        private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var state = PortalState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

            Client? Caller(HttpRequest request) =>
                state.FindClient(request.Headers["pk-client-id"], request.Headers["client-key"]);
            IResult Denied() => Results.Text("Unknown client id or key.", statusCode: 401);

            var authPath = app.Configuration["Api:PkPortalAuthPath"] ?? "/api/service/inventory-service/auth";
            app.MapPost(authPath, (LoginBody login) =>
                state.FindClient(login.ClientId, login.ClientSecret) is { } client
                    ? Results.Ok(new { client.ClientId, client.InventoryBackScanDays })
                    : Denied());

            // The web token sits beside the login, as the program builds its path; the browser then
            // takes it to the portal's login page, which here only says who signed in and where to.
            app.MapPost(authPath.Replace("/auth", "/web-token"), (WebTokenBody body) =>
            {
                if (state.FindClient(body.ClientId, body.AccessKey) is not { } client) return Denied();
                var token = RandomNumberGenerator.GetHexString(32);
                lock (state.Sync)
                {
                    state.WebTokens[token] = client.ClientId;
                }
                return Results.Ok(new { token });
            });

            app.MapGet("/inventory-service/login", (string? token, string? redirect) =>
            {
                lock (state.Sync)
                {
                    if (token == null || !state.WebTokens.TryGetValue(token, out var clientId))
                        return Results.Text("Unknown web token.", statusCode: 401);
                    var client = state.Seed.Clients.First(c => c.ClientId == clientId);
                    return Results.Text($"Portal stand-in: signed in as {client.ClientId} ({client.ClientName}). Page: {redirect ?? "/"}");
                }
            });

            app.MapPost("/v5/inventory-collect-parts", async (HttpRequest request) =>
            {
                if (Caller(request) is not { } client) return Denied();
                var payload = await new StreamReader(request.Body).ReadToEndAsync();
                var upload = JsonSerializer.Deserialize<UploadBody>(payload, Web)!;
                lock (state.Sync)
                {
                    if (state.Uploads.Any(u => u.ClientId == client.ClientId && u.FileName == upload.FileName && u.LastModified == upload.LastModified))
                        return Results.Text($"{upload.FileName} ({upload.LastModified}) was already uploaded.", statusCode: 409);

                    var (matchJson, matchedCount) = MatchParts(state, upload.PartsItemList ?? new List<LineBody>());
                    var recorded = new Upload
                    {
                        Id = state.NextId(),
                        ClientId = client.ClientId,
                        FileName = upload.FileName,
                        LastModified = upload.LastModified,
                        Year = upload.Year,
                        Make = upload.Make,
                        Model = upload.Model,
                        Vin = upload.Vin,
                        Payload = payload,
                        MatchJson = matchJson,
                        MatchedPartsCount = matchedCount,
                        CreatedAt = DateTime.Now
                    };
                    state.Uploads.Add(recorded);
                    if (matchedCount > 0)
                        QueueMatchNotification(state, recorded);
                    return Results.Content(matchJson, "application/json");
                }
            });

            app.MapPost("/v5/inventory-service/installations", (HttpRequest request) =>
            {
                if (Caller(request) is not { } client) return Denied();
                var accessKeyId = "AKIASTANDIN" + RandomNumberGenerator.GetHexString(9);
                lock (state.Sync)
                {
                    state.AccessKeys[accessKeyId] = client.ClientId;
                }
                return Results.Ok(new
                {
                    queueUrl = $"{request.Scheme}://{request.Host}/000000000000/inventory-{client.ClientId}",
                    region = "us-east-1",
                    accessKeyId,
                    secretAccessKey = RandomNumberGenerator.GetHexString(40),
                    sessionToken = ""
                });
            });

            app.MapPost("/v5/inventory-results/search", (HttpRequest request, SearchBody search) =>
            {
                if (Caller(request) is not { } client) return Denied();
                static bool Matches(string? filter, string value) =>
                    string.IsNullOrWhiteSpace(filter) || string.Equals(filter.Trim(), value, StringComparison.OrdinalIgnoreCase);
                List<Upload> found;
                lock (state.Sync)
                {
                    found = state.Uploads
                        .Where(u => u.ClientId == client.ClientId)
                        .Where(u => search.StartDate == null || u.CreatedAt >= search.StartDate.Value.Date)
                        .Where(u => search.EndDate == null || u.CreatedAt < search.EndDate.Value.Date.AddDays(1))
                        .Where(u => string.IsNullOrWhiteSpace(search.Vin) || u.Vin.Contains(search.Vin.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Where(u => Matches(search.Year, u.Year) && Matches(search.Make, u.Make) && Matches(search.Model, u.Model))
                        .Where(u => search.IncludeNoMatches || u.MatchedPartsCount > 0)
                        .OrderByDescending(u => u.CreatedAt)
                        .ToList();
                }
                var limit = search.Limit > 0 ? search.Limit : found.Count;
                return Results.Ok(new { limited = found.Count > limit, results = found.Take(limit).Select(u => Summary(u)) });
            });

            app.MapGet("/v5/inventory-results/{id:long}", (HttpRequest request, long id) =>
            {
                if (Caller(request) is not { } client) return Denied();
                Upload? upload;
                lock (state.Sync)
                {
                    upload = state.Uploads.FirstOrDefault(u => u.Id == id && u.ClientId == client.ClientId);
                }
                if (upload == null) return Results.NotFound();
                // The detail is the summary plus the stored match answer and upload payload.
                var detail = JsonSerializer.SerializeToNode(Summary(upload), Web)!.AsObject();
                detail["detail"] = upload.MatchJson;
                detail["uploadPayload"] = upload.Payload;
                detail["errorMessage"] = "";
                return Results.Content(detail.ToJsonString(), "application/json");
            });

            app.MapGet("/v5/invoice-preference-v2", (HttpRequest request) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    return Results.Content(Preference(state, client.ClientId).ToJsonString(), "application/json");
                }
            });

            // A supplier without an id is added under a new one; one with the id of the caller's
            // supplier replaces it. The window reads the id back as a bare number.
            app.MapPost("/v5/invoice-preference-supplier", (HttpRequest request, JsonObject supplier) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    var suppliers = Preference(state, client.ClientId)["suppliers"]!.AsArray();
                    var id = supplier["id"]?.GetValue<long>();
                    var existing = suppliers.FirstOrDefault(s => id != null && s!["id"]?.GetValue<long>() == id);
                    if (id != null && existing == null)
                        return Results.Text($"Supplier {id} was not found.", statusCode: 404);
                    supplier["id"] = id ??= state.NextId();
                    supplier["clientId"] = client.ClientId;
                    if (existing != null)
                        suppliers[suppliers.IndexOf(existing)] = supplier;
                    else
                        suppliers.Add(supplier);
                    return Results.Text(id.ToString());
                }
            });

            app.MapDelete("/v5/invoice-preference-supplier/{id:long}", (HttpRequest request, long id) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    var suppliers = Preference(state, client.ClientId)["suppliers"]!.AsArray();
                    var existing = suppliers.FirstOrDefault(s => s!["id"]?.GetValue<long>() == id);
                    if (existing == null)
                        return Results.Text($"Supplier {id} was not found.", statusCode: 404);
                    suppliers.Remove(existing);
                    return Results.Ok();
                }
            });

            app.MapPost("/v5/invoice-preference-client", (HttpRequest request, JsonObject billShipTo) =>
            {
                if (Caller(request) is not { } client) return Denied();
                billShipTo["clientId"] = client.ClientId;
                lock (state.Sync)
                {
                    Preference(state, client.ClientId)["client"] = billShipTo;
                }
                return Results.Ok();
            });

            app.MapGet("/v4/tax-rate", (HttpRequest request) =>
                Caller(request) == null ? Denied() : Results.Content(state.Seed.Taxes.ToJsonString(), "application/json"));

            app.MapPost("/v4/invoice-preview", (HttpRequest request, InvoiceBody invoice) =>
                Caller(request) == null ? Denied() : Results.File(Pdf.ForInvoice(invoice, isPreview: true), "application/pdf"));

            app.MapPost("/v4/invoice-issue", (HttpRequest request, InvoiceBody invoice) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    if (state.Invoices.Any(i => i.ClientId == client.ClientId && i.Body.InvoiceNumber == invoice.InvoiceNumber))
                        return Results.Text($"Invoice number {invoice.InvoiceNumber} is already used.", statusCode: 409);

                    var part = PartOf(state, invoice.InventoryId);
                    var reducedQty = invoice.ReduceInventory && part != null ? Math.Min(part.Qty, invoice.Qty) : 0;
                    if (part != null)
                        part.Qty -= reducedQty;
                    var stored = new StoredInvoice { Id = state.NextId(), ClientId = client.ClientId, Body = invoice, ReducedQty = reducedQty };
                    state.Invoices.Add(stored);
                    return Results.Ok(new { success = true, invoiceId = stored.Id, message = $"Invoice {invoice.InvoiceNumber} issued." });
                }
            });

            app.MapGet("/v4/invoice-pdf/{id:long}", (HttpRequest request, long id) =>
            {
                if (Caller(request) is not { } client) return Denied();
                StoredInvoice? stored;
                lock (state.Sync)
                {
                    stored = state.Invoices.FirstOrDefault(i => i.Id == id && i.ClientId == client.ClientId);
                }
                return stored == null ? Results.NotFound() : Results.File(Pdf.ForInvoice(stored.Body, isPreview: false), "application/pdf");
            });

            // The invoices already issued for one estimate line's part, voided ones marked, and the
            // number the next invoice should take.
            app.MapPost("/v4/invoice-history", (HttpRequest request, HistoryBody history) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    var issued = state.Invoices.Where(i => i.ClientId == client.ClientId).ToList();
                    var invoices = issued
                        .Where(i => string.Equals(i.Body.Vin, history.Vin, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(i.Body.EmsFileName, history.File, StringComparison.OrdinalIgnoreCase)
                            && PartOf(state, i.Body.InventoryId)?.PnId == history.PnId)
                        .Select(i => new { invoice_number = i.Body.InvoiceNumber.ToString(), voided = i.Voided, qty = i.Body.Qty })
                        .ToList();
                    long? nextInvoiceNumber = issued.Count > 0 ? issued.Max(i => i.Body.InvoiceNumber) + 1 : null;
                    return Results.Json(new { invoices, nextInvoiceNumber },
                        new JsonSerializerOptions(Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
                }
            });

            app.MapPost("/v4/invoice-search", (HttpRequest request, InvoiceSearchBody search) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    return Results.Ok(state.Invoices
                        .Where(i => i.ClientId == client.ClientId)
                        .Where(i => string.IsNullOrWhiteSpace(search.Vin) || i.Body.Vin.Contains(search.Vin.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Where(i => search.InvoiceNumber == null || i.Body.InvoiceNumber == search.InvoiceNumber)
                        .Where(i => search.StartDate == null || InvoiceDay(i) >= search.StartDate.Value.Date)
                        .Where(i => search.EndDate == null || InvoiceDay(i) <= search.EndDate.Value.Date)
                        .Select(i => InvoiceRow(state, i))
                        .ToList());
                }
            });

            app.MapPost("/v4/invoice-void", (HttpRequest request, InvoiceVoidBody voiding) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    var stored = state.Invoices.FirstOrDefault(i => i.Id == voiding.Id && i.ClientId == client.ClientId);
                    if (stored == null)
                        return Results.Text($"Invoice {voiding.Id} was not found.", statusCode: 404);
                    if (stored.Voided)
                        return Results.Text($"Invoice {stored.Body.InvoiceNumber} is already voided.", statusCode: 409);
                    stored.Voided = true;
                    if (voiding.ReturnQty && PartOf(state, stored.Body.InventoryId) is { } part)
                        part.Qty += stored.ReducedQty;
                    return Results.Text("success");
                }
            });

            app.MapPost("/v5/support-cases", async (HttpRequest request) =>
            {
                if (Caller(request) is not { } client) return Denied();
                var form = await request.ReadFormAsync();
                if (string.IsNullOrWhiteSpace(form["details"]))
                    return Results.Text("Please describe the problem.", statusCode: 400);
                var supportCase = new SupportCase
                {
                    Id = state.NextId(),
                    ClientId = client.ClientId,
                    IncidentStart = DateTime.Parse(form["incidentStart"].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    IncidentEnd = DateTime.Parse(form["incidentEnd"].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    Details = form["details"].ToString(),
                    CreatedAt = DateTime.Now,
                    Attachments = form.Files.Select(f => new SupportAttachment("client", f.FileName, f.ContentType, f.Length)).ToList()
                };
                lock (state.Sync)
                {
                    state.SupportCases.Add(supportCase);
                }
                return Results.Ok(new { supportCase.Id });
            });

            app.MapGet("/v5/support-cases", (HttpRequest request) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    return Results.Ok(state.SupportCases.Where(c => c.ClientId == client.ClientId)
                        .Select(c => new { c.Id, c.IncidentStart, c.IncidentEnd, c.Status, c.CreatedAt }).ToList());
                }
            });

            app.MapGet("/v5/support-cases/{id:long}", (HttpRequest request, long id) =>
            {
                if (Caller(request) is not { } client) return Denied();
                lock (state.Sync)
                {
                    var supportCase = state.SupportCases.FirstOrDefault(c => c.Id == id && c.ClientId == client.ClientId);
                    return supportCase == null ? Results.Text($"Support request {id} was not found.", statusCode: 404) : Results.Ok(supportCase);
                }
            });

            // SQS's JSON protocol, as AWSSDK.SQS speaks it: the operation is named in X-Amz-Target.
            app.MapPost("/", async (HttpRequest request) =>
            {
                using var json = await JsonDocument.ParseAsync(request.Body);
                var body = json.RootElement;
                var queueUrl = body.GetProperty("QueueUrl").GetString() ?? "";
                var clientId = queueUrl[(queueUrl.LastIndexOf("/inventory-", StringComparison.Ordinal) + "/inventory-".Length)..];
                // Only the access key id is read from the Authorization header, and the signature
                // is never checked. SQS instead rejects a request whose Signature Version 4
                // signature does not match the key's secret.
                var accessKeyId = Regex.Match(request.Headers.Authorization.ToString(), "Credential=([^/]+)/").Groups[1].Value;
                lock (state.Sync)
                {
                    if (!state.AccessKeys.TryGetValue(accessKeyId, out var owner) || owner != clientId)
                        return AmzJson(new { __type = "com.amazonaws.sqs#InvalidClientTokenId", message = "The access key is not valid for this queue." }, 401);
                }

                // Only ReceiveMessage and DeleteMessage are served here. Every other SQS
                // operation, SendMessage or ChangeMessageVisibility among them, gets a 400.
                switch (request.Headers["X-Amz-Target"].ToString())
                {
                    case "AmazonSQS.ReceiveMessage":
                        // Any count is taken as given, where SQS accepts only 1 to 10 and rejects
                        // other values. The default of one matches SQS.
                        var max = body.TryGetProperty("MaxNumberOfMessages", out var maxProp) ? maxProp.GetInt32() : 1;
                        // Any wait is taken as given, where SQS allows at most 20 seconds.
                        var deadline = DateTime.UtcNow.AddSeconds(body.TryGetProperty("WaitTimeSeconds", out var waitProp) ? waitProp.GetInt32() : 0);
                        while (true)
                        {
                            List<QueuedMessage> taken;
                            lock (state.Sync)
                            {
                                var now = DateTime.UtcNow;
                                taken = Queue(state, clientId).Where(m => m.VisibleAt <= now).Take(max).ToList();
                                foreach (var message in taken)
                                {
                                    // Held back until deleted or until the visibility time passes.
                                    message.ReceiptHandle = RandomNumberGenerator.GetHexString(32);
                                    // The hiding time is always 30 seconds, SQS's default. A
                                    // VisibilityTimeout in the request is ignored here, while SQS
                                    // honours it.
                                    message.VisibleAt = now.AddSeconds(30);
                                }
                            }
                            if (taken.Count > 0 || DateTime.UtcNow >= deadline)
                                return AmzJson(new { Messages = taken.Select(m => new { m.MessageId, m.ReceiptHandle, MD5OfBody = Md5Hex(m.Body), m.Body }) });
                            await Task.Delay(200, request.HttpContext.RequestAborted);
                        }
                    case "AmazonSQS.DeleteMessage":
                        var receiptHandle = body.GetProperty("ReceiptHandle").GetString();
                        lock (state.Sync)
                        {
                            Queue(state, clientId).RemoveAll(m => m.ReceiptHandle == receiptHandle);
                        }
                        return AmzJson(new { });
                    default:
                        return AmzJson(new { __type = "com.amazonaws.sqs#UnsupportedOperation", message = "Not served by the stand-in." }, 400);
                }
            });

            return app;
        }

        /// <summary>
        /// For each estimate line, the stocked inventory parts with the line's clean part number,
        /// in the portal's match shape: parts by line number, the part-number mapping and the
        /// owning clients.
        /// </summary>
        private static (string Json, int MatchedCount) MatchParts(PortalState state, List<LineBody> lines)
        {
            var parts = new Dictionary<string, object>();
            var pnMapping = new Dictionary<string, object>();
            var clients = new Dictionary<string, object>();
            int matchedCount = 0;
            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l.CleanPn)))
            {
                var found = state.Seed.Parts
                    .Where(p => p.Qty > 0 && string.Equals(p.CleanPn, line.CleanPn, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (found.Count == 0) continue;

                matchedCount += found.Count;
                parts[line.LineNumber.ToString()] = new
                {
                    lineNumber = line.LineNumber,
                    matchResult = found.Select(p => new
                    {
                        p.InventoryId, p.PnId, p.ClientId, p.Qty, p.ListPrice, p.Cost, p.InventorySource,
                        p.PartsNames, p.PartsNumber, p.CleanPn, altNumbers = Array.Empty<string>(), type = line.Type ?? "", p.Location
                    }),
                    vendorParts = Array.Empty<object>()
                };
                foreach (var part in found)
                {
                    pnMapping[part.CleanPn] = new { id = part.PnId, pn = part.PartsNumber, pkpn = part.CleanPn, make = part.Make };
                    var owner = state.Seed.Clients.First(c => c.ClientId == part.ClientId);
                    clients[owner.ClientId] = new { owner.ClientName, owner.ContactPerson, owner.ContactNumber };
                }
            }
            var json = JsonSerializer.Serialize(new { clients, parts, pnMapping, directInvoice = state.Seed.DirectInvoice }, Web);
            return (json, matchedCount);
        }

        private static void QueueMatchNotification(PortalState state, Upload upload)
        {
            var body = JsonSerializer.Serialize(new
            {
                eventType = "INVENTORY_MATCH_FOUND",
                uploadId = upload.Id,
                estimateFile = upload.FileName,
                upload.Vin, upload.Year, upload.Make, upload.Model,
                matchedPartsCount = upload.MatchedPartsCount,
                createdAt = new DateTimeOffset(upload.CreatedAt),
                updatedAt = new DateTimeOffset(upload.CreatedAt)
            }, Web);
            Queue(state, upload.ClientId).Add(new QueuedMessage { Body = body, VisibleAt = DateTime.UtcNow });
        }

        private static List<QueuedMessage> Queue(PortalState state, string clientId)
        {
            if (!state.Queues.TryGetValue(clientId, out var queue))
                state.Queues[clientId] = queue = new List<QueuedMessage>();
            return queue;
        }

        // The caller's bill-to/ship-to and suppliers; a client with none seeded starts with none.
        private static JsonObject Preference(PortalState state, string clientId)
        {
            if (!state.Seed.InvoicePreferences.TryGetValue(clientId, out var preference))
                state.Seed.InvoicePreferences[clientId] = preference = new JsonObject
                {
                    ["client"] = new JsonObject { ["clientId"] = clientId },
                    ["suppliers"] = new JsonArray()
                };
            return preference;
        }

        private static InventoryPart? PartOf(PortalState state, long? inventoryId) =>
            state.Seed.Parts.FirstOrDefault(p => p.InventoryId == inventoryId);

        // The window sends the invoice date as yyyy-MM-ddTHH:mm:ss; the search filters on its day.
        private static DateTime? InvoiceDay(StoredInvoice invoice) =>
            DateTime.TryParse(invoice.Body.InvoiceDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.Date : null;

        // An issued invoice in the program's Invoice wire names; the part fills what the issue
        // request does not carry.
        private static object InvoiceRow(PortalState state, StoredInvoice i)
        {
            var part = PartOf(state, i.Body.InventoryId);
            return new
            {
                i.Id, pnId = part?.PnId, i.Body.InventoryId, i.Body.InvoiceNumber, i.Body.Vin, i.Body.EmsFileName,
                i.Body.Description, partsNumber = i.Body.PartsNumber.Length > 0 ? i.Body.PartsNumber : part?.PartsNumber ?? "",
                i.Body.InvoicePreference, i.Body.Qty, i.Body.Price, i.Body.InvoiceDate,
                taxes = i.Body.Taxes ?? new List<TaxLine>(), i.ReducedQty, voided = i.Voided
            };
        }

        private static object Summary(Upload u) => new
        {
            u.Id, estimateFile = u.FileName, u.Vin, u.Year, u.Make, u.Model,
            matchedPartsCount = u.MatchedPartsCount, isMatchFound = u.MatchedPartsCount > 0
        };

        private static IResult AmzJson(object body, int statusCode = 200) =>
            Results.Text(JsonSerializer.Serialize(body), "application/x-amz-json-1.0", Encoding.UTF8, statusCode);

        // SQS clients check each message against this digest.
        private static string Md5Hex(string text) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
