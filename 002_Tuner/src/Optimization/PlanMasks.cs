/*
 * Holds two 64-bit masks, TargetMask and OtherMask, carried together as one value.
 */
namespace Tuner.Optimization
{
    internal struct PlanMasks
    {
        public ulong TargetMask;
        public ulong OtherMask;
    }
}
