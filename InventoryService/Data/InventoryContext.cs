/*
 * Entity Framework Core context over a SQLite file that stores estimate results and their parts.
 * Initialize must run first: it sets the shared static path that OnConfiguring reads, creates the
 * schema when absent, then upgrades older databases by adding missing columns and indexes with raw
 * SQL, and finally sets WAL journaling and foreign keys. OnModelCreating declares indexes on those
 * same columns and a cascading one-to-many link from result to parts, so new databases get them
 * from the model and existing ones from the runtime updates.
 */
using Microsoft.EntityFrameworkCore;
using InventoryService.Models;
using System;
using System.Data.Common;

namespace InventoryService.Data
{
    public class InventoryContext : DbContext
    {
        /// <summary>
        /// Static, so every context created after Initialize changes it opens the new file.
        /// </summary>
        private static string _dbPath = "inventory.db";
        
        // Expose the current database path
        public static string DatabasePath => _dbPath;

        // Table 1: One row per Estimate file (Header level)
        public DbSet<EmsInventoryResult> EmsInventoryResults { get; set; }
        
        // Table 2: One row per Part found (Child level)
        public DbSet<EmsInventoryResultPart> EmsInventoryResultParts { get; set; }

        public static void Initialize(string path)
        {
            // Must be set before the context below is built, because OnConfiguring reads this
            // field to form the connection string.
            _dbPath = path;
            using (var context = new InventoryContext())
            {
                // Apply missing DDL changes for older databases first.
                // This prevents startup failures like "no such table" after EF model updates.
                context.Database.EnsureCreated();
                // EnsureCreated leaves an existing database untouched, so columns and indexes
                // added to the model later only reach older files through this step.
                ApplyRuntimeSchemaUpdates(context);

                context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
                // Note: Enforce relationships in SQLite
                context.Database.ExecuteSqlRaw("PRAGMA foreign_keys=ON;");
            }
        }

        private static void ApplyRuntimeSchemaUpdates(InventoryContext context)
        {
            var connection = context.Database.GetDbConnection();
            // EnsureColumnExists runs plain ADO.NET commands on this connection, which need it to
            // be open.
            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            // Ensure upload payload column exists in older DBs
            EnsureColumnExists(connection, "ems_inventory_result", "upload_payload", "TEXT NOT NULL DEFAULT ''");
            // SQLite requires a default when adding a NOT NULL column, so existing rows get 0
            // here.
            EnsureColumnExists(connection, "ems_inventory_result", "is_match_found", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumnExists(connection, "ems_inventory_result", "is_success", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumnExists(connection, "ems_inventory_result", "error_message", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(connection, "ems_inventory_result_parts", "price", "REAL NULL");
            EnsureColumnExists(connection, "ems_inventory_result_parts", "source", "TEXT NULL");

            // IF NOT EXISTS lets these statements run harmlessly on every startup.
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ems_inventory_result_updated_at " +
                "ON ems_inventory_result(updated_at);");

            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ems_inventory_result_estimate_file " +
                "ON ems_inventory_result(estimate_file);");

            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ems_inventory_result_estimate_file_vin " +
                "ON ems_inventory_result(estimate_file, vin);");

            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ems_inventory_result_parts_parts_number " +
                "ON ems_inventory_result_parts(parts_number);");

            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ems_inventory_result_parts_result_id " +
                "ON ems_inventory_result_parts(ems_inventory_result_id);");
        }

        private static void EnsureColumnExists(
            DbConnection connection,
            string tableName,
            string columnName,
            string columnDefinition)
        {
            using var infoCmd = connection.CreateCommand();
            infoCmd.CommandText = $"PRAGMA table_info({tableName});";

            using (var reader = infoCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Each table_info row describes one column, and its "name" field holds the
                    // column name.
                    var existingName = reader["name"]?.ToString();

                    if (string.Equals(existingName, columnName, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            using var addCmd = connection.CreateCommand();
            addCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
            addCmd.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Reads the static path at configuration time.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={_dbPath};Foreign Keys=True");
            
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The updated_at index matches the one that ApplyRuntimeSchemaUpdates creates for
            // older databases.
            modelBuilder.Entity<EmsInventoryResult>()
                .HasIndex(e => e.UpdatedAt);
            
            modelBuilder.Entity<EmsInventoryResult>()
                .HasIndex(e => e.EstimateFile);

            modelBuilder.Entity<EmsInventoryResult>()
                .HasIndex(e => new { e.EstimateFile, e.Vin });
            
            // Build relationship
            modelBuilder.Entity<EmsInventoryResult>()
                .HasMany(e => e.Parts)
                .WithOne(p => p.EmsInventoryResult)
                .HasForeignKey(p => p.EmsInventoryResultId)
                .OnDelete(DeleteBehavior.Cascade);

            // High-speed index for searching specific parts across all estimates
            modelBuilder.Entity<EmsInventoryResultPart>()
                .HasIndex(p => p.PartsNumber);

            // Indexes the foreign key used to load a result's parts; deleting a result cascades to
            // these rows.
            modelBuilder.Entity<EmsInventoryResultPart>()
                .HasIndex(p => p.EmsInventoryResultId);
        }
    }
}
