/*
 * Lets registered charm handlers rewrite or cancel a player's hit before the game applies it.
 * Prefix builds a context only when handlers exist, the core is enabled and the hit would land. It
 * writes the handlers' damage back, and it skips the game's Hurt if a handler cancelled the hit.
 * The context goes through Harmony's __state to Postfix, which grants any invincibility the
 * handlers asked for.
 */
using System;
using HarmonyLib;
using CharmCore.Api;

namespace CharmCore.Patches
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class PlayerHealth_Hurt_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerHealth __instance, ref int damage, bool savingGrace,
            int enemyIndex, bool hurtByHeal, out PlayerHurtContext __state)
        {
            // The out parameter must be set on every path; null tells Postfix that no handler ran.
            __state = null;

            if (!CharmsApi.HasHurtHandlers)
            {
                return true;
            }

            if (!ConfigurationController.CoreEnabled)
            {
                return true;
            }

            if (!WouldApplyDamage(__instance, damage, enemyIndex))
            {
                return true;
            }

            PlayerHurtContext ctx = new PlayerHurtContext(
                damage, __instance.health, __instance.maxHealth,
                savingGrace, enemyIndex, hurtByHeal);

            CharmsApi.RunHurtHandlers(ctx);
            __state = ctx;

            // A negative result is clamped, so a handler that returns -5 gives 0 damage, not
            // healing.
            damage = ctx.Damage < 0 ? 0 : ctx.Damage;
            // Harmony still runs Postfix when this returns false, so a cancelled hit can still
            // grant invincibility.
            return !ctx.Cancel;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerHealth __instance, PlayerHurtContext __state)
        {
            if (__state != null && __state.InvincibleSecondsAfter > 0f)
            {
                __instance.InvincibleSet(__state.InvincibleSecondsAfter);
            }
        }

        /// Checks, without changing anything, whether this Hurt() call would actually reduce
        /// health if it ran unpatched.
        private static bool WouldApplyDamage(PlayerHealth health, int damage, int enemyIndex)
        {
            try
            {
                if (health.isMenuAvatar
                    || damage <= 0
                    || health.godMode
                    || health.invincibleTimer > 0f)
                {
                    return false;
                }

                // In multiplayer only the owning client's copy applies damage, so other copies
                // leave the hit to the game.
                if (SemiFunc.IsMultiplayer() && !health.photonView.IsMine)
                {
                    return false;
                }

                PlayerAvatar avatar = health.playerAvatar;
                if (avatar == null || avatar.deadSet
                    || GameDirector.instance == null
                    || GameDirector.instance.currentState != GameDirector.gameState.Main)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // When this cannot tell, it must prefer to let the game judge the hit itself.
                CharmCorePlugin.Logger.LogWarning($"Could not check whether a hit would land: {ex.Message}");
                // Returning false skips the handlers, and the game's own Hurt runs unchanged.
                return false;
            }
        }
    }
}
