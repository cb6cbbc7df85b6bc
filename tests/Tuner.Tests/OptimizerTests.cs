/*
 * Drives the Optimizer, the plan builder and the Processors topology model against FakeLPTService.
 * The fake answers topology questions from its public fields and logs every command as a string,
 * so each test asserts the exact sequence of service calls. Optimizer is a singleton, so tests
 * swap its private static instance by reflection and reset any global ManagedSettings they touch
 * in finally blocks. xUnit creates a fresh test class, and so a fresh fake, for every test, so
 * changes to GroupMasks or Nodes do not leak. ProcessorsOverServiceTests checks the same
 * Processors model against the real service that ServiceFixture starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Tuner.LPTServiceRef;
using Tuner.Optimization;
using Tuner.Settings;
using Xunit;

namespace Tuner.Tests
{
    /// <summary>
    /// Answers the topology from the test's own numbers and records what the Tuner sends.
    /// </summary>
    internal class FakeLPTService : ILPTFunctions
    {
        /// <summary>
        /// By default there is one processor group of eight cores, split into NUMA node 0 (the low
        /// four cores) and node 1 (the high four).
        /// </summary>
        public ulong[] GroupMasks = { 0xFF };
        public Dictionary<int, (uint Node, ulong Mask)[]> Nodes = new() { [0] = new[] { (0u, 0x0FUL), (1u, 0xF0UL) } };
        /// <summary>
        /// Commands are logged in call order, with affinities written in hex without a prefix.
        /// </summary>
        public List<string> Calls = new();
        /// <summary>
        /// This is the value IsRebootNeeded returns; each query is also logged as Reboot?.
        /// </summary>
        public bool RebootNeeded;

        public bool OptimizeApplication(int group, int procId, ulong tAff, ulong oAff, int plevel)
        {
            Calls.Add($"Optimize {group} {procId} {tAff:X} {oAff:X} {plevel}");
            return true;
        }
        public void RestoreGroupAffinity(int groupId) => Calls.Add($"Restore {groupId}");
        public void SetPriorityEnabled(bool enabled) => Calls.Add($"Priority {enabled}");
        public void SetAffinityEnabled(bool enabled) => Calls.Add($"Affinity {enabled}");
        public bool ServiceAvailable() => true;
        public int GetLogicalProcessorCount() => 12;
        public int GetProcessorGroupCount() => GroupMasks.Length;
        public int GetCPUCount() => 1;
        public ulong GetGroupMask(int index) => GroupMasks[index];
        public uint[] GetNUMANodes(int groupId) => Array.ConvertAll(Nodes[groupId], n => n.Node);
        /// <summary>
        /// A node id that is missing from the group finds the default tuple, which gives mask 0.
        /// </summary>
        public ulong GetNUMAMask(int groupId, int nodeId) => Array.Find(Nodes[groupId], n => n.Node == nodeId).Mask;
        public bool SetNUMA(bool enabled) { Calls.Add($"NUMA {enabled}"); return true; }
        public bool SetHT(bool enabled) { Calls.Add($"HT {enabled}"); return true; }
        public bool IsNumaAvailable() => false;
        public bool IsHTAvailable() => false;
        public bool IsNumaEnabled() => false;
        public bool IsHTEnabled() => false;
        public bool IsRebootNeeded() { Calls.Add("Reboot?"); return RebootNeeded; }
        public void StopOptimization() => Calls.Add("Stop");
    }

    public class OptimizerTests
    {
        private readonly FakeLPTService _service = new();

        private void UseFakeService()
        {
            // The factory hands the Optimizer this fake in place of a service client.
            SetOptimizer(new Optimizer(() => _service));
        }

        private static void SetOptimizer(Optimizer optimizer)
        {
            // Overwrites the private static _instance so that GetInstance returns the given
            // optimizer; passing null clears the stored instance.
            typeof(Optimizer).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, optimizer);
        }

        private SystemPlan PlanWith(THREADMODEL model, MonitoredProcess process, THREADPRIORITY priority = THREADPRIORITY.Higher)
        {
            UseFakeService();
            var plan = PlanBuilder.MakePlan(new Processors(_service));
            plan.SetDoAffinity(true);
            var app = new AppDetails { Name = "app" };
            // The profile asks for target cores 0x3 and other cores 0x30, which only the Custom
            // model uses.
            app.Profiles.Add(new ProfileDetails { ThreadModel = model, ThreadPriority = priority, TargetAffinity = 0x3, OtherAffinity = 0x30 });
            plan.AddRequiredOptimizedProcess(process, app);
            // Calls is cleared last so that the test sees only what Apply sends.
            _service.Calls.Clear();
            return plan;
        }

        [Fact]
        public void Processors_NumbersCoresAcrossGroupsAndGivesNodesTheirGroupsFirstIndex()
        {
            // There are two groups, 0xFF with 8 cores and 0xF with 4 cores; group 1 holds a single
            // node, id 2, over its four cores.
            _service.GroupMasks = new ulong[] { 0xFF, 0xF };
            _service.Nodes[1] = new[] { (2u, 0x0FUL) };

            var processors = new Processors(_service);

            Assert.Equal(12, processors.LogicalCoreCount);
            Assert.Equal(new ulong[] { 0xFF, 0xF }, processors.ProcessorGroups.ConvertAll(g => g.Mask));
            // Cores are numbered continuously across groups, so group 1's four cores follow group
            // 0's eight as 8 to 11.
            Assert.Equal(new[] { 8, 9, 10, 11 }, processors.ProcessorGroups[1].Cores);
            // FirstIndex is the first core index of the node's group, not of the node itself. Both
            // nodes of group 0 get 0, although node 1 starts at core 4, and group 1's node gets 8.
            Assert.Equal(new[] { 0, 0, 8 }, new[] { processors.ProcessorGroups[0].NUMANodes[0].FirstIndex,
                processors.ProcessorGroups[0].NUMANodes[1].FirstIndex, processors.ProcessorGroups[1].NUMANodes[0].FirstIndex });
            Assert.Equal(0xF0UL, processors.ProcessorGroups[0].NUMANodes[1].Mask);
        }

        [Theory]
        [InlineData(THREADMODEL.Single, 0xFFUL, 0xFCUL, THREADPRIORITY.Higher, 5)]
        [InlineData(THREADMODEL.Multi, 0xFCUL, 0xFFUL, THREADPRIORITY.Idle, 1)]
        [InlineData(THREADMODEL.Default, 0xFFUL, 0xFFUL, THREADPRIORITY.Default, 3)]
        [InlineData(THREADMODEL.Custom, 0x3UL, 0x30UL, THREADPRIORITY.AboveNormal, 4)]
        public void GroupPlan_SendsTheThreadModelsMasksAtTheLevelThePriorityNames(THREADMODEL model, ulong target, ulong other,
            THREADPRIORITY priority, int level)
        {
            var process = new MonitoredProcess(Process.GetCurrentProcess(), true);
            var plan = PlanWith(model, process, priority);

            // With an empty set, exactly one Optimize call goes out for group 0 carrying this
            // process's pid.
            plan.Apply(new HashSet<int>());

            Assert.Equal(new[] { $"Optimize 0 {process.Pid} {target:X} {other:X} {level}" }, _service.Calls);
        }

        [Fact]
        public void GroupPlan_WithAffinityOffSendsNothing_AndWithNoProcessLeftRestoresTheGroup()
        {
            var process = new MonitoredProcess(Process.GetCurrentProcess(), true);
            var plan = PlanWith(THREADMODEL.Single, process);

            // With affinity turned off, only the disable switch is sent and no Optimize call goes
            // out.
            plan.SetDoAffinity(false);
            plan.Apply(new HashSet<int>());
            Assert.Equal(new[] { "Affinity False" }, _service.Calls);

            // After a pass with the process's pid in the set and a pass with an empty set, the log
            // gains just one Restore for group 0 and no Optimize call.
            plan.Apply(new HashSet<int> { process.Pid });
            plan.Apply(new HashSet<int>());
            Assert.Equal(new[] { "Affinity False", "Restore 0" }, _service.Calls);
        }

        [Fact]
        public void GroupPlan_For64ProcessorGroupGivesOthersTheUpperThreeQuarters()
        {
            // In a full 64-bit group a quarter is 16 cores, so the others get the high 48 bits,
            // FFFFFFFFFFFF0000.
            _service.GroupMasks = new[] { ulong.MaxValue };
            var process = new MonitoredProcess(Process.GetCurrentProcess(), true);
            var plan = PlanWith(THREADMODEL.Single, process);

            plan.Apply(new HashSet<int>());

            // All 64 bits are counted as cores, including bit 63.
            Assert.Equal(64, new ProcessorGroup(0, ulong.MaxValue, 0).Cores.Count);
            Assert.Equal(new[] { $"Optimize 0 {process.Pid} FFFFFFFFFFFFFFFF FFFFFFFFFFFF0000 5" }, _service.Calls);
        }

        [Fact]
        public void Optimizer_WithTheMasterSwitchOffTurnsAffinityAndPriorityOffAndRestoresTheGroups()
        {
            UseFakeService();
            _service.Calls.Clear();
            // ManagedSettings is a shared singleton, so the switch is turned back on in finally
            // even if UpdateSettings throws.
            ManagedSettings.Instance.ActiveOptimization = false;
            try
            {
                Optimizer.GetInstance().UpdateSettings();
            }
            finally
            {
                ManagedSettings.Instance.ActiveOptimization = true;
            }

            // Both switches go off before group 0 is restored, and in this order.
            Assert.Equal(new[] { "Affinity False", "Priority False", "Restore 0" }, _service.Calls);
        }

        [Fact]
        public void Optimizer_SendsTheProfilesBIOSValuesOtherThanDefaultOnlyWithTheBIOSSwitchOn()
        {
            UseFakeService();
            _service.Calls.Clear();
            // Every reboot query now answers true, so ApplyBIOSSettings returns true while the
            // BIOS switch is on.
            _service.RebootNeeded = true;
            var optimizer = Optimizer.GetInstance();
            var bios = ManagedSettings.Instance.BIOSOptimization;
            try
            {
                ManagedSettings.Instance.BIOSOptimization = true;
                // HT Off and NUMA On are sent, but the all-default profile sends neither. Each
                // call still ends with a reboot query, hence two Reboot? entries.
                Assert.True(optimizer.ApplyBIOSSettings(new ProfileDetails { HyperT = STATE.Off, NUMA = STATE.On }));
                Assert.True(optimizer.ApplyBIOSSettings(new ProfileDetails()));
                Assert.Equal(new[] { "HT False", "NUMA True", "Reboot?", "Reboot?" }, _service.Calls);

                _service.Calls.Clear();
                ManagedSettings.Instance.BIOSOptimization = false;
                // With the switch off nothing reaches the service, not even the reboot query, and
                // the call returns false.
                Assert.False(optimizer.ApplyBIOSSettings(new ProfileDetails { HyperT = STATE.On, NUMA = STATE.On }));
                Assert.Empty(_service.Calls);
            }
            finally
            {
                ManagedSettings.Instance.BIOSOptimization = bios;
            }
        }

        [Fact]
        public void Optimizer_WithNoServiceReportsServiceFailure()
        {
            var address = Properties.Settings.Default.LPTServiceAddress;
            // Nothing is expected to serve LPTService on port 1 of localhost, so an optimizer
            // built against this address must flag ServiceFailure.
            Properties.Settings.Default.LPTServiceAddress = "http://localhost:1/LPTService";
            try
            {
                SetOptimizer(null);
                Assert.True(Optimizer.GetInstance().ServiceFailure);
            }
            finally
            {
                Properties.Settings.Default.LPTServiceAddress = address;
                // The instance is cleared again so that later tests do not get the optimizer that
                // failed to connect.
                SetOptimizer(null);
            }
        }
    }

    /// <summary>
    /// One running service is shared across the tests of this class through the fixture.
    /// </summary>
    public class ProcessorsOverServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public ProcessorsOverServiceTests(ServiceFixture service) => _service = service;

        [Fact]
        public void Processors_GivesTheGroupsCoresAndNodesTheServiceReports()
        {
            var client = _service.Client();

            // Every figure is compared with what the service itself answers, so the test holds on
            // any machine; the service reports one group, hence the Single assert.
            var processors = new Processors(client);

            Assert.Equal(client.GetLogicalProcessorCount(), processors.LogicalCoreCount);
            Assert.Equal(client.GetCPUCount(), processors.CPUCount);
            var group = Assert.Single(processors.ProcessorGroups);
            Assert.Equal(client.GetGroupMask(0), group.Mask);
            Assert.Equal(BitOperations.PopCount(group.Mask), group.Cores.Count);
            Assert.Equal(client.GetNUMANodes(0), group.NUMANodes.Select(n => (uint)n.Id));
            Assert.All(group.NUMANodes, n => Assert.Equal(client.GetNUMAMask(0, n.Id), n.Mask));
        }
    }
}
