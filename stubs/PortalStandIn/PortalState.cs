// Stand-in for the vendor's portal/API server: its in-memory data, seeded from seed.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PortalStandIn;

public sealed class Client
{
    public string ClientId { get; set; } = "";
    public string ClientKey { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string ContactNumber { get; set; } = "";
    public int InventoryBackScanDays { get; set; }
}

public sealed class InventoryPart
{
    public long InventoryId { get; set; }
    public long PnId { get; set; }
    public string PartsNumber { get; set; } = "";
    public string CleanPn { get; set; } = "";
    public List<string> PartsNames { get; set; } = new();
    public string Make { get; set; } = "";
    public int Qty { get; set; }
    public double ListPrice { get; set; }
    public double Cost { get; set; }
    public string Location { get; set; } = "";
    public string InventorySource { get; set; } = "";
    public string ClientId { get; set; } = "";
}

public sealed class Seed
{
    public List<Client> Clients { get; set; } = new();
    public List<InventoryPart> Parts { get; set; } = new();
    public List<string> DirectInvoice { get; set; } = new();
    public Dictionary<string, JsonObject> InvoicePreferences { get; set; } = new();
    public JsonArray Taxes { get; set; } = new();
}

/// <summary>An estimate upload as the portal records it.</summary>
public sealed class Upload
{
    public long Id { get; set; }
    public string ClientId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string LastModified { get; set; } = "";
    public string Year { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Vin { get; set; } = "";
    public string Payload { get; set; } = "";
    public string MatchJson { get; set; } = "";
    public int MatchedPartsCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class StoredInvoice
{
    public long Id { get; set; }
    public string ClientId { get; set; } = "";
    public InvoiceBody Body { get; set; } = new();
    /// <summary>What the issue took off the part's stock; a void with returnQty puts it back.</summary>
    public int ReducedQty { get; set; }
    public bool Voided { get; set; }
}

public sealed class SupportCase
{
    public long Id { get; set; }
    public string ClientId { get; set; } = "";
    public DateTime IncidentStart { get; set; }
    public DateTime IncidentEnd { get; set; }
    public string Details { get; set; } = "";
    public string Status { get; set; } = "Open";
    public DateTime CreatedAt { get; set; }
    public List<SupportAttachment> Attachments { get; set; } = new();
}

public sealed record SupportAttachment(string Role, string FileName, string ContentType, long ByteSize);

/// <summary>A message on a client's queue; hidden from receivers until VisibleAt.</summary>
public sealed class QueuedMessage
{
    public string MessageId { get; } = Guid.NewGuid().ToString();
    public string Body { get; init; } = "";
    public string? ReceiptHandle { get; set; }
    public DateTime VisibleAt { get; set; }
}

public sealed class PortalState
{
    private long _nextId = 1000;

    public PortalState(Seed seed)
    {
        Seed = seed;
    }

    public Seed Seed { get; }
    public object Sync { get; } = new();
    public List<Upload> Uploads { get; } = new();
    public List<StoredInvoice> Invoices { get; } = new();
    public List<SupportCase> SupportCases { get; } = new();
    public Dictionary<string, List<QueuedMessage>> Queues { get; } = new();
    /// <summary>Queue access keys handed out at registration, with the client each belongs to.</summary>
    public Dictionary<string, string> AccessKeys { get; } = new();
    /// <summary>Web tokens handed out for the portal's login page, with the client each belongs to.</summary>
    public Dictionary<string, string> WebTokens { get; } = new();

    public long NextId() => Interlocked.Increment(ref _nextId);

    public static PortalState Load(string path) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException($"{path} holds no seed data."));

    public Client? FindClient(string? clientId, string? clientKey) =>
        Seed.Clients.FirstOrDefault(c => c.ClientId == clientId && c.ClientKey == clientKey);
}
