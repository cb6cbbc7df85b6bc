/*
 * Declares one callback that gives implementers a Process when the active process changes.
 */
using System.Diagnostics;

namespace Tuner.Optimization
{
    interface IFocusListener
    {
        void ActiveProcessChanged(Process newfocus);
    }
}
