/*
 * Names a kind of measurement and its unit; EF fills Measurements through each Measurement's
 * TypeId.
 */
using System.Collections.Generic;

namespace Tuner
{
    class MeasurementType
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string UnitName { get; set; }
        public string UnitLabel { get; set; }
        public virtual ICollection<Measurement> Measurements { get; private set; }
    }
}
