/*
 * Runs the real LPTService in an isolated Linux PID namespace and checks it over its WCF client.
 * ServiceFixture starts the service once per test class, hands out clients and starts sleeping
 * processes inside the namespace. The tests then read affinity and nice values back from /proc to
 * see what the service changed. Each pid has two views: the service addresses processes by their
 * namespace pid, while the test reads /proc with the outer pid, so StartChild returns both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Tuner.LPTServiceRef;
using Xunit;

namespace Tuner.Tests
{
    /// <summary>
    /// Starts the built LPTService under mono-service in its own PID namespace, on a free port, as the
    /// README does; the service then sees and pins only the processes the tests put in that namespace.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly Process _unshare;
        /// <summary>
        /// A private copy of the service and its config lives here and is deleted in Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("lptservice").FullName;
        public readonly string Address;

        public ServiceFixture()
        {
            // The path of the service executable is taken from assembly metadata under the key
            // LPTServiceExe.
            var exe = typeof(ServiceFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "LPTServiceExe").Value;
            // Port 0 lets the system choose a free port, which is read and released before the
            // service binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/LPTService";
            listener.Stop();
            File.Copy(exe, Path.Combine(_dir, "LPTService.exe"));
            // In the copied config, the default endpoint address is replaced by the chosen one.
            File.WriteAllText(Path.Combine(_dir, "LPTService.exe.config"),
                File.ReadAllText(exe + ".config").Replace("http://localhost:8733/LPTService", Address));

            // unshare forks mono-service as the first process of a new PID namespace with its own
            // /proc and kills it when unshare itself dies. --no-daemon keeps the service in the
            // foreground so that its lifetime follows this process.
            _unshare = Process.Start("unshare", new[] { "--pid", "--fork", "--mount-proc", "--kill-child",
                "mono-service", "--no-daemon", $"-d:{_dir}", $"-l:{_dir}/LPTService.lock", $"{_dir}/LPTService.exe" });
            try
            {
                // Polls every 500 ms until the service answers. The exception filter lets the
                // communication error escape once 120 tries, about a minute, have failed or once
                // unshare has exited.
                for (var i = 0; ; i++)
                {
                    try
                    {
                        if (Client().ServiceAvailable()) break;
                    }
                    catch (CommunicationException) when (i < 120 && !_unshare.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            catch
            {
                // A constructor that throws leaves no fixture to dispose, so the process and
                // directory are cleaned up here before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each call makes a new client over plain HTTP to the fixture's address.
        /// </summary>
        public LPTFunctionsClient Client() => new LPTFunctionsClient(new BasicHttpBinding(), new EndpointAddress(Address));

        /// <summary>
        /// Lists the child pids of a process's main thread from procfs, giving an empty array when
        /// there are none.
        /// </summary>
        private static int[] Children(int pid) =>
            File.ReadAllText($"/proc/{pid}/task/{pid}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

        /// <summary>
        /// Starts a sleeping process inside the service's PID namespace; returns it with its pid there.
        /// </summary>
        public (Process Process, int OuterPid, int InnerPid) StartChild()
        {
            // The single child of unshare is the service, and nsenter joins that process's
            // namespace.
            var service = Children(_unshare.Id).Single();
            // nsenter forks sleep into the namespace, so sleep is nsenter's child; the loop waits
            // up to about 5 seconds for it to appear.
            var nsenter = Process.Start("nsenter", new[] { "--target", service.ToString(), "--pid", "sleep", "300" });
            for (var i = 0; i < 100 && Children(nsenter.Id).Length == 0; i++) Thread.Sleep(50);
            var outer = Children(nsenter.Id).Single();
            // The NSpid line lists the pid in each nested namespace, and the last one is the
            // innermost, which is the pid the service knows.
            var inner = int.Parse(Status(outer, "NSpid").Split('\t').Last());
            // The nsenter process is returned so that killing its tree also ends the sleep.
            return (nsenter, outer, inner);
        }

        /// <summary>
        /// Returns the trimmed value after "Key:" in /proc status, and throws if the key is absent.
        /// </summary>
        public static string Status(int pid, string key) =>
            File.ReadAllLines($"/proc/{pid}/status").First(l => l.StartsWith(key + ":")).Substring(key.Length + 1).Trim();

        public void Dispose()
        {
            // Killing the whole tree takes the service down along with unshare.
            if (!_unshare.HasExited) _unshare.Kill(true);
            _unshare.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;
        private readonly LPTFunctionsClient _client;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
            _client = service.Client();
        }

        private static ulong Affinity(int pid)
        {
            // Cpus_allowed is hex in comma-separated 32-bit groups. After the commas are removed,
            // only the last 16 digits, which cover the low 64 CPUs, are kept so the value fits a
            // ulong.
            var hex = ServiceFixture.Status(pid, "Cpus_allowed").Replace(",", "");
            return Convert.ToUInt64(hex.Length > 16 ? hex[^16..] : hex, 16);
        }

        private static int Nice(int pid)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            // The command name in parentheses can contain spaces, so splitting starts after the
            // last ')'. The first field there is field 3, so index 16 is field 19, the nice value.
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[16]);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to about 10 seconds and returns either way, leaving the asserts that
            // follow to report a timeout.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void TopologyMatchesThisMachine()
        {
            var cpuinfo = File.ReadAllLines("/proc/cpuinfo");
            var processors = cpuinfo.Count(l => l.StartsWith("processor"));
            // Distinct physical id lines are counted as packages, with at least one when cpuinfo
            // lists none.
            var packages = Math.Max(1, cpuinfo.Where(l => l.StartsWith("physical id")).Distinct().Count());
            // Node ids come from the node directories in sysfs, sorted; without that directory a
            // single node 0 is assumed.
            var nodes = !Directory.Exists("/sys/devices/system/node") ? new uint[] { 0 } : Directory
                .GetDirectories("/sys/devices/system/node", "node*").Select(d => uint.Parse(Path.GetFileName(d)[4..])).OrderBy(n => n).ToArray();

            Assert.Equal(processors, _client.GetLogicalProcessorCount());
            Assert.Equal(1, _client.GetProcessorGroupCount());
            Assert.Equal(packages, _client.GetCPUCount());
            var mask = _client.GetGroupMask(0);
            Assert.Equal(processors, BitOperations.PopCount(mask));
            Assert.Equal(nodes, _client.GetNUMANodes(0));
            // OR-ing every node's mask must rebuild the group mask.
            Assert.Equal(mask, nodes.Aggregate(0UL, (m, n) => m | _client.GetNUMAMask(0, (int)n)));
        }

        [Fact]
        public void OptimizePinsTargetAndOthers_StopGivesAffinityBack()
        {
            var group = _client.GetGroupMask(0);
            // x & ~(x - 1) keeps the lowest set bit, so a group of 0xF gives target 0x1 and others
            // 0xE. With a single CPU, both target and others are the whole group.
            var target = group & ~(group - 1);
            var others = group == target ? group : group & ~target;
            var (a, aPid, aInner) = _service.StartChild();
            var (b, bPid, _) = _service.StartChild();
            Process later = null;
            try
            {
                // This is the first child's original affinity, which StopOptimization must bring
                // back.
                var found = Affinity(aPid);
                _client.SetAffinityEnabled(true);
                _client.SetPriorityEnabled(true);

                // The pid 999999 is refused, while the real call passes aInner, the pid inside the
                // namespace.
                Assert.False(_client.OptimizeApplication(0, 999999, target, others, 5));
                Assert.True(_client.OptimizeApplication(0, aInner, target, others, 5));
                // The test waits until the target is pinned, the other process holds the remaining
                // cores and the target's nice has dropped below zero.
                WaitFor(() => Affinity(aPid) == target && Affinity(bPid) == others && Nice(aPid) < 0);
                Assert.Equal(target, Affinity(aPid));
                Assert.Equal(others, Affinity(bPid));
                Assert.True(Nice(aPid) < 0);

                // A process that starts later is caught on the next pass, which the Tuner's next call wakes.
                var (c, cPid, _) = _service.StartChild();
                later = c;
                Assert.True(_client.OptimizeApplication(0, aInner, target, others, 5));
                WaitFor(() => Affinity(cPid) == others);
                Assert.Equal(others, Affinity(cPid));

                _client.StopOptimization();
                // StopOptimization restores the original affinity of both children and sets nice
                // back to 0.
                Assert.Equal(found, Affinity(aPid));
                Assert.Equal(found, Affinity(bPid));
                Assert.Equal(0, Nice(aPid));
            }
            finally
            {
                // Each nsenter tree is killed, which ends the sleep processes even when an assert
                // failed.
                a.Kill(true);
                b.Kill(true);
                later?.Kill(true);
            }
        }

        [Fact]
        public void ChangingHyperThreadingWaitsForReboot()
        {
            // Flipping HT asks for a reboot, and setting it back to the current state clears that
            // need.
            var ht = _client.IsHTEnabled();
            Assert.True(_client.SetHT(!ht));
            Assert.True(_client.IsRebootNeeded());
            Assert.True(_client.SetHT(ht));
            Assert.False(_client.IsRebootNeeded());
        }
    }
}
