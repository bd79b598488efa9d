/*
 * Gates an action with a counter that must be zero for Permitted to be true. The count starts at 1
 * as a hold that FireAtWill releases once and CeaseFire restores once, guarded by the initiated
 * flag, so repeated calls change nothing. Each Supressor adds one from creation until Dispose, so
 * using (fc.Supress()) { … } blocks firing inside the block.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace WeltaDor
{
    public class FireControl
    {
        volatile int initiated = 0;
        public class Supressor : IDisposable
        {
            FireControl controlField;
            internal Supressor(FireControl controlField)
            {
                this.controlField = controlField;
                Interlocked.Increment(ref controlField.activeSupressors);
            }
            public void Dispose()
            {
                Interlocked.Decrement(ref controlField.activeSupressors);
            }
        }
        public bool Permitted => activeSupressors == 0;
        volatile int activeSupressors = 1;
        public FireControl()
        {
        }
        public FireControl(bool initState)
        {
            if (initState)
                FireAtWill();
        }
        public void FireAtWill()
        {
            if (0 == Interlocked.CompareExchange(ref initiated, 1, 0))
            {
                Interlocked.Decrement(ref activeSupressors);
            }
        }
        public void CeaseFire()
        {
            if (1 == Interlocked.CompareExchange(ref initiated, 0, 1))
            {
                Interlocked.Increment(ref activeSupressors);
            }
        }
        public Supressor Supress()
        {
            return new Supressor(this);
        }
    }
}
