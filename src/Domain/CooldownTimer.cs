/*
 * Tracks a cooldown as an absolute end time on the caller's clock plus its length. Remaining is
 * measured against now and never goes below zero, so IsReady holds once now reaches endsAt.
 */
namespace CharmCore.Domain
{
    // An activation cooldown, driven by the caller's clock. Reset() makes it
    // ready at once.
    internal struct CooldownTimer
    {
        private float endsAt;
        private float total;

        internal float Total { get { return total; } }

        internal float Remaining(float now)
        {
            var left = endsAt - now;
            return left > 0f ? left : 0f;
        }

        internal bool IsReady(float now)
        {
            return Remaining(now) <= 0f;
        }

        internal void Start(float now, float seconds)
        {
            // A non-positive length clears the timer instead of storing an end time that has
            // already passed.
            if (seconds <= 0f)
            {
                Reset();
                return;
            }
            endsAt = now + seconds;
            total = seconds;
        }

        internal void Reset()
        {
            endsAt = 0f;
            total = 0f;
        }
    }
}
