namespace Tuner.Services
{
    /// <summary>
    /// Registered by App as a singleton; view models are resolved through the navigation factory.
    /// </summary>
    public class ViewModelLocator
    {
    }
}
