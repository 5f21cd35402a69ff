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
