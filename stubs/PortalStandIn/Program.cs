// Stand-in for the vendor's portal/API server and the SQS queue it sends match notifications on,
// which cannot be had here. An in-memory minimal API, seeded from seed.json, serving just the
// routes that the program's non-UI code calls. Every route checks the caller against the seeded
// clients (pk-client-id/client-key headers, the login body, or a queue access key from the
// registration) and answers 401 otherwise. Start it with
//   dotnet run --project stubs/PortalStandIn -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PortalStandIn;

PortalApp.Create(args).Run();

namespace PortalStandIn
{
    public sealed record LoginBody(string? ClientId, string? ClientSecret);
    public sealed record LineBody(int LineNumber, string? CleanPn, string? Type);
    public sealed record UploadBody(string FileName, string Year, string Make, string Model, string Vin, string LastModified, List<LineBody>? PartsItemList);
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

            app.MapPost(app.Configuration["Api:PkPortalAuthPath"] ?? "/api/service/inventory-service/auth", (LoginBody login) =>
                state.FindClient(login.ClientId, login.ClientSecret) is { } client
                    ? Results.Ok(new { client.ClientId, client.InventoryBackScanDays })
                    : Denied());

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
                return state.Seed.InvoicePreferences.TryGetValue(client.ClientId, out var preference)
                    ? Results.Content(preference.ToJsonString(), "application/json")
                    : Results.Ok(new { client = new { clientId = client.ClientId }, suppliers = Array.Empty<object>() });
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

                    var part = state.Seed.Parts.FirstOrDefault(p => p.InventoryId == invoice.InventoryId);
                    if (invoice.ReduceInventory && part != null)
                        part.Qty = Math.Max(0, part.Qty - invoice.Qty);
                    var stored = new StoredInvoice { Id = state.NextId(), ClientId = client.ClientId, Body = invoice };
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
                var accessKeyId = Regex.Match(request.Headers.Authorization.ToString(), "Credential=([^/]+)/").Groups[1].Value;
                lock (state.Sync)
                {
                    if (!state.AccessKeys.TryGetValue(accessKeyId, out var owner) || owner != clientId)
                        return AmzJson(new { __type = "com.amazonaws.sqs#InvalidClientTokenId", message = "The access key is not valid for this queue." }, 401);
                }

                switch (request.Headers["X-Amz-Target"].ToString())
                {
                    case "AmazonSQS.ReceiveMessage":
                        var max = body.TryGetProperty("MaxNumberOfMessages", out var maxProp) ? maxProp.GetInt32() : 1;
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
