namespace Tuner
{
    /// <summary>
    /// Told when the policy under ManagedSettings.POL_ROOT changes, so locked options are
    /// re-read.
    /// </summary>
    public interface IRespondToPolicy
    {
        void policyChanged();
    }
}
