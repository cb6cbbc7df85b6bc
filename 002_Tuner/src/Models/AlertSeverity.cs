/*
 * Defines three alert severity levels whose numeric values rise from Low to High.
 */
namespace Tuner.Models
{
    public enum AlertSeverity
    {
        Low = 10,
        Medium = 20,
        High = 30,
    }
}
