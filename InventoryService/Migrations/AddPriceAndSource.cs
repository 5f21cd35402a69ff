/*
 * Adds the nullable price and source columns to ems_inventory_result_parts, and Down removes them
 * again. Up and Down mirror each other column for column. BuildTargetModel records the entity
 * model as it stands once Up has run: results with their parts, linked by a required foreign key
 * with cascade delete. EF Core orders migrations by the id in the Migration attribute, so this
 * step runs after InitialRestore and before AddTrackingFields. It expects the parts table to exist
 * already.
 */
using System;
using InventoryService.Data;
using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Infrastructure;

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace InventoryService.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(InventoryContext))]
    [Migration("20260430040000_AddPriceAndSource")]
    public class AddPriceAndSource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so rows already in the table get NULL.
            // Those rows read back with a null Price, not zero.
            migrationBuilder.AddColumn<double>(
                name: "price",
                table: "ems_inventory_result_parts",
                type: "REAL",
                nullable: true);

            // Existing parts also get NULL here, and nothing in this step fills in a source for
            // rows stored before it.
            migrationBuilder.AddColumn<string>(
                name: "source",
                table: "ems_inventory_result_parts",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards every stored price and source. Running Up again brings
            // the columns back, but only as NULL.
            migrationBuilder.DropColumn(
                name: "price",
                table: "ems_inventory_result_parts");

            migrationBuilder.DropColumn(
                name: "source",
                table: "ems_inventory_result_parts");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            // The results entity in this snapshot has no tracking columns yet; AddTrackingFields
            // adds them.
            modelBuilder.Entity("InventoryService.Models.EmsInventoryResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Detail")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("detail");

                    b.Property<string>("EstimateFile")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("estimate_file");

                    b.Property<string>("Make")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("make");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("model");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("Vin")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("vin");

                    b.Property<string>("Year")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("year");

                    b.HasKey("Id");

                    b.HasIndex("EstimateFile");

                    b.HasIndex("UpdatedAt");

                    // The composite index lets the database find rows by estimate file and VIN
                    // together. The single-column EstimateFile and UpdatedAt indexes cover each of
                    // those columns on its own. None of the three is unique.
                    b.HasIndex("EstimateFile", "Vin");

                    b.ToTable("ems_inventory_result");
                });

            modelBuilder.Entity("InventoryService.Models.EmsInventoryResultPart", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<long>("EmsInventoryResultId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ems_inventory_result_id");

                    b.Property<string>("PartsNumber")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("parts_number");

                    // double? maps to the nullable REAL column added in Up, which keeps the
                    // snapshot in step with the schema.
                    b.Property<double?>("Price")
                        .HasColumnType("REAL")
                        .HasColumnName("price");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.HasKey("Id");

                    b.HasIndex("EmsInventoryResultId");

                    b.HasIndex("PartsNumber");

                    b.ToTable("ems_inventory_result_parts");
                });

            modelBuilder.Entity("InventoryService.Models.EmsInventoryResultPart", b =>
                {
                    // Each part must belong to exactly one result, and deleting a result deletes
                    // its parts through the cascade. The two Navigation calls expose the link from
                    // both sides, as EmsInventoryResult and Parts.
                    b.HasOne("InventoryService.Models.EmsInventoryResult", "EmsInventoryResult")
                        .WithMany("Parts")
                        .HasForeignKey("EmsInventoryResultId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("EmsInventoryResult");
                });

            modelBuilder.Entity("InventoryService.Models.EmsInventoryResult", b =>
                {
                    b.Navigation("Parts");
                });
#pragma warning restore 612, 618
        }
    }
}
