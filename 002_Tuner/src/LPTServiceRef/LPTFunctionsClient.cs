/*
 * A WCF client proxy for the ILPTFunctions service: every method forwards its arguments unchanged
 * through base.Channel and returns the service's reply, with no checks or caching on this side.
 * ClientBase creates the channel the first time Channel is used, and calls on it may throw
 * communication, timeout or fault exceptions.
 */
namespace Tuner.LPTServiceRef {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LPTFunctionsClient : System.ServiceModel.ClientBase<ILPTFunctions>, ILPTFunctions {
        
        /// <summary>
        /// Takes binding and address from the ILPTFunctions endpoint in the application
        /// configuration file, so that endpoint must be configured for this constructor to work.
        /// </summary>
        public LPTFunctionsClient() {
        }
        
        /// <summary>
        /// Lets the caller supply the binding and address in code instead of reading them from
        /// configuration.
        /// </summary>
        public LPTFunctionsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool SetNUMA(bool enabled) {
            return base.Channel.SetNUMA(enabled);
        }
        
        public bool SetHT(bool enabled) {
            return base.Channel.SetHT(enabled);
        }
        
        public bool IsNumaAvailable() {
            return base.Channel.IsNumaAvailable();
        }
        
        public bool IsHTAvailable() {
            return base.Channel.IsHTAvailable();
        }
        
        public bool IsNumaEnabled() {
            return base.Channel.IsNumaEnabled();
        }
        
        public bool IsHTEnabled() {
            return base.Channel.IsHTEnabled();
        }
        
        public bool IsRebootNeeded() {
            return base.Channel.IsRebootNeeded();
        }
        
        /// <summary>
        /// The five values go to the service exactly as given, and nothing here checks their
        /// ranges.
        /// </summary>
        public bool OptimizeApplication(int group, int procId, ulong tAff, ulong oAff, int plevel) {
            return base.Channel.OptimizeApplication(group, procId, tAff, oAff, plevel);
        }
        
        public void StopOptimization() {
            base.Channel.StopOptimization();
        }
        
        public bool ServiceAvailable() {
            return base.Channel.ServiceAvailable();
        }
        
        public int GetLogicalProcessorCount() {
            return base.Channel.GetLogicalProcessorCount();
        }
        
        public int GetProcessorGroupCount() {
            return base.Channel.GetProcessorGroupCount();
        }
        
        public int GetCPUCount() {
            return base.Channel.GetCPUCount();
        }
        
        public ulong GetGroupMask(int index) {
            return base.Channel.GetGroupMask(index);
        }
        
        /// <summary>
        /// The array comes from deserializing the service reply, so each call returns a separate
        /// array.
        /// </summary>
        public uint[] GetNUMANodes(int groupId) {
            return base.Channel.GetNUMANodes(groupId);
        }
        
        public ulong GetNUMAMask(int groupId, int nodeId) {
            return base.Channel.GetNUMAMask(groupId, nodeId);
        }
        
        public void SetPriorityEnabled(bool enabled) {
            base.Channel.SetPriorityEnabled(enabled);
        }
        
        public void SetAffinityEnabled(bool enabled) {
            base.Channel.SetAffinityEnabled(enabled);
        }
        
        /// <summary>
        /// Like the other void methods, this returns no result to check.
        /// </summary>
        public void RestoreGroupAffinity(int groupId) {
            base.Channel.RestoreGroupAffinity(groupId);
        }
    }
}
