using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Pockets.Api;

namespace CharmCore.Api
{
    /// <summary>
    /// Where charm mods register their charms and their hurt and wear handlers.
    /// </summary>
    public static class CharmsApi
    {
        private static readonly List<Charm> Charms = new List<Charm>();
        /// <summary>
        /// Keyed by the valuable's instance id. A valuable of no charm is kept as null.
        /// </summary>
        private static readonly Dictionary<int, Charm> CharmByValuable = new Dictionary<int, Charm>();
        private static readonly List<Action<PlayerHurtContext>> HurtHandlers = new List<Action<PlayerHurtContext>>();
        private static readonly List<Action<WearContext>> WearHandlers = new List<Action<WearContext>>();

        public static IReadOnlyList<Charm> All => Charms;

        internal static bool HasHurtHandlers => HurtHandlers.Count > 0;

        // The charm's entries are bound in the charm mod's own settings file.
        public static void Register(Charm charm, ConfigFile config)
        {
            charm.Bind(config);
            Charms.Add(charm);
        }

        // Each handler sees every hit that would land on the local player, in the order added.
        public static void AddHurtHandler(Action<PlayerHurtContext> handler)
        {
            HurtHandlers.Add(handler);
        }

        // Each handler may change the loss of every wear on the host, in the order added.
        public static void AddWearHandler(Action<WearContext> handler)
        {
            WearHandlers.Add(handler);
        }

        // The charm one of whose prefab names is the valuable's name, less the "(Clone)" of a
        // spawned copy.
        public static Charm CharmOf(ValuableObject valuable)
        {
            var id = valuable.GetInstanceID();
            Charm charm;
            if (!CharmByValuable.TryGetValue(id, out charm))
            {
                var name = valuable.name.EndsWith("(Clone)")
                    ? valuable.name.Substring(0, valuable.name.Length - "(Clone)".Length)
                    : valuable.name;
                charm = Charms.FirstOrDefault(candidate => candidate.ValuablePrefabNames.Contains(name));
                CharmByValuable[id] = charm;
            }
            return charm;
        }

        // The first valuable of that charm in that player's pocket, or null.
        public static ValuableObject FirstCarried(PlayerAvatar avatar, Charm charm)
        {
            foreach (var valuable in PocketsApi.Pocketed(KeyOf(avatar)))
            {
                if (valuable != null && CharmOf(valuable) == charm)
                {
                    return valuable;
                }
            }
            return null;
        }

        // The player whose pocket holds the valuable, or null.
        public static PlayerAvatar CarrierOf(ValuableObject valuable)
        {
            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (avatar != null && PocketsApi.Pocketed(KeyOf(avatar)).Contains(valuable))
                {
                    return avatar;
                }
            }
            return null;
        }

        internal static void RunHurtHandlers(PlayerHurtContext context)
        {
            foreach (var handler in HurtHandlers)
            {
                handler(context);
            }
        }

        internal static void RunWearHandlers(WearContext context)
        {
            foreach (var handler in WearHandlers)
            {
                handler(context);
            }
        }

        internal static void ClearCache()
        {
            CharmByValuable.Clear();
        }

        // Pockets keys a player as CharmTracker does: -1 in a single-player game, the avatar's view
        // id in a room.
        private static int KeyOf(PlayerAvatar avatar)
        {
            return SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : -1;
        }
    }
}
