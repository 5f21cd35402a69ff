/*
 * Defines the JSON shapes of a parts match answer and of the inventory login. EmsPartsMatchDto is
 * the root: it holds string-keyed dictionaries of clients, vendors, per-line results and lookup
 * mappings. Each PartsMatchPartsInfo pairs the in-house MatchingPartsInfo entries with the
 * VendorPartsInfo candidates for one line. Every JSON name is fixed by attribute except on the two
 * login classes, which bind under their C# names. Strings and collections start empty, so a reply
 * that leaves a field out still yields a usable object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InventoryService.Models
{
    /// <summary>
    /// Links a part number (Pn) with its Pkpn and make; Id is nullable and stays null when the JSON
    /// omits it.
    /// </summary>
    public class PkPnDto
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("pn")]
        public string Pn { get; set; } = string.Empty;

        [JsonPropertyName("pkpn")]
        public string Pkpn { get; set; } = string.Empty;

        [JsonPropertyName("make")]
        public string Make { get; set; } = string.Empty;
    }

    public class PartsMatchClientInfo
    {
        [JsonPropertyName("clientName")]
        public string ClientName { get; set; } = string.Empty;

        [JsonPropertyName("contactPerson")]
        public string ContactPerson { get; set; } = string.Empty;

        [JsonPropertyName("contactNumber")]
        public string ContactNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// VendorId is nullable, unlike the string fields, which start empty rather than null.
    /// </summary>
    public class PartsMatchVendorInfo
    {
        [JsonPropertyName("vendorId")]
        public int? VendorId { get; set; }

        [JsonPropertyName("vendorName")]
        public string VendorName { get; set; } = string.Empty;

        [JsonPropertyName("contactPerson")]
        public string ContactPerson { get; set; } = string.Empty;

        [JsonPropertyName("contactNumber")]
        public string ContactNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// One in-house match for a line. InventoryId, PnId, Qty, ListPrice and Cost are nullable, so
    /// readers must tell a missing value apart from zero.
    /// </summary>
    public class MatchingPartsInfo
    {
        [JsonPropertyName("inventoryId")]
        public long? InventoryId { get; set; }

        [JsonPropertyName("pnId")]
        public long? PnId { get; set; }

        [JsonPropertyName("clientId")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("qty")]
        public int? Qty { get; set; }

        [JsonPropertyName("listPrice")]
        public double? ListPrice { get; set; }

        [JsonPropertyName("cost")]
        public double? Cost { get; set; }

        [JsonPropertyName("inventorySource")]
        public string? InventorySource { get; set; }

        /// <summary>
        /// The lists start empty, but an explicit null in the JSON replaces them with null, so
        /// readers still need a null check.
        /// </summary>
        [JsonPropertyName("partsNames")]
        public List<string> PartsNames { get; set; } = new List<string>();

        [JsonPropertyName("partsNumber")]
        public string PartsNumber { get; set; } = string.Empty;

        [JsonPropertyName("cleanPn")]
        public string CleanPn { get; set; } = string.Empty;

        [JsonPropertyName("altNumbers")]
        public List<string> AltNumbers { get; set; } = new List<string>();

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("location")]
        public string Location { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has the same fields as MatchingPartsInfo plus VendorId, and lacks ClientId. The two types
    /// share no base class, so a field added to one has to be added to the other by hand.
    /// </summary>
    public class VendorPartsInfo
    {
        [JsonPropertyName("inventoryId")]
        public long? InventoryId { get; set; }

        [JsonPropertyName("vendorId")]
        public int? VendorId { get; set; }

        [JsonPropertyName("pnId")]
        public long? PnId { get; set; }

        [JsonPropertyName("qty")]
        public int? Qty { get; set; }

        [JsonPropertyName("listPrice")]
        public double? ListPrice { get; set; }

        [JsonPropertyName("cost")]
        public double? Cost { get; set; }

        [JsonPropertyName("inventorySource")]
        public string? InventorySource { get; set; }

        [JsonPropertyName("partsNames")]
        public List<string> PartsNames { get; set; } = new List<string>();

        [JsonPropertyName("partsNumber")]
        public string PartsNumber { get; set; } = string.Empty;

        [JsonPropertyName("cleanPn")]
        public string CleanPn { get; set; } = string.Empty;

        [JsonPropertyName("altNumbers")]
        public List<string> AltNumbers { get; set; } = new List<string>();

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("location")]
        public string Location { get; set; } = string.Empty;
    }

    /// <summary>
    /// LineNumber is a plain int, so a missing value deserializes as 0; MatchResult and VendorParts
    /// are separate lists, and either may be empty.
    /// </summary>
    public class PartsMatchPartsInfo
    {
        [JsonPropertyName("lineNumber")]
        public int LineNumber { get; set; }

        [JsonPropertyName("matchResult")]
        public List<MatchingPartsInfo> MatchResult { get; set; } = new List<MatchingPartsInfo>();

        [JsonPropertyName("vendorParts")]
        public List<VendorPartsInfo> VendorParts { get; set; } = new List<VendorPartsInfo>();
    }

    public class EmsPartsMatchDto
    {
        /// <summary>
        /// System.Text.Json writes each dictionary here as a JSON object whose property names are
        /// the keys, so a key can appear only once.
        /// </summary>
        [JsonPropertyName("clients")]
        public Dictionary<string, PartsMatchClientInfo> Clients { get; set; } = new Dictionary<string, PartsMatchClientInfo>();

        [JsonPropertyName("vendors")]
        public Dictionary<string, PartsMatchVendorInfo> Vendors { get; set; } = new Dictionary<string, PartsMatchVendorInfo>();

        [JsonPropertyName("parts")]
        public Dictionary<string, PartsMatchPartsInfo> Parts { get; set; } = new Dictionary<string, PartsMatchPartsInfo>();

        [JsonPropertyName("pnMapping")]
        public Dictionary<string, PkPnDto> PnMapping { get; set; } = new Dictionary<string, PkPnDto>();

        /// <summary>
        /// The values are non-nullable doubles, so a JSON null there fails deserialization; a key
        /// that is absent means no mapping, not a price of zero.
        /// </summary>
        [JsonPropertyName("amPriceMapping")]
        public Dictionary<string, double> AmPriceMapping { get; set; } = new Dictionary<string, double>();

        [JsonPropertyName("pnAltMapping")]
        public Dictionary<string, string> PnAltMapping { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("newParts")]
        public List<int> NewParts { get; set; } = new List<int>();

        /// <summary>
        /// Each key maps to a list of long values, and that list may be empty.
        /// </summary>
        [JsonPropertyName("inventoryWithPicture")]
        public Dictionary<string, List<long>> InventoryWithPicture { get; set; } = new Dictionary<string, List<long>>();

        /// <summary>
        /// Starts as "CLIENT" and keeps that value when the JSON omits the field; it is a free
        /// string, so this type accepts any other value unchecked.
        /// </summary>
        [JsonPropertyName("allowChangePrice")]
        public string AllowChangePrice { get; set; } = "CLIENT";

        [JsonPropertyName("directInvoice")]
        public List<string> DirectInvoice { get; set; } = new List<string>();
    }

    /// <summary>
    /// Has no JsonPropertyName attributes, so it binds under the names ClientId and
    /// InventoryBackScanDays. InventoryBackScanDays is a plain int and reads 0 when the JSON leaves
    /// it out.
    /// </summary>
    public class InventoryLoginResponse
    {
        public string? ClientId { get; set; }
        public int InventoryBackScanDays { get; set; }
    }

    /// <summary>
    /// The login body. Like the response, it has no JsonPropertyName attributes: the server reads
    /// ClientId and ClientSecret by these names.
    /// </summary>
    public class InventoryLoginRequest
    {
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        /// <summary>
        /// Workstation and MachineId start empty and are sent as empty strings if never set.
        /// </summary>
        public string Workstation { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
    }
}
