namespace CharmCore.Api
{
    /// <summary>
    /// One wear of a pocketed valuable, on the host. Wear handlers may change the loss.
    /// </summary>
    public class WearContext
    {
        public WearContext(ValuableObject valuable, PlayerAvatar carrier, float loss)
        {
            Valuable = valuable;
            Carrier = carrier;
            Loss = loss;
        }

        public ValuableObject Valuable { get; }
        // Null when no player's pocket holds the valuable.
        public PlayerAvatar Carrier { get; }
        public float Loss { get; set; }
    }
}
