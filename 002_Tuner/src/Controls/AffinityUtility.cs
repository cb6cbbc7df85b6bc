using System.Collections.ObjectModel;

namespace Tuner.Controls
{
    /// <summary>
    /// Builds the core lists that the affinity views show from a processor group mask and an
    /// application mask.
    /// </summary>
    public static class AffinityUtility
    {
        /// <summary>
        /// One core per set bit of groupMask, On when appMask has that bit. A core is kept when it
        /// already stands for the same bit, so bound items update in place; otherwise it is
        /// replaced, since Id and BitIndex raise no change notification.
        /// </summary>
        public static void RefreshCores(ObservableCollection<AffinityCore> cores, ulong groupMask, ulong appMask)
        {
            int n = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                ulong flag = 1UL << bit;
                if ((groupMask & flag) == 0) continue;

                if (n == cores.Count || cores[n].BitIndex != bit)
                {
                    var core = new AffinityCore { Id = bit.ToString(), BitIndex = bit };
                    if (n == cores.Count) cores.Add(core); else cores[n] = core;
                }
                cores[n++].On = (appMask & flag) != 0;
            }
            while (cores.Count > n)
            {
                cores.RemoveAt(cores.Count - 1);
            }
        }

        /// <summary>
        /// The mask of the cores that are On.
        /// </summary>
        public static ulong GetMask(ObservableCollection<AffinityCore> cores)
        {
            ulong mask = 0;
            foreach (AffinityCore core in cores)
            {
                if (core.On) mask |= 1UL << core.BitIndex;
            }
            return mask;
        }
    }
}
