/*
 * Adds four tracking columns to ems_inventory_result: an error message, match-found and success
 * flags, and the upload payload. Down drops them again. Every new column is NOT NULL with a
 * default, so rows stored before this migration get an empty string or false rather than violating
 * the constraint. BuildTargetModel gives the full model after Up, including the price and source
 * part columns from AddPriceAndSource. This is the last migration by id, so it runs after that
 * one.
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
    [Migration("20260503163458_AddTrackingFields")]
    public class AddTrackingFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing results get an empty string here, so older rows read back as having no
            // error message rather than null.
            migrationBuilder.AddColumn<string>(
                name: "error_message",
                table: "ems_inventory_result",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Booleans are stored as INTEGER, and the default false becomes 0. Every result stored
            // earlier therefore reads as no match found.
            migrationBuilder.AddColumn<bool>(
                name: "is_match_found",
                table: "ems_inventory_result",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Older rows likewise read as not successful. A result stored before this step cannot
            // be told apart from a failed one by this column alone.
            migrationBuilder.AddColumn<bool>(
                name: "is_success",
                table: "ems_inventory_result",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Rows that predate this column get an empty payload.
            migrationBuilder.AddColumn<string>(
                name: "upload_payload",
                table: "ems_inventory_result",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the four columns in the same order Up added them. Any error messages,
            // flags and payloads stored since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "error_message",
                table: "ems_inventory_result");

            migrationBuilder.DropColumn(
                name: "is_match_found",
                table: "ems_inventory_result");

            migrationBuilder.DropColumn(
                name: "is_success",
                table: "ems_inventory_result");

            migrationBuilder.DropColumn(
                name: "upload_payload",
                table: "ems_inventory_result");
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

                    b.Property<string>("Detail")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("detail");

                    // IsRequired matches the NOT NULL column from Up, so the database rejects a
                    // null ErrorMessage on save.
                    b.Property<string>("ErrorMessage")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    b.Property<string>("EstimateFile")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("estimate_file");

                    // There is no IsRequired here because bool is a value type and cannot be null
                    // anyway.
                    b.Property<bool>("IsMatchFound")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_match_found");

                    b.Property<bool>("IsSuccess")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_success");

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

                    b.Property<string>("UploadPayload")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("upload_payload");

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

                    // This index is not unique, so several results may share the same estimate
                    // file and VIN.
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

                    // Price and Source carry over unchanged from AddPriceAndSource and stay
                    // nullable, so the part entity here matches the snapshot there.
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
                    // The relationship is unchanged: each part has a required link to one result
                    // and is deleted along with it.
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
