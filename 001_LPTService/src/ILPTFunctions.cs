/*
 * Declares the WCF service contract that clients call to read processor topology (group, NUMA node
 * and CPU counts, and masks), to switch NUMA and hyper-threading settings and check for a pending
 * reboot, and to direct affinity and priority optimization of a process. Every method carries
 * OperationContract, so each one is exposed at the service endpoint.
 */
using System.ServiceModel;

namespace LPTService
{
    [ServiceContract()]
    public interface ILPTFunctions
    {
        [OperationContract()] bool SetNUMA(bool enabled);
        [OperationContract()] bool SetHT(bool enabled);

        [OperationContract()] bool IsNumaAvailable();
        [OperationContract()] bool IsHTAvailable();

        [OperationContract()] bool IsNumaEnabled();
        [OperationContract()] bool IsHTEnabled();
        [OperationContract()] bool IsRebootNeeded();
        /// <summary>
        /// tAff and oAff are bitmasks, and plevel is an integer level. The ProcessOptimizer shown
        /// maps levels 1 to 6 onto Idle through RealTime.
        /// </summary>
        [OperationContract()] bool OptimizeApplication(int group, int procId, ulong tAff, ulong oAff, int plevel);
        [OperationContract()] void StopOptimization();
        [OperationContract()] bool ServiceAvailable();
        [OperationContract()] int GetLogicalProcessorCount();
        [OperationContract()] int GetProcessorGroupCount();
        [OperationContract()] int GetCPUCount();
        [OperationContract()] ulong GetGroupMask(int index);
        [OperationContract()] uint[] GetNUMANodes(int groupId);
        [OperationContract()] ulong GetNUMAMask(int groupId, int nodeId);
        [OperationContract()] void SetPriorityEnabled(bool enabled);
        [OperationContract()] void SetAffinityEnabled(bool enabled);
        [OperationContract()] void RestoreGroupAffinity(int groupId);
    }
}
