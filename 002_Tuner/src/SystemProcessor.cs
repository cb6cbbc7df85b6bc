/*
 * A plain data holder pairing an id with a name string.
 */
namespace Tuner
{
    public class SystemProcessor
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
