/*
 * Keeps performance samples, alerts and measurement types in a SQLite database and exposes them
 * through an Entity Framework context. The static constructor forces one model build, and
 * OnModelCreating then creates the tables when no schema version is found and rebuilds the
 * reporting views. Each instance constructor opens the connection and adds any missing analytics
 * columns to Measurement. A context made with auto-save runs a timer that saves pending changes
 * while holding a lock on the context, and both save overrides return 0 instead of throwing.
 * Static helpers open a short-lived context per call to run raw SQL, then thin or downsample the
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Tuner.Utils;
using Tuner.Models;

namespace Tuner
{
    internal class LPTDBContext : DbContext
    {
        /// <summary>
        /// Null unless the context was built with autoSaveEnabled.
        /// </summary>
        private readonly Timer saveChangesTimer;

        /// <summary>
        /// Runs before the type is first used. Database.Initialize(false) forces the model build,
        /// and OnModelCreating does its table and view work on the file database during that build.
        /// Disposing the temporary context also closes its connection.
        /// </summary>
        static LPTDBContext()
        {
            using (LPTDBContext context = new LPTDBContext(false, false))
            {
                context.Database.Initialize(false);
            }
        }

        public DbSet<Alert> Alert { get; set; }
        public DbSet<Measurement> Measurement { get; set; }
        public DbSet<MeasurementType> MeasurementType { get; set; }

        /// <summary>
        /// When false, both save overrides return 0 without writing, and tracked changes stay
        /// pending.
        /// </summary>
        public bool IsLoggingEnabled { get; set; }

        public Timer SaveChangesTimer => saveChangesTimer;

        /// <summary>
        /// Builds the path under the user's local application data folder. The folder is created
        /// first because SQLite creates a missing database file but not missing directories.
        /// </summary>
        private static string GetDatabaseConnectionString()
        {
            const string DataSource = "EvritraPerformanceTuner.sqlite";

            String programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\Evritra Performance Tuner");
            Directory.CreateDirectory(programDataPath);
            // Times are stored in UTC; DateTimeKind=Utc reads them back as UTC too, where the
            // default would turn them into local clock values of unspecified kind.
            return $"Data Source={Path.Combine(programDataPath, DataSource)};DateTimeKind=Utc";
        }

        /// <summary>
        /// CreateTables writes this value to SchemaVersion. When GetSchemaVersion returns 0
        /// instead, OnModelCreating creates the tables.
        /// </summary>
        private readonly long _SCHEMA_VERSION = 1;

        /// <summary>
        /// The second base argument makes the context own the connection, so disposing the context
        /// closes it. Each ":memory:" connection is its own empty database and lasts only as long
        /// as that connection.
        /// </summary>
        public LPTDBContext(bool autoSaveEnabled, bool useInMemoryDB = false) : base(new SQLiteConnection(useInMemoryDB ? "Data Source=:memory:" : GetDatabaseConnectionString()), true)
        {
            IsLoggingEnabled = true;
            // Turns off Entity Framework's own initializer, so EF never creates or checks the
            // database; the SQL in this class manages the schema.
            Database.SetInitializer<LPTDBContext>(null);

            // The settings value is both the first delay and the period, so the first save comes
            // one interval after construction.
            if (autoSaveEnabled)
            {
                // set up auto-save timer
                saveChangesTimer = new Timer((o) =>
                {
                    // The timer fires on a thread-pool thread while the owning code may also be
                    // using the context, so the save holds the context's lock, which its adders
                    // take too; saving only when the change tracker reports changes avoids empty
                    // writes every tick.
                    lock (this)
                    {
                        if (ChangeTracker.HasChanges())
                        {
                            SaveChanges();
                        }
                    }
                }, null, Properties.Settings.Default.DBSaveFreq, Properties.Settings.Default.DBSaveFreq);
            }

            // Ensure database is open and add any missing columns
            if (Database.Connection.State == ConnectionState.Closed) Database.Connection.Open();
            // OnModelCreating runs once per process, for the file database; each in-memory
            // database is new and gets its tables and views here.
            if (useInMemoryDB)
            {
                CreateTables();
                CreateOrUpdateViews();
            }
            // This runs on every construction. On a new file database it runs before
            // OnModelCreating has created Measurement, so no columns are listed, and each ALTER is
            // caught and logged; contexts built after that add the columns.
            UpdateDatabaseSchema();
        }
        /// <summary>
        /// Loads system or per-app rows of one measurement type, keeping only rows whose GpuName is
        /// 'N/A' or 'TotalGpuUsage', oldest first, then downsamples them to maxSamples. Each call
        /// opens a new file-database context and disposes it when the query finishes.
        /// </summary>
        public static async Task<List<Measurement>> FetchAndCleanAsync(
      int typeId,
      bool isSystem,
      int maxSamples,
      int limitRows = 0,
      DateTime? startDate = null,
      DateTime? endDate = null)
        {
            using (LPTDBContext tempContext = new LPTDBContext(false))
            {
                var parameters = new List<SQLiteParameter>();

                string sql = @"
                    SELECT  * 
                    FROM Measurement
                    WHERE IsSystem=@sys
                        AND TypeId=@tid
                        AND (GpuName='N/A' or GpuName='TotalGpuUsage')
                    ";
                // Always filter by TypeId and IsSystem
                parameters.Add(new SQLiteParameter("@tid", typeId));
                // IsSystem is stored as 1 or 0, so the bool is converted before binding.
                parameters.Add(new SQLiteParameter("@sys", isSystem ? 1 : 0));

                // Apply date range filtering
                if (startDate.HasValue)
                {
                    sql += " AND CreatedAt >= @startDate";
                    // The bound is converted to UTC and bound as text in this fixed format.
                    // Fractional seconds are dropped, so 10:15:30.9 binds as 10:15:30.
                    parameters.Add(new SQLiteParameter("@startDate", DateRange.EnsureUtc(startDate.Value).ToString("yyyy-MM-dd HH:mm:ss")));
                }
                if (endDate.HasValue)
                {
                    sql += " AND CreatedAt <= @endDate";
                    parameters.Add(new SQLiteParameter("@endDate", DateRange.EnsureUtc(endDate.Value).ToString("yyyy-MM-dd HH:mm:ss")));
                }

                sql += " ORDER BY CreatedAt";
                // LIMIT applies after ORDER BY CreatedAt, so a limit of 500 keeps the 500 oldest
                // matching rows. A value of 0 or below adds no limit.
                if (limitRows > 0)
                {
                    sql += " LIMIT @limit";
                    parameters.Add(new SQLiteParameter("@limit", limitRows));
                }
                sql += " ;";


                // SqlQuery maps result columns to Measurement properties by name, and the context
                // does not track the returned rows.
                var rawMeasurements = await tempContext.Database.SqlQuery<Measurement>(sql, parameters.ToArray()).ToListAsync();

                // The whole result is loaded before downsampling, so memory grows with the number
                // of matched rows, not with maxSamples.
                return DownSampler.DownSample(rawMeasurements, maxSamples, DownSampler.DownSamplingAlgorithm.LargestTriangleBucket);
            }
        }

        //Data cleaning methods
        public static List<Measurement> ThinDataByTimeSpacing(List<Measurement> data)
        {
            // Null input gives a new empty list. An empty list is returned as the same instance.
            if (data == null || data.Count == 0) return data ?? new List<Measurement>();

            TimeSpan minInterval = TimeSpan.FromHours(1);

            // The sort works on a copy, so the caller's list keeps its order.
            List<Measurement> sortedData = data.OrderBy(m => m.CreatedAt).ToList();
            List<Measurement> filteredData = new List<Measurement>();
            DateTime? lastTime = null;

            foreach (var item in sortedData)
            {
                // Keeps the first point and then each point at least one hour after the last kept
                // one. For times 00:00, 00:30, 01:00, 01:45 and 02:10, it keeps 00:00, 01:00 and
                // 02:10, because 01:45 is only 45 minutes after 01:00.
                if (lastTime == null || (item.CreatedAt - lastTime.Value) >= minInterval)
                {
                    filteredData.Add(item);
                    lastTime = item.CreatedAt;
                }
            }

            return filteredData;

        }

        /// <summary>
        /// Maps a time-frame code to a window length, a display label and an axis time format.
        /// Codes 1 to 5 are the fixed windows. Any other value, including 0 or a negative, gives a
        /// zero duration labelled "All Time", so a zero duration marks the unbounded case.
        /// </summary>
        public static (TimeSpan Duration, string Label, string FormatString) GetTimeFrame(int code)
        {

            switch (code)
            {
                case 1: return (TimeSpan.FromHours(1), "1 Hour", "HH:mm:ss");
                case 2: return (TimeSpan.FromHours(12), "12 Hours", "HH:mm");
                case 3: return (TimeSpan.FromDays(1), "1 Day", "HH:mm");
                case 4: return (TimeSpan.FromDays(7), "1 Week", "MM-dd HH:mm");
                case 5: return (TimeSpan.FromDays(30), "1 Month", "yyyy-MM-dd");
                default: return (TimeSpan.Zero, "All Time", "yyyy-MM-dd HH:mm:ss"); // Special case for "All Time"
            }
        }
        /// <summary>
        /// Runs the caller's SQL text as given, without parameters, on a new file-database context.
        /// Columns fill Measurement properties by matching names.
        /// </summary>
        public static async Task<List<Measurement>> FetchMeasurementsAsync(string sql)
        {

            using (LPTDBContext tempContext = new LPTDBContext(false))
            {
                return await tempContext.Database.SqlQuery<Measurement>(sql).ToListAsync();
            }
        }
        public void UpdateDatabaseSchema()
        {
            using (var command = Database.Connection.CreateCommand())
            {
                // Get existing columns
                command.CommandText = "PRAGMA table_info(Measurement);";
                var existingColumns = new HashSet<string>();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existingColumns.Add(reader["name"].ToString());
                    }
                }

                // Define new columns to add
                var newColumns = new Dictionary<string, string>
                {
                    { "MovingAvg_1Hour", "REAL" },
                    { "MovingAvg_1Day", "REAL" },
                    { "AvgCPU_Usage", "REAL" },
                    { "MaxCPU_Usage", "REAL" },
                    { "AvgGPU_Usage", "REAL" },
                    { "MaxGPU_Usage", "REAL" },
                    { "AvgMemory_Usage", "REAL" },
                    { "MaxMemory_Usage", "REAL" },
                };

                // Add any missing columns
                foreach (var column in newColumns)
                {
                    if (!existingColumns.Contains(column.Key))
                    {
                        try
                        {
                            using (var alterCommand = Database.Connection.CreateCommand())
                            {
                                // The column names come from the fixed dictionary above. They are
                                // interpolated into the SQL because SQLite cannot bind identifiers
                                // as parameters.
                                alterCommand.CommandText = $"ALTER TABLE Measurement ADD COLUMN {column.Key} {column.Value};";
                                alterCommand.ExecuteNonQuery();
                                Console.WriteLine($"✅ Added column: {column.Key}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"⚠️ Error adding column {column.Key}: {ex.Message}");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Drops and recreates the eight reporting views in one transaction, so a failure while
        /// creating them rolls back to the previous set. Errors are logged and not rethrown, so the
        /// constructor and OnModelCreating go on even when the views could not be built.
        /// </summary>
        public void CreateOrUpdateViews()
        {
            using (var transaction = Database.Connection.BeginTransaction())
            {
                try
                {
                    Console.WriteLine("[INFO] Dropping existing views...");

                    // Drop existing views
                    string[] viewNames = new[]
                    {
                "v_SystemMeasurements", "v_AppMeasurements",
                "v_CPU_Per_App", "v_CPU_System",
                "v_GPU_Per_App", "v_GPU_System",
                "v_Memory_Per_App", "v_Memory_System"
            };

                    foreach (string viewName in viewNames)
                    {
                        using (var dropCommand = Database.Connection.CreateCommand())
                        {
                            // IF EXISTS lets this run when some of the views, or none of them,
                            // exist yet.
                            dropCommand.CommandText = $"DROP VIEW IF EXISTS {viewName};";
                            dropCommand.ExecuteNonQuery();
                            Console.WriteLine($"✅ Dropped view: {viewName}");
                        }
                    }

                    Console.WriteLine("[INFO] Recreating views...");

                    // Recreate views
                    using (var command = Database.Connection.CreateCommand())
                    {
                        // All eight CREATE VIEW statements share one command text, which SQLite
                        // runs one statement after another. The moving averages count rows, not
                        // time: "6 PRECEDING" averages the current row and up to six earlier rows,
                        // so the third row of a series averages rows one to three. The per-app
                        // views group by AppName and CreatedAt, giving one average, maximum and
                        // minimum per app per timestamp. Types are looked up by Name, so if the
                        // 'CPU', 'GPU' or 'Memory' row is missing, that view returns no rows.
                        command.CommandText = @"
                        CREATE VIEW v_SystemMeasurements AS
                        SELECT 
                            ID, AppName, Value, MaxValue, TypeId, IsSystem, CreatedAt, GpuName,
                            AVG(Value) OVER (PARTITION BY AppName ORDER BY CreatedAt ROWS BETWEEN 6 PRECEDING AND CURRENT ROW) AS MovingAvg_1Hour,
                            AVG(Value) OVER (PARTITION BY AppName ORDER BY CreatedAt ROWS BETWEEN 24 PRECEDING AND CURRENT ROW) AS MovingAvg_1Day
                        FROM Measurement
                        WHERE IsSystem = 1;

                        CREATE VIEW v_AppMeasurements AS
                        SELECT 
                            ID, AppName, Value, MaxValue, TypeId, IsSystem, CreatedAt, GpuName,
                            AVG(Value) OVER (PARTITION BY AppName ORDER BY CreatedAt ROWS BETWEEN 6 PRECEDING AND CURRENT ROW) AS MovingAvg_1Hour,
                            AVG(Value) OVER (PARTITION BY AppName ORDER BY CreatedAt ROWS BETWEEN 24 PRECEDING AND CURRENT ROW) AS MovingAvg_1Day
                        FROM Measurement
                        WHERE IsSystem = 0;

                        CREATE VIEW v_CPU_Per_App AS
                        SELECT 
                            AppName, AVG(Value) AS AvgCPU_Usage, MAX(Value) AS MaxCPU_Usage, MIN(Value) AS MinCPU_Usage, CreatedAt
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'CPU') AND IsSystem = 0
                        GROUP BY AppName, CreatedAt;

                        CREATE VIEW v_GPU_Per_App AS
                        SELECT 
                            AppName, AVG(Value) AS AvgGPU_Usage, MAX(Value) AS MaxGPU_Usage, MIN(Value) AS MinGPU_Usage, CreatedAt
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'GPU') AND IsSystem = 0
                        GROUP BY AppName, CreatedAt;

                        CREATE VIEW v_Memory_Per_App AS
                        SELECT 
                            AppName, AVG(Value) AS AvgMemory_Usage, MAX(Value) AS MaxMemory_Usage, MIN(Value) AS MinMemory_Usage, CreatedAt
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'Memory') AND IsSystem = 0
                        GROUP BY AppName, CreatedAt;

                        CREATE VIEW v_CPU_System AS
                        SELECT
                            CreatedAt,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 6 PRECEDING AND CURRENT ROW) AS MovingAvg_1Hour,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 24 PRECEDING AND CURRENT ROW) AS MovingAvg_1Day
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'CPU')
                          AND IsSystem = 1;

                        CREATE VIEW v_GPU_System AS
                        SELECT
                            CreatedAt,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 6 PRECEDING AND CURRENT ROW) AS MovingAvg_1Hour,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 24 PRECEDING AND CURRENT ROW) AS MovingAvg_1Day
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'GPU')
                          AND IsSystem = 1;

                        CREATE VIEW v_Memory_System AS
                        SELECT
                            CreatedAt,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 6 PRECEDING AND CURRENT ROW) AS MovingAvg_1Hour,
                            AVG(Value) OVER (ORDER BY CreatedAt ROWS BETWEEN 24 PRECEDING AND CURRENT ROW) AS MovingAvg_1Day
                        FROM Measurement
                        WHERE TypeId = (SELECT ID FROM MeasurementType WHERE Name = 'Memory')
                          AND IsSystem = 1;
                    ";
                        command.ExecuteNonQuery();
                    }

                    // ✅ Commit transaction and refresh connection
                    transaction.Commit();
                    Console.WriteLine("[SUCCESS] Views recreated successfully!");


                    // Force Schema Refresh
                    using (var refreshCommand = Database.Connection.CreateCommand())
                    {
                        // Only reads schema_version: the view changes above already bumped it, so
                        // other connections re-read the schema and see the new views.
                        refreshCommand.CommandText = "PRAGMA schema_version;";
                        refreshCommand.ExecuteNonQuery();
                    }

                    // The connection is closed and reopened so later commands on this context see
                    // the recreated views. An in-memory database would not outlive the close.
                    if (!Database.Connection.ConnectionString.Contains(":memory:"))
                    {
                        // When this runs under the context lock, as from RefreshViewsPeriodically,
                        // the auto-save timer waits through this pause as well.
                        Database.Connection.Close();  // ✅ Force close
                        Thread.Sleep(500);            // Ensure it's fully closed
                        Database.Connection.Open();   // ✅ Reopen connection
                    }
                }
                catch (Exception ex)
                {
                    // After the commit the transaction has no connection and cannot roll back.
                    if (transaction.Connection != null) transaction.Rollback();
                    Console.WriteLine($"[ERROR] Failed to recreate views: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Creates the four tables if they are absent and records _SCHEMA_VERSION, all in one
        /// transaction, so a partly built schema is rolled back. Unlike the view rebuild, this
        /// rethrows the SQLite error after the rollback. Each call inserts another version row.
        /// </summary>
        public void CreateTables()
        {
            using (var transaction = Database.Connection.BeginTransaction())
            {
                try
                {
                    // Commands to create tables
                    using var command = Database.Connection.CreateCommand();
                    // TypeID refers to MeasurementType, which is created later in this batch.
                    // SQLite allows that because it resolves foreign keys when they are used, not
                    // when the table is declared. InstalledAt defaults to Unix seconds.
                    command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS main.SchemaVersion
                        (
                            ID              INTEGER         PRIMARY KEY,
                            Version         INTEGER         NOT NULL,
                            InstalledAt    INTEGER          NOT NULL DEFAULT (strftime('%s', 'now'))
                        );
                        CREATE TABLE IF NOT EXISTS main.Alert
                        (
                            ID              INTEGER         PRIMARY KEY,
                            Name            TEXT            NOT NULL,
                            Remedy          TEXT,
                            CreatedAt      INTEGER          NOT NULL,
                            Severity        INTEGER         NOT NULL
                        );
                        CREATE TABLE IF NOT EXISTS main.Measurement
                        (
                            ID            INTEGER        PRIMARY KEY,
                            AppName         TEXT,           
                            IsSystem         INTEGER        NOT NULL,
                            Value            NUMERIC        NOT NULL,
                            MaxValue        NUMERIC,
                            CreatedAt        INTEGER        NOT NULL,
                            TypeID            INTEGER        NOT NULL,
                            GpuName            TEXT,
                            FOREIGN KEY(TypeID)            REFERENCES MeasurementType(id)        
                        );
                        CREATE TABLE IF NOT EXISTS main.MeasurementType
                        (
                            ID            INTEGER        PRIMARY KEY,
                            Name            TEXT        NOT NULL,
                            UnitName        TEXT        NOT NULL,
                            UnitLabel        TEXT
                        );
                    ";
                    command.ExecuteNonQuery();

                    // Statement to insert current schemaVersion
                    using var schemaCommand = Database.Connection.CreateCommand();
                    schemaCommand.CommandText = @"
                        INSERT INTO main.SchemaVersion (version)
                        VALUES (@schema_version);   
                    ";

                    schemaCommand.Parameters.Add(new SQLiteParameter("@schema_version", _SCHEMA_VERSION));
                    schemaCommand.ExecuteNonQuery();

                    // Commit our transaction
                    transaction.Commit();
                }
                catch (SQLiteException)
                {
                    // In case anything fails, handle the error
                    transaction.Rollback();
                    throw;
                }
            }
        }

        // Returns the installed schema version, or 0 when no schema exists yet
        public long GetSchemaVersion()
        {
            using var command = Database.Connection.CreateCommand();

            // sqlite_schema is SQLite's catalog table. The double-quoted "table" and
            // "SchemaVersion" are read as string literals because no column has those names.
            command.CommandText = @"
                    SELECT name FROM main.sqlite_schema
                    WHERE type = ""table""
                        AND name = ""SchemaVersion""
                ";

            var tableCheckResult = command.ExecuteScalar();

            if (tableCheckResult == null) return 0;

            using var versionCommand = Database.Connection.CreateCommand();
            // ExecuteScalar returns the first column of the first row, so the ordering selects the
            // most recently installed version. An empty table gives null, and so 0.
            versionCommand.CommandText = @"
                    SELECT Version FROM main.SchemaVersion
                    ORDER BY InstalledAt DESC;
                ";

            var commandResult = versionCommand.ExecuteScalar();
            // SQLite hands INTEGER values back as long, which is the type this cast expects.
            return commandResult == null ? 0L : (long)commandResult;
        }

        // This function is called after creating the database into a live and open context
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // This uses the connection the constructor already opened. If the SchemaVersion table
            // or its row is missing, the version is 0 and the tables are created.
            long schemaVersion = GetSchemaVersion();

            if (schemaVersion == 0L)
            {
                CreateTables();
            }

            // The views are rebuilt on every model build, whether or not the tables were just
            // created.
            CreateOrUpdateViews();

            OnModelCreatingConfigureAlert(modelBuilder.Entity<Alert>());
            OnModelCreatingConfigureMeasurement(modelBuilder.Entity<Measurement>());
            OnModelCreatingConfigureMeasurementType(modelBuilder.Entity<MeasurementType>());

            // Call base
            base.OnModelCreating(modelBuilder);
        }

        // Configure the Alert, Measurement, and Measurement Types
        private void OnModelCreatingConfigureAlert(EntityTypeConfiguration<Alert> alerts)
        {
            // The name of the table
            alerts.ToTable("Alert")
                .HasKey(alert => alert.ID);

            // ID is an identity
            alerts.Property(alert => alert.ID).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Name is required, remedy is optional
            alerts.Property(alert => alert.Name).IsRequired();
            alerts.Property(alert => alert.Remedy).IsOptional();

            // Creation date is required
            alerts.Property(alert => alert.CreatedAt).IsRequired();

            // enum
            alerts.Property(alert => alert.Severity).IsRequired();
        }
        /// <summary>
        /// The mapped columns match the Measurement table from CreateTables. [NotMapped] on the
        /// class keeps the analytics properties out of the mapping.
        /// </summary>
        private void OnModelCreatingConfigureMeasurement(EntityTypeConfiguration<Measurement> measurements)
        {
            // Name of the table
            measurements.ToTable("Measurement")
                .HasKey(measurement => measurement.ID);

            // ID Identity
            measurements.Property(m => m.ID).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);


            // These properties are required
            measurements.Property(m => m.IsSystem).IsRequired();
            measurements.Property(m => m.Value).IsRequired();
            measurements.Property(m => m.CreatedAt).IsRequired();
        }
        /// <summary>
        /// Besides the table mapping, this sets up the one-to-many link: each Measurement needs a
        /// Type, joined through TypeId. SQLite matches TypeId to the TypeID column because its
        /// names are case-insensitive.
        /// </summary>
        private void OnModelCreatingConfigureMeasurementType(EntityTypeConfiguration<MeasurementType> measurementTypes)
        {
            // The name of the table
            measurementTypes.ToTable("MeasurementType")
                .HasKey(mt => mt.ID);

            // ID is identity
            measurementTypes.Property(mt => mt.ID).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Name and unit name are required
            measurementTypes.Property(mt => mt.Name).IsRequired();
            measurementTypes.Property(mt => mt.UnitName).IsRequired();

            // One MeasurementType can be referenced by many Measurements
            measurementTypes.HasMany(mt => mt.Measurements).WithRequired(m => m.Type).HasForeignKey(m => m.TypeId);
        }
        /// <summary>
        /// Rebuilds the views once while holding the context lock, then waits intervalMinutes
        /// before the task completes. A caller that awaits it in a loop gets one rebuild per
        /// interval. A failed rebuild is logged and the delay still happens.
        /// </summary>
        public async Task RefreshViewsPeriodically(int intervalMinutes)
        {
            try
            {
                Console.WriteLine("Refreshing SQL Views...");
                lock (this) CreateOrUpdateViews();
                Console.WriteLine("SQL Views Updated.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error refreshing views: {ex.Message}");
            }

            await Task.Delay(TimeSpan.FromMinutes(intervalMinutes));
        }
        /// <summary>
        /// Returns 0 when logging is off and also when the write throws. In both cases the changes
        /// stay in the change tracker, so the auto-save timer tries them again on its next tick.
        /// </summary>
        public override int SaveChanges()
        {
            if (!IsLoggingEnabled) return 0;

            try
            {
                return base.SaveChanges();
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Only an exception thrown before base.SaveChangesAsync returns its task becomes 0. A save
        /// that fails later shows up through the returned task.
        /// </summary>
        public override Task<int> SaveChangesAsync()
        {
            if (!IsLoggingEnabled) return Task.FromResult(0);

            try
            {
                return base.SaveChangesAsync();
            }
            catch
            {
                return Task.FromResult(0);
            }
        }
    }
}
