/*
 * Adds a required description column to ems_inventory_result_parts and records the model after
 * that change. By migration id this is the first step. It creates no tables, so
 * ems_inventory_result and ems_inventory_result_parts must both exist before Up runs. The snapshot
 * in BuildTargetModel shows results and parts without the price, source and tracking columns that
 * later migrations add.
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
    [Migration("20260419175828_InitialRestore")]
    public class InitialRestore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL with an empty-string default, so parts already stored get ""
            // as their description. That keeps them valid under the constraint and matches the
            // required Description property in the snapshot.
            migrationBuilder.AddColumn<string>(
                name: "description",
                table: "ems_inventory_result_parts",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes only the column that Up added, so the stored results and parts stay.
            migrationBuilder.DropColumn(
                name: "description",
                table: "ems_inventory_result_parts");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10");

            modelBuilder.Entity("InventoryService.Models.EmsInventoryResult", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    // All six string columns of a result are required, so the database rejects a
                    // save where any of them is null.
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

                    // Year is kept as TEXT, so its value is stored exactly as given, with no
                    // numeric conversion.
                    b.Property<string>("Year")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("year");

                    b.HasKey("Id");

                    b.HasIndex("EstimateFile");

                    b.HasIndex("UpdatedAt");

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

                    // EmsInventoryResultId has no IsRequired because a long cannot be null. The
                    // relationship configured below makes this column the foreign key to
                    // ems_inventory_result.
                    b.Property<long>("EmsInventoryResultId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ems_inventory_result_id");

                    b.Property<string>("PartsNumber")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("parts_number");

                    b.HasKey("Id");

                    b.HasIndex("EmsInventoryResultId");

                    // PartsNumber has its own index, separate from the per-result index on
                    // EmsInventoryResultId.
                    b.HasIndex("PartsNumber");

                    b.ToTable("ems_inventory_result_parts");
                });

            modelBuilder.Entity("InventoryService.Models.EmsInventoryResultPart", b =>
                {
                    // Deleting a result cascades to all of its parts.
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
