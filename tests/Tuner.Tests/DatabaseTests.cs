/*
 * Tests the SQLite-backed LPTDBContext, the downsampler, UTC conversion and the alert banner.
 * Contexts built with true save by themselves on SaveChangesTimer, which StopSaving halts before
 * disposal. Contexts built with false are used for explicit SaveChanges calls and for reading rows
 * back. Every test that changes a Properties.Settings value restores the old value in a finally
 * block, because later tests read the same settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tuner.Events;
using Tuner.Models;
using Tuner.Utils;
using Tuner.ViewModels;
using Xunit;

namespace Tuner.Tests
{
    /// <summary>
    /// The database is the file in the TestHome folder; the tests that change settings it reads
    /// run one after another.
    /// </summary>
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }

    /// <summary>
    /// Membership in the Database collection keeps this class from running in parallel with
    /// anything else in that collection.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        /// <summary>
        /// Each call builds a new, unsaved type. Saving a measurement that uses it adds the type
        /// row as well, which is why saving one measurement reports two changes.
        /// </summary>
        private static MeasurementType UsageType(string name) =>
            new MeasurementType { Name = "%" + name + " Utilization", UnitName = "Percent", UnitLabel = "%" };

        /// <summary>
        /// The program never disposes its auto-saving context; a test's context stops its timer
        /// before it is disposed.
        /// </summary>
        private static void StopSaving(LPTDBContext context)
        {
            // Timer.Dispose signals the wait handle only after the timer has been released.
            // Waiting on it means no save callback is still running when the context is disposed.
            using (var done = new ManualResetEvent(false))
            {
                context.SaveChangesTimer.Dispose(done);
                done.WaitOne();
            }
        }

        [Fact]
        public void NewContextCreatesTheTablesAndViewsInTheUsersDataFolder()
        {
            using (var context = new LPTDBContext(false))
            {
                // sqlite_master lists every schema object. A subset check lets the database hold
                // more tables or views than the ones named here.
                var names = context.Database.SqlQuery<string>("SELECT name FROM sqlite_master WHERE type IN ('table', 'view')").ToList();
                Assert.Subset(names.ToHashSet(), new HashSet<string> { "SchemaVersion", "Alert", "Measurement", "MeasurementType",
                    "v_SystemMeasurements", "v_AppMeasurements", "v_CPU_Per_App", "v_CPU_System",
                    "v_GPU_Per_App", "v_GPU_System", "v_Memory_Per_App", "v_Memory_System" });
                // The connection's file path must lie under the TestHome folder, not the real
                // user's data folder.
                Assert.StartsWith(TestHome.Folder, ((System.Data.SQLite.SQLiteConnection)context.Database.Connection).FileName);
            }
        }

        [Fact]
        public void AddedRowsAreSavedEveryDBSaveFreqButNotWhileLoggingIsOff()
        {
            int saveFreq = Properties.Settings.Default.DBSaveFreq;
            // A 50 ms interval means each 300 ms sleep spans about six save ticks.
            Properties.Settings.Default.DBSaveFreq = 50;
            try
            {
                // Fresh GUID names keep these rows apart from rows left in the shared file by
                // other runs.
                string off = Guid.NewGuid().ToString(), on = Guid.NewGuid().ToString();
                // While logging is off, the timer ticks for 300 ms yet writes nothing. The test
                // also expects an explicit SaveChanges to report zero rows.
                using (var context = new LPTDBContext(true) { IsLoggingEnabled = false })
                {
                    context.Alert.Add(new AlertEventArgs(off, "Remedy", AlertSeverity.Medium).Alert);
                    context.Measurement.Add(new Measurement { AppName = off, IsSystem = 1, Value = 1, Type = UsageType("CPU") });
                    Thread.Sleep(300);
                    StopSaving(context);
                    Assert.Equal(0, context.SaveChanges());
                }
                using (var context = new LPTDBContext(true))
                {
                    var type = UsageType("RAM");
                    // Whoever adds to the context locks it; no save runs while the lock is held.
                    lock (context)
                    {
                        context.Alert.Add(new AlertEventArgs(on, "Close apps", AlertSeverity.High).Alert);
                        context.Measurement.Add(new Measurement { AppName = on, IsSystem = 0, Value = 42, MaxValue = 100, Type = type, GpuName = "N/A" });
                        context.Measurement.Add(new Measurement { AppName = on, IsSystem = 0, Value = 43, MaxValue = 100, Type = type, GpuName = "N/A" });
                        // After six save intervals under the lock, the changes must still be
                        // pending, which shows the timer's save waits for the lock.
                        Thread.Sleep(300);
                        Assert.True(context.ChangeTracker.HasChanges());
                    }
                    // Once the lock is released, the test polls up to 100 × 50 ms = 5 s for the
                    // timer to save the pending rows.
                    for (int i = 0; i < 100 && context.ChangeTracker.HasChanges(); i++) Thread.Sleep(50);
                    StopSaving(context);
                }
                // A fresh context reads only what actually reached the database file.
                using (var context = new LPTDBContext(false))
                {
                    Assert.Empty(context.Alert.Where(a => a.Name == off).ToList());
                    Assert.Empty(context.Measurement.Where(m => m.AppName == off).ToList());
                    var alert = Assert.Single(context.Alert.Where(a => a.Name == on).ToList());
                    Assert.Equal(("Close apps", AlertSeverity.High), (alert.Remedy, alert.Severity));
                    // Include loads each measurement's type. Ordering by Value gives 42 then 43,
                    // matching the expected array.
                    var saved = context.Measurement.Include("Type").Where(m => m.AppName == on).OrderBy(m => m.Value).ToList();
                    Assert.Equal(new[] { 42.0, 43.0 }, saved.Select(m => m.Value));
                    Assert.Equal("%RAM Utilization", saved[0].Type.Name);
                    // Both measurements shared one type object, so a single type row was saved for
                    // them.
                    Assert.Equal(saved[0].TypeId, saved[1].TypeId);
                }
            }
            finally
            {
                Properties.Settings.Default.DBSaveFreq = saveFreq;
            }
        }

        [Fact]
        public void InMemoryContextHasTheTablesAndKeepsItsRowsWhenTheViewsAreRebuilt()
        {
            // The second argument gives an in-memory database. Saving one measurement with a new
            // type reports 2 rows, the measurement and its type, and rebuilding the views must
            // keep that row.
            using (var context = new LPTDBContext(false, true))
            {
                context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = 5, Type = UsageType("CPU"), GpuName = "N/A" });
                Assert.Equal(2, context.SaveChanges());
                context.CreateOrUpdateViews();
                Assert.Equal(5.0, Assert.Single(context.Measurement.ToList()).Value);
            }
        }

        [Fact]
        public void RebuildingTheViewsLeavesANonZeroSchemaVersion()
        {
            using (var context = new LPTDBContext(false))
            {
                context.CreateOrUpdateViews();
                // SQLite's schema_version counter rises with each schema change, so it is nonzero
                // once the views exist.
                Assert.NotEqual(0L, context.Database.SqlQuery<long>("PRAGMA schema_version").Single());
            }
        }

        [Fact]
        public void FetchAndCleanFiltersBySystemTypeAndDatesAndDownsamplesInTimeOrder()
        {
            // A fixed UTC start keeps these rows apart from live data and makes the window exact.
            var start = new DateTime(2001, 2, 3, 10, 0, 0, DateTimeKind.Utc);
            var cpu = UsageType("CPU");
            var gpu = UsageType("GPU");
            var inWindow = new List<Measurement>();
            using (var context = new LPTDBContext(false))
            {
                // Added newest first, so the ids fall as the times rise and only the query's
                // ordering puts the rows in time order.
                for (int i = 59; i >= 0; i--)
                {
                    // Sixty system CPU rows, one per minute from 0 to 59, with values cycling
                    // through i % 7.
                    inWindow.Add(context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = i % 7, Type = cpu, GpuName = "N/A", CreatedAt = start.AddMinutes(i) }));
                }
                // Five rows the system CPU query must drop: a non-system app, one before the
                // window, one after it, and two GPU rows.
                context.Measurement.Add(new Measurement { AppName = "App", IsSystem = 0, Value = 1, Type = cpu, GpuName = "N/A", CreatedAt = start.AddMinutes(5) });
                context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = 1, Type = cpu, GpuName = "N/A", CreatedAt = start.AddMinutes(-5) });
                context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = 1, Type = cpu, GpuName = "N/A", CreatedAt = start.AddHours(2) });
                context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = 1, Type = gpu, GpuName = "TotalGpuUsage", CreatedAt = start.AddMinutes(5) });
                context.Measurement.Add(new Measurement { AppName = "System", IsSystem = 1, Value = 1, Type = gpu, GpuName = "Adapter", CreatedAt = start.AddMinutes(6) });
                // 60 + 5 measurements plus the two new types gives 67 saved rows.
                Assert.Equal(67, context.SaveChanges());
            }

            string downSampleCount = Properties.Settings.Default.DownSampleCount;
            Properties.Settings.Default.DownSampleCount = "10";
            try
            {
                // The window ends at 59.5 minutes, so the minute-59 row is inside while the −5
                // minute and +2 hour rows are not.
                var window = new DateRange(start, start.AddMinutes(59.5));
                var system = LPTDBContext.FetchAndCleanAsync((int)cpu.ID, true, 10, startDate: window.StartDate, endDate: window.EndDate).Result;
                // The 60 rows in the window are downsampled to 10.
                Assert.Equal(10, system.Count);
                Assert.All(system, m => Assert.Equal((1L, cpu.ID, DateTimeKind.Utc), (m.IsSystem, m.TypeId, m.CreatedAt.Kind)));
                // The minute-0 row was added last and holds the highest id. It must come first,
                // and the minute-59 row, with the lowest id, must come last.
                Assert.Equal(inWindow.Last().ID, system[0].ID);
                Assert.Equal(inWindow.First().ID, system[9].ID);
                Assert.Equal(system.Select(m => m.ID).OrderByDescending(id => id), system.Select(m => m.ID));

                // The non-system query returns only the App row from the same window.
                var app = LPTDBContext.FetchAndCleanAsync((int)cpu.ID, false, 10, startDate: window.StartDate, endDate: window.EndDate).Result;
                Assert.Equal("App", Assert.Single(app).AppName);
                // For system GPU rows, the TotalGpuUsage row is kept and the Adapter row is left
                // out.
                var totalGpu = LPTDBContext.FetchAndCleanAsync((int)gpu.ID, true, 10, startDate: window.StartDate, endDate: window.EndDate).Result;
                Assert.Equal("TotalGpuUsage", Assert.Single(totalGpu).GpuName);
            }
            finally
            {
                Properties.Settings.Default.DownSampleCount = downSampleCount;
            }
        }

        [Fact]
        public void AlertBannerShowsTheOldestRaisedAlertUntilDismissed()
        {
            // The banner receives alerts raised through EventManagerService. The test expects the
            // earliest one to stay current until it is dismissed.
            var banner = new AlertNoticeViewModel(null);
            var first = new AlertEventArgs("High CPU", "Close apps", AlertSeverity.High);
            EventManagerService.RaiseAddAlertEvent(this, first);
            EventManagerService.RaiseAddAlertEvent(this, new AlertEventArgs("Medium RAM", "", AlertSeverity.Medium));

            Assert.Same(first.Alert, banner.CurrentAlert);
            // Dismiss returns the alert that was current, which leaves only the Medium RAM alert.
            Assert.Same(first.Alert, banner.Dismiss());
            Assert.True(banner.IsOneAlert());
            banner.Dismiss();
            Assert.Null(banner.CurrentAlert);
        }

        [Theory]
        [InlineData(102, 12)]
        [InlineData(100, 10)]
        [InlineData(5, 3)]
        public void DownSampleKeepsFirstAndLastPointOnceInTimeOrder(int count, int target)
        {
            var start = new DateTime(2025, 1, 8, 0, 0, 0, DateTimeKind.Utc);
            // Values from i * 37 % 11 vary from point to point, so the sampler has real peaks and
            // dips to choose among.
            var data = Enumerable.Range(0, count)
                .Select(i => new Measurement { Value = i * 37 % 11, CreatedAt = start.AddMinutes(i) })
                .ToList();
            Measurement first = data[0], last = data[count - 1];

            // For example, with 5 points and a target of 3, the result must be point 0, one inner
            // point and point 4, with no duplicates and in time order.
            var sampled = DownSampler.DownSample(data, target);

            Assert.Equal(target, sampled.Count);
            Assert.Equal(target, sampled.Distinct().Count());
            Assert.Same(first, sampled[0]);
            Assert.Same(last, sampled[target - 1]);
            Assert.Equal(sampled.OrderBy(m => m.CreatedAt), sampled);
        }

        [Theory]
        [InlineData(102, 12, 55)]
        [InlineData(15, 10, 12)]
        public void DownSampleKeepsALoneDropInAFlatSeries(int count, int target, int drop)
        {
            // A flat series of 10s with one 0 at index drop: the downsample must keep that lone
            // dip.
            var data = Enumerable.Range(0, count).Select(i => new Measurement { Value = i == drop ? 0 : 10 }).ToList();

            Assert.Contains(data[drop], DownSampler.DownSample(data, target));
        }

        [Fact]
        public void EnsureUtcKeepsUtcAndConvertsLocalUnspecifiedAndMinValue()
        {
            var utc = new DateTime(2025, 1, 8, 12, 30, 0, DateTimeKind.Utc);
            Assert.Equal(utc, DateRange.EnsureUtc(utc));

            var unspecified = new DateTime(2025, 1, 8, 14, 30, 0);
            // Unspecified and Local values are both treated as local time. In a UTC+2 zone, for
            // example, 14:30 becomes 12:30 UTC.
            var expected = unspecified - TimeZoneInfo.Local.GetUtcOffset(unspecified);
            foreach (var value in new[] { unspecified, DateTime.SpecifyKind(unspecified, DateTimeKind.Local) })
            {
                var converted = DateRange.EnsureUtc(value);
                Assert.Equal(DateTimeKind.Utc, converted.Kind);
                Assert.Equal(expected, converted);
            }

            // DateTime.MinValue must also come back marked as UTC.
            Assert.Equal(DateTimeKind.Utc, DateRange.EnsureUtc(DateTime.MinValue).Kind);
        }
    }
}
