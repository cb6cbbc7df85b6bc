namespace Tuner
{
    /// <summary>
    /// Receives the profiles read by UpdateManager.CheckForProfileUpdate.
    /// </summary>
    public interface IUpdateHandler
    {
        void ProfilesRead(Profiles profiles);
    }
}
