/*
 * A plain data holder pairing a name with an id string.
 */
namespace Tuner
{
    public class SystemNetwork
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
