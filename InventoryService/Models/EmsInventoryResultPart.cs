/*
 * Entity Framework entity for the ems_inventory_result_parts table. Each row holds a part number,
 * price, source and description, and is tied to its parent EmsInventoryResult through
 * EmsInventoryResultId. PnId and InventoryId are NotMapped, so they are neither saved to nor
 * loaded from this table.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace InventoryService.Models
{
    [Table("ems_inventory_result_parts")]
    public class EmsInventoryResultPart
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public long Id { get; set; }

        [Column("ems_inventory_result_id")]
        public long EmsInventoryResultId { get; set; }

        /// <summary>
        /// These two values live only in memory; after a reload from the database they come back
        /// null.
        /// </summary>
        [NotMapped]
        public long? PnId { get; set; }

        [NotMapped]
        public long? InventoryId { get; set; }

        [Column("parts_number")]
        public string PartsNumber { get; set; } = string.Empty;

        [Column("price")]
        public double? Price { get; set; }

        [Column("source")]
        public string? Source { get; set; }

        [Column("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The ForeignKey attribute binds this navigation to EmsInventoryResultId, so both must
        /// refer to the same parent row.
        /// </summary>
        [ForeignKey("EmsInventoryResultId")]
        public virtual EmsInventoryResult EmsInventoryResult { get; set; }
    }
}
