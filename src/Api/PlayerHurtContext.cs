namespace CharmCore.Api
{
    /// <summary>
    /// A hit that would land on the local player. Hurt handlers may change its damage, cancel it,
    /// or grant invincibility after it.
    /// </summary>
    public class PlayerHurtContext
    {
        public PlayerHurtContext(int damage, int health, int maxHealth, bool savingGrace, int enemyIndex, bool hurtByHeal)
        {
            Damage = damage;
            Health = health;
            MaxHealth = maxHealth;
            SavingGrace = savingGrace;
            EnemyIndex = enemyIndex;
            HurtByHeal = hurtByHeal;
        }

        public int Damage { get; set; }
        public bool Cancel { get; set; }
        public float InvincibleSecondsAfter { get; set; }

        public int Health { get; }
        public int MaxHealth { get; }
        public bool SavingGrace { get; }
        public int EnemyIndex { get; }
        public bool HurtByHeal { get; }
    }
}
