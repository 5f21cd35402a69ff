using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace InventoryService.Models;

// Local history of uploads
[Table("ems_inventory_result")]
public class EmsInventoryResult
{
    /// <summary>
    /// Identity key assigned by the database on insert, so leave it unset for new rows.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public long Id { get; set; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [Column("is_match_found")]
    public bool IsMatchFound { get; set; }

    [Column("is_success")]
    public bool IsSuccess { get; set; }

    [Column("estimate_file")]
    public string EstimateFile { get; set; } = string.Empty;

    [Column("year")]
    public string Year { get; set; } = string.Empty;

    [Column("make")]
    public string Make { get; set; } = string.Empty;

    [Column("model")]
    public string Model { get; set; } = string.Empty;

    [Column("vin")]
    public string Vin { get; set; } = string.Empty;

    [Column("detail")]
    public string Detail { get; set; } = string.Empty;

    [Column("upload_payload")]
    public string UploadPayload { get; set; } = string.Empty;

    [Column("error_message")]
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Virtual so EF Core can lazy-load the parts when lazy-loading proxies are enabled.
    /// </summary>
    public virtual ICollection<EmsInventoryResultPart> Parts { get; set; } = new List<EmsInventoryResultPart>();
}

/// <summary>
/// Filters of a portal search over the uploaded estimates. Blank text filters and null dates are
/// not applied.
/// </summary>
public sealed class InventoryResultSearchRequest
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string Vin { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public bool IncludeNoMatches { get; set; }
    public bool IncludeFailed { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// One uploaded estimate as the portal lists it; Id is the upload's id on the portal.
/// </summary>
public class InventoryResultSummary
{
    public long Id { get; set; }
    public string EstimateFile { get; set; } = string.Empty;
    public string Vin { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int MatchedPartsCount { get; set; }
    public bool IsMatchFound { get; set; }
}

/// <summary>
/// A match notice for one estimate, from the cloud queue or from a local scan. UploadId is 0 for
/// a local one, which knows no portal id.
/// </summary>
public sealed class InventoryMatchNotification
{
    public string EventType { get; set; } = string.Empty;
    public long UploadId { get; set; }
    public string EstimateFile { get; set; } = string.Empty;
    public string Vin { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int MatchedPartsCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
}

/// <summary>
/// What the portal answers to an installation's registration: the queue that carries this
/// client's match notifications, with the region and credentials to read it.
/// </summary>
public sealed class InstallationRegistrationResponse
{
    public string QueueUrl { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string AccessKeyId { get; set; } = string.Empty;
    public string SecretAccessKey { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
}

public sealed class InventoryResultSearchResponse
{
    /// <summary>
    /// Set when the result list was capped, meaning more rows matched than are returned.
    /// </summary>
    public bool Limited { get; set; }
    public List<InventoryResultSummary> Results { get; set; } = [];
}

/// <summary>
/// Adds the large text fields that the summary leaves out. These are returned only when a single
/// result is requested.
/// </summary>
public sealed class InventoryResultDetailResponse : InventoryResultSummary
{
    public string Detail { get; set; } = string.Empty;
    public string UploadPayload { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
