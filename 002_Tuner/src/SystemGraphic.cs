/*
 * A plain data holder for a name, manufacturer and driver version string.
 */
namespace Tuner
{
    public class SystemGraphic
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Driver_Version { get; set; }
    }
}
