/*
 * Plain data types for support cases. A summary holds the case's core fields, a detail extends it
 * with text and attachments, and an attachment formats its byte count through Size.
 */
using System;
using System.Collections.Generic;

namespace InventoryService.Models
{
    public class SupportCaseSummary
    {
        public long Id { get; set; }
        public DateTime IncidentStart { get; set; }
        public DateTime IncidentEnd { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public sealed class SupportCaseDetail : SupportCaseSummary
    {
        public string Details { get; set; } = string.Empty;
        public List<SupportCaseAttachment> Attachments { get; set; } = new();
    }

    public sealed class SupportCaseAttachment
    {
        public string Role { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public long ByteSize { get; set; }
        /// <summary>
        /// Below 1 MiB the size shows in KB, otherwise in MB, with one decimal. For example, 512
        /// gives 0.5 KB, 1572864 gives 1.5 MB, and 1048575 rounds up to 1024.0 KB.
        /// </summary>
        public string Size => ByteSize < 1024L * 1024L
            ? $"{ByteSize / 1024.0:F1} KB"
            : $"{ByteSize / 1024.0 / 1024.0:F1} MB";
    }
}
