/*
 * Carries one estimate to and from JSON. EmsVehicleDto holds the vehicle and claim fields, the
 * search settings and the list of PartsItemDto lines. VehicleHeader holds the same vehicle and
 * claim values as plain properties with no JSON names. Several flags start with non-default
 * values, so leaving them out of the JSON is not the same as sending false or zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InventoryService.Models
{
    public class EmsVehicleDto
    {
        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = string.Empty;

        [JsonPropertyName("year")]
        public string Year { get; set; } = string.Empty;

        [JsonPropertyName("make")]
        public string Make { get; set; } = string.Empty;

        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("vin")]
        public string Vin { get; set; } = string.Empty;

        [JsonPropertyName("insurer")]
        public string Insurer { get; set; } = string.Empty;

        [JsonPropertyName("claimNumber")]
        public string ClaimNumber { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, unlike the other string fields; null means no date was given.
        /// </summary>
        [JsonPropertyName("emsDate")]
        public string? EmsDate { get; set; }

        [JsonPropertyName("skipVendorParts")]
        public bool SkipVendorParts { get; set; }

        /// <summary>
        /// Defaults to true, as do AllowDuplicate and IsActive, so a JSON body must send false
        /// explicitly to turn any of them off.
        /// </summary>
        [JsonPropertyName("doSearch")]
        public bool DoSearch { get; set; } = true;

        [JsonPropertyName("fromTask")]
        public bool FromTask { get; set; }

        /// <summary>
        /// Defaults to 6 when the JSON omits it; this type sets no range on it.
        /// </summary>
        [JsonPropertyName("searchScope")]
        public int SearchScope { get; set; } = 6;

        [JsonPropertyName("allowDuplicate")]
        public bool AllowDuplicate { get; set; } = true;

        /// <summary>
        /// Set from the local clock each time an instance is created, as text with whole seconds
        /// and no time zone. Deserializing JSON that lacks lastModified therefore stamps the object
        /// with the moment it was read.
        /// </summary>
        [JsonPropertyName("lastModified")]
        public string LastModified { get; set; } = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; } = true;

        [JsonPropertyName("notificationEmails")]
        public List<string> NotificationEmails { get; set; } = new List<string>();

        /// <summary>
        /// Starts empty; an explicit null in the JSON leaves it null instead.
        /// </summary>
        [JsonPropertyName("partsItemList")]
        public List<PartsItemDto> PartsItemList { get; set; } = new List<PartsItemDto>();
    }

    /// <summary>
    /// One estimate line as read from the .LIN file. Price stays null when the file gives none.
    /// </summary>
    public class PartsItemDto
    {
        [JsonPropertyName("lineNumber")]
        public int LineNumber { get; set; }

        /// <summary>
        /// A plain int, so a missing qty reads as 0 rather than null, unlike Price below.
        /// </summary>
        [JsonPropertyName("qty")]
        public int Qty { get; set; }

        [JsonPropertyName("desc")]
        public string Desc { get; set; } = string.Empty;

        [JsonPropertyName("partsNum")]
        public string PartsNum { get; set; } = string.Empty;

        [JsonPropertyName("cleanPn")]
        public string CleanPn { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("price")]
        public double? Price { get; set; }
    }

    /// <summary>
    /// Vehicle and claim details of one estimate, read from its .VEH and .AD1 files. Every field
    /// stays empty when its file or value is missing.
    /// </summary>
    public class VehicleHeader
    {
        public string Year { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Vin { get; set; } = string.Empty;
        public string Insurer { get; set; } = string.Empty;
        public string ClaimNumber { get; set; } = string.Empty;
    }
}
