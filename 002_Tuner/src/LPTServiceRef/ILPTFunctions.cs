namespace Tuner.LPTServiceRef {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="LPTServiceRef.ILPTFunctions")]
    public interface ILPTFunctions {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/SetNUMA", ReplyAction="http://tempuri.org/ILPTFunctions/SetNUMAResponse")]
        bool SetNUMA(bool enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/SetHT", ReplyAction="http://tempuri.org/ILPTFunctions/SetHTResponse")]
        bool SetHT(bool enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/IsNumaAvailable", ReplyAction="http://tempuri.org/ILPTFunctions/IsNumaAvailableResponse")]
        bool IsNumaAvailable();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/IsHTAvailable", ReplyAction="http://tempuri.org/ILPTFunctions/IsHTAvailableResponse")]
        bool IsHTAvailable();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/IsNumaEnabled", ReplyAction="http://tempuri.org/ILPTFunctions/IsNumaEnabledResponse")]
        bool IsNumaEnabled();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/IsHTEnabled", ReplyAction="http://tempuri.org/ILPTFunctions/IsHTEnabledResponse")]
        bool IsHTEnabled();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/IsRebootNeeded", ReplyAction="http://tempuri.org/ILPTFunctions/IsRebootNeededResponse")]
        bool IsRebootNeeded();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/OptimizeApplication", ReplyAction="http://tempuri.org/ILPTFunctions/OptimizeApplicationResponse")]
        bool OptimizeApplication(int group, int procId, ulong tAff, ulong oAff, int plevel);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/StopOptimization", ReplyAction="http://tempuri.org/ILPTFunctions/StopOptimizationResponse")]
        void StopOptimization();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/ServiceAvailable", ReplyAction="http://tempuri.org/ILPTFunctions/ServiceAvailableResponse")]
        bool ServiceAvailable();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetLogicalProcessorCount", ReplyAction="http://tempuri.org/ILPTFunctions/GetLogicalProcessorCountResponse")]
        int GetLogicalProcessorCount();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetProcessorGroupCount", ReplyAction="http://tempuri.org/ILPTFunctions/GetProcessorGroupCountResponse")]
        int GetProcessorGroupCount();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetCPUCount", ReplyAction="http://tempuri.org/ILPTFunctions/GetCPUCountResponse")]
        int GetCPUCount();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetGroupMask", ReplyAction="http://tempuri.org/ILPTFunctions/GetGroupMaskResponse")]
        ulong GetGroupMask(int index);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetNUMANodes", ReplyAction="http://tempuri.org/ILPTFunctions/GetNUMANodesResponse")]
        uint[] GetNUMANodes(int groupId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/GetNUMAMask", ReplyAction="http://tempuri.org/ILPTFunctions/GetNUMAMaskResponse")]
        ulong GetNUMAMask(int groupId, int nodeId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/SetPriorityEnabled", ReplyAction="http://tempuri.org/ILPTFunctions/SetPriorityEnabledResponse")]
        void SetPriorityEnabled(bool enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/SetAffinityEnabled", ReplyAction="http://tempuri.org/ILPTFunctions/SetAffinityEnabledResponse")]
        void SetAffinityEnabled(bool enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILPTFunctions/RestoreGroupAffinity", ReplyAction="http://tempuri.org/ILPTFunctions/RestoreGroupAffinityResponse")]
        void RestoreGroupAffinity(int groupId);
    }
}
