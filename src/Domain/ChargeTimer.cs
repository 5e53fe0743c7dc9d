/*
 * Measures a valuable's charge time across repeated store and remove cycles. Time spent stored
 * builds up in accumulated, and the open span since storedSince is added only while isStored is
 * set.
 */
using System;

namespace CharmCore.Domain
{
    // How far a stored valuable's charge has come: accumulated seconds plus
    // the time since it was last stored.
    internal struct ChargeTimer
    {
        private float accumulated;
        private float storedSince;
        private bool isStored;

        internal void Store(float now)
        {
            if (!isStored)
            {
                storedSince = now;
                isStored = true;
            }
        }

        internal void Remove(float now)
        {
            if (isStored)
            {
                accumulated += Elapsed(now);
                isStored = false;
            }
        }

        internal void Spend(float now)
        {
            accumulated = 0f;
            if (isStored)
            {
                storedSince = now;
            }
        }

        internal float Seconds(float now)
        {
            return accumulated + (isStored ? Elapsed(now) : 0f);
        }

        internal float Fraction(float now, float fullSeconds)
        {
            // Example: stored from 10 to 25, then stored again from 40, at now 45 gives 15 + 5 =
            // 20 s, and with fullSeconds 40 that is 0.5. A non-positive full time reads as fully
            // charged.
            return fullSeconds <= 0f ? 1f : Math.Min(Seconds(now) / fullSeconds, 1f);
        }

        private float Elapsed(float now)
        {
            var elapsed = now - storedSince;
            return elapsed > 0f ? elapsed : 0f;
        }
    }
}
