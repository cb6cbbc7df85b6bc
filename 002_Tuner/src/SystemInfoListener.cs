namespace Tuner
{
    /// <summary>
    /// Told how far SystemInfo has got, then once that it has finished.
    /// </summary>
    public interface SystemInfoListener
    {
        void OnProgress(int value);
        void OnComplete();
    }
}
