using System;

namespace CharmCore.Domain
{
    // What one wear tick deducts: the given percent of the original value
    // times the multiplier, rounded, at least 1 and at most the current value.
    internal static class WearMath
    {
        // Zero for items with no original value, nothing left to take, a
        // zero multiplier, or a zero percent.
        internal static float ValueLost(float original, float current, float percent, float multiplier)
        {
            if (original <= 0f || current <= 0f || percent <= 0f || multiplier <= 0f)
            {
                return 0f;
            }
            // The product is rounded, raised to at least 1, then capped at the current value. For
            // example, 2% of 1000 is 20, but with 12 left the result is 12.
            return Math.Min(Math.Max((float)Math.Round(original * (percent / 100f) * multiplier), 1f), current);
        }

        // The share of a cooldown left: 1 is full. Nothing left and a zero
        // total both read as empty.
        internal static float CooldownFraction(float remaining, float total)
        {
            // For example, 3 s left of 10 gives 0.3. More left than the total reads as 1.
            return total <= 0f || remaining <= 0f ? 0f : Math.Min(remaining / total, 1f);
        }
    }
}
