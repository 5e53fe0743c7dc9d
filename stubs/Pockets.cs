// Stand-in for Pockets, the mod that gives each player pocket slots (Pockets.Api), which can't be
// had here: the slots per player, the Stored and Removed events, and the value text that a
// filled slot of the local player shows while a plug-in requires it.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Pockets.Api
{
    public sealed class PocketEvent
    {
        public PocketEvent(int playerKey, int slot, ValuableObject valuable)
        {
            PlayerKey = playerKey;
            Slot = slot;
            Valuable = valuable;
        }

        // -1 in a single-player game, the avatar's view id in a room.
        public int PlayerKey { get; }
        public int Slot { get; }
        public ValuableObject Valuable { get; }
    }

    public static class PocketsApi
    {
        private static readonly SortedDictionary<(int PlayerKey, int Slot), ValuableObject> Slots =
            new SortedDictionary<(int PlayerKey, int Slot), ValuableObject>();
        private static readonly HashSet<string> SlotValueRequests = new HashSet<string>();

        public static event Action<PocketEvent> Stored;
        public static event Action<PocketEvent> Removed;

        public static void RequireSlotValue(string pluginGuid)
        {
            SlotValueRequests.Add(pluginGuid);
        }

        public static bool IsPocketed(ValuableObject valuable)
        {
            return Slots.Values.Contains(valuable);
        }

        // The valuables in that player's slots, in slot order.
        public static IReadOnlyList<ValuableObject> Pocketed(int playerKey)
        {
            return Slots.Where(pair => pair.Key.PlayerKey == playerKey).Select(pair => pair.Value).ToList();
        }

        // The game's part stores for a player; what the slot held is removed first.
        public static void Store(int playerKey, int slot, ValuableObject valuable)
        {
            Remove(playerKey, slot);
            Slots[(playerKey, slot)] = valuable;
            if (playerKey == LocalKey() && SlotValueRequests.Count > 0)
            {
                var text = ValueText(slot, true);
                if (text != null)
                {
                    text.GetComponent<PocketValueText>().valuable = valuable;
                }
            }
            Stored?.Invoke(new PocketEvent(playerKey, slot, valuable));
        }

        public static void Remove(int playerKey, int slot)
        {
            if (!Slots.Remove((playerKey, slot), out var valuable))
            {
                return;
            }
            if (playerKey == LocalKey())
            {
                var text = ValueText(slot, false);
                UnityEngine.Object.Destroy(text != null ? text.gameObject : null);
            }
            Removed?.Invoke(new PocketEvent(playerKey, slot, valuable));
        }

        private static int LocalKey()
        {
            var avatar = PlayerAvatar.instance;
            return avatar == null ? int.MinValue : SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : -1;
        }

        // The "PocketValue" text beside the empty-slot text of the HUD's spot for that slot.
        private static TextMeshProUGUI ValueText(int slot, bool create)
        {
            var spot = UnityEngine.Object.FindObjectsOfType<InventorySpot>().FirstOrDefault(
                candidate => candidate.inventorySpotIndex == slot);
            if (spot == null || spot.noItem == null)
            {
                return null;
            }
            var owner = spot.noItem.transform.parent;
            var found = owner.Find("PocketValue");
            if (found != null || !create)
            {
                return found != null ? found.GetComponent<TextMeshProUGUI>() : null;
            }
            var value = new GameObject("PocketValue", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(PocketValueText));
            var rect = (RectTransform)value.transform;
            rect.SetParent(owner, false);
            rect.sizeDelta = new Vector2(50f, 30f);
            rect.anchoredPosition = new Vector2(0f, -30f);
            return value.GetComponent<TextMeshProUGUI>();
        }
    }

    // Keeps a slot's value text at its valuable's current value.
    internal sealed class PocketValueText : MonoBehaviour
    {
        internal ValuableObject valuable;

        private void Update()
        {
            if (valuable != null)
            {
                GetComponent<TextMeshProUGUI>().text = "$" + Mathf.FloorToInt(valuable.dollarValueCurrent);
            }
        }
    }
}
