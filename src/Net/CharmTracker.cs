/*
 * Tracks which charm-bearing valuable sits in each local pocket slot and keeps a charge timer per
 * valuable. It also wears pocketed valuables down on the master and spawns debug valuables for
 * charm authors. Pocket Stored and Removed events feed CharmTracker's static slot arrays and
 * charge map, while Update polls for level exits, destroyed valuables and debug spawn switches.
 * CharmWear sends wear requests to the master, which computes the loss with WearMath, lets wear
 * handlers adjust it and breaks the valuable through its impact detector. DebugSpawner waits for a
 * generated level, then places each debug charm's first loadable prefab on the floor in front of
 * the player.
 */
using System.Collections;
using System.Collections.Generic;
using CharmCore.Api;
using CharmCore.Domain;
using Pockets.Api;
using UnityEngine;

namespace CharmCore.Net
{
    // Follows which of the local player's pocket slots hold a charm, and
    // keeps one charge per valuable, independent of `Carry`.
    internal sealed class CharmTracker : MonoBehaviour
    {
        /// <summary>
        /// Slot arrays are indexed from 0 to 2, and every slot number that comes from an event or a
        /// caller is range-checked against this before use.
        /// </summary>
        private const int SlotCount = 3;

        /// <summary>
        /// Set in OnEnable so that the static StartDebugSpawn has a live component to start its
        /// coroutine on.
        /// </summary>
        private static CharmTracker instance;

        /// <summary>
        /// Parallel to SlotCharms. Release always clears both entries of a slot together.
        /// </summary>
        private static readonly ValuableObject[] SlotValuables = new ValuableObject[SlotCount];
        private static readonly Charm[] SlotCharms = new Charm[SlotCount];

        /// <summary>
        /// ChargeTimer is a struct, so each change reads a copy, changes it and writes it back into
        /// the map; without the write-back the change would be lost.
        /// </summary>
        private static readonly Dictionary<int, ChargeTimer> Charges = new Dictionary<int, ChargeTimer>();

        /// <summary>
        /// The next unscaledTime at which each poll runs. Unscaled time keeps the polls running
        /// even when the time scale is zero.
        /// </summary>
        private float nextSpawnSwitchCheck;
        private float nextLevelCheck;
        /// <summary>
        /// Level state at the previous check, so Clear runs once, on the change from in a level to
        /// out of it.
        /// </summary>
        private bool wasInLevel;

        // One entry per valuable that has been stored, keyed by the instance
        // id so the map does not keep the Unity object alive. Kept after a
        // remove; cleared when a level ends.
        private static void ChargeStored(ValuableObject valuable)
        {
            var id = valuable.GetInstanceID();
            ChargeTimer timer;
            // A missing entry leaves timer at its default (nothing accumulated, not stored), so
            // the first store starts counting from zero. A second store while already stored keeps
            // the earlier start.
            Charges.TryGetValue(id, out timer);
            timer.Store(Time.time);
            Charges[id] = timer;
        }

        private static void ChargeRemoved(ValuableObject valuable)
        {
            var id = valuable.GetInstanceID();
            ChargeTimer timer;
            // A removal for a valuable that has no entry leaves the map unchanged.
            if (!Charges.TryGetValue(id, out timer))
            {
                return;
            }
            timer.Remove(Time.time);
            Charges[id] = timer;
        }

        /// <summary>
        /// Zeroes the valuable's charge. If it is stored, charging restarts now; otherwise it stays
        /// at zero until it is stored again. When no entry exists, one is created, not stored.
        /// </summary>
        internal static void SpendCharge(ValuableObject valuable)
        {
            var id = valuable.GetInstanceID();
            ChargeTimer timer;
            Charges.TryGetValue(id, out timer);
            timer.Spend(Time.time);
            Charges[id] = timer;
        }

        // 1 is charged; a valuable without a charge entry starts charging now.
        internal static float ChargeFractionOf(ValuableObject valuable, float seconds)
        {
            // A non-positive charge time means the charm needs no charging.
            if (seconds <= 0f)
            {
                return 1f;
            }

            var id = valuable.GetInstanceID();
            ChargeTimer timer;
            // A valuable with no entry gets one that is stored from this call on, so the first
            // query for it returns 0 and later queries count up from here.
            if (!Charges.TryGetValue(id, out timer))
            {
                timer.Store(Time.time);
                Charges[id] = timer;
            }
            return timer.Fraction(Time.time, seconds);
        }

        // True only while the slot's charm is still charging.
        internal static bool TryGetCharge(int slot, out float fraction)
        {
            fraction = 1f;
            if (slot < 0 || slot >= SlotCount
                || SlotCharms[slot] == null
                || SlotValuables[slot] == null
                || !SlotCharms[slot].UsesCharge)
            {
                return false;
            }
            // Example: with ChargeSeconds 30 and 15 s charged, fraction is 0.5 and the result is
            // true. Once the fraction reaches 0.9999 the result is false, with the fraction still
            // set.
            fraction = ChargeFractionOf(SlotValuables[slot], SlotCharms[slot].ChargeSeconds);
            return fraction < 0.9999f;
        }

        /// <summary>
        /// Does nothing until an instance has run OnEnable, because a coroutine needs a live
        /// MonoBehaviour to run on.
        /// </summary>
        internal static void StartDebugSpawn()
        {
            if (instance != null)
            {
                instance.StartCoroutine(DebugSpawner.Run());
            }
        }

        private void OnEnable()
        {
            instance = this;
            // Paired with the unsubscriptions in OnDisable.
            PocketsApi.Stored += OnStored;
            PocketsApi.Removed += OnRemoved;
        }

        private void OnDisable()
        {
            PocketsApi.Stored -= OnStored;
            PocketsApi.Removed -= OnRemoved;
        }

        private void Update()
        {
            if (Time.unscaledTime >= nextSpawnSwitchCheck)
            {
                // Debug spawn switches are served at most once per second.
                nextSpawnSwitchCheck = Time.unscaledTime + 1f;
                DebugSpawner.ServeSpawnSwitches();
            }

            if (Time.unscaledTime >= nextLevelCheck)
            {
                // Level state is checked every half second, and leaving a level clears all slots,
                // charms and charges.
                nextLevelCheck = Time.unscaledTime + 0.5f;
                var inLevel = IsInLevel();
                if (wasInLevel && !inLevel)
                {
                    Clear();
                }
                wasInLevel = inLevel;
            }

            // Removals the pocket events can miss: the object was destroyed.
            for (var i = 0; i < SlotCount; i++)
            {
                // Unity's overloaded null check makes a destroyed object compare equal to null. A
                // slot whose valuable was destroyed without a Removed event is therefore released
                // here, and Release then falls back to DropAll.
                if (SlotCharms[i] != null && SlotValuables[i] == null)
                {
                    Release(i);
                }
            }
        }

        /// <summary>
        /// Slots are released first, so each carried valuable is dropped by its charm. Then every
        /// charm drops all remaining carries and is told the level ended. Last, the charm cache and
        /// the charge map are emptied.
        /// </summary>
        internal static void Clear()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                Release(i);
            }
            foreach (var charm in CharmsApi.All)
            {
                charm.DropAll();
                charm.NotifyLevelEnded();
            }
            CharmsApi.ClearCache();
            Charges.Clear();
        }

        /// <summary>
        /// The out values are filled whenever a charm occupies the slot, but the result is true
        /// only while time is left and the total is positive.
        /// </summary>
        internal static bool TryGetCooldown(int slot, out float remaining, out float total)
        {
            remaining = 0f;
            total = 0f;
            if (slot < 0 || slot >= SlotCount || SlotCharms[slot] == null)
            {
                return false;
            }
            var charm = SlotCharms[slot];
            remaining = charm.CooldownRemaining;
            total = charm.CooldownTotal;
            return remaining > 0f && total > 0f;
        }

        private static bool IsInLevel()
        {
            // The RunManager check short-circuits, so RunIsLevel is asked only once a run manager
            // exists.
            return RunManager.instance != null && SemiFunc.RunIsLevel();
        }

        private static void OnStored(PocketEvent pocketEvent)
        {
            // Charges are per valuable and independent of who wears them —
            // another player's charged item charges too.
            if (pocketEvent.Valuable != null)
            {
                var carried = CharmsApi.CharmOf(pocketEvent.Valuable);
                if (carried != null && carried.UsesCharge)
                {
                    ChargeStored(pocketEvent.Valuable);
                }
            }

            // Unlike charging, slot tracking applies only to the local player's pockets and to
            // valid slot numbers.
            if (pocketEvent.PlayerKey != LocalKey() || pocketEvent.Valuable == null
                || pocketEvent.Slot < 0 || pocketEvent.Slot >= SlotCount)
            {
                return;
            }
            var charm = CharmsApi.CharmOf(pocketEvent.Valuable);
            if (charm == null)
            {
                return;
            }
            // The slot is released first, so a valuable already recorded there is dropped by its
            // charm before the new one is carried.
            Release(pocketEvent.Slot);
            SlotValuables[pocketEvent.Slot] = pocketEvent.Valuable;
            SlotCharms[pocketEvent.Slot] = charm;
            charm.Carry(pocketEvent.Valuable);
        }

        private static void OnRemoved(PocketEvent pocketEvent)
        {
            if (pocketEvent.Valuable != null)
            {
                // Removal stops charging with no UsesCharge check; ChargeRemoved ignores valuables
                // that have no entry.
                ChargeRemoved(pocketEvent.Valuable);
            }
            if (pocketEvent.PlayerKey != LocalKey() || pocketEvent.Slot < 0 || pocketEvent.Slot >= SlotCount)
            {
                return;
            }
            Release(pocketEvent.Slot);
        }

        /// <summary>
        /// Clears both slot entries first, then tells the charm: Drop for the known valuable, or
        /// DropAll when the valuable reference is null. An empty slot returns after the clear.
        /// </summary>
        private static void Release(int slot)
        {
            var charm = SlotCharms[slot];
            var valuable = SlotValuables[slot];
            SlotCharms[slot] = null;
            SlotValuables[slot] = null;
            if (charm == null)
            {
                return;
            }
            if (valuable != null)
            {
                charm.Drop(valuable);
            }
            else
            {
                charm.DropAll();
            }
        }

        /// <summary>
        /// The key compared with PocketEvent.PlayerKey: int.MinValue when there is no local avatar,
        /// -1 in singleplayer, otherwise the avatar's Photon view id.
        /// </summary>
        private static int LocalKey()
        {
            var avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                return int.MinValue;
            }
            if (!SemiFunc.IsMultiplayer())
            {
                return -1;
            }
            return avatar.photonView.ViewID;
        }
    }

    internal sealed class CharmWear : Photon.Pun.MonoBehaviourPun
    {
        internal const int QuietBreakLevel = -77;

        private ValuableObject valuable;
        /// <summary>
        /// -1 while the item is not both dead and pocketed; otherwise the time it was first seen in
        /// that state.
        /// </summary>
        private float deadSince = -1f;

        private void Awake()
        {
            valuable = GetComponent<ValuableObject>();
        }

        // Only the master runs it: once a pocketed item has been dead for
        // 0.5 s, it is destroyed.
        private void Update()
        {
            if (valuable == null || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            var grab = valuable.physGrabObject;
            if (grab == null || !grab.dead || !PocketsApi.IsPocketed(valuable))
            {
                // Any frame in which the item is alive, not pocketed or has no grab object
                // restarts the wait.
                deadSince = -1f;
                return;
            }
            if (deadSince < 0f)
            {
                // The first dead frame only records the time. Example: if the item is first seen
                // dead at 12.0, nothing happens at 12.4, and at 12.6 it is destroyed.
                deadSince = Time.time;
                return;
            }
            if (Time.time - deadSince > 0.5f)
            {
                deadSince = -1f;
                OwnerCharm()?.LogDebug(valuable.name + " is worn out in a pocket: destroying it");
                grab.DestroyPhysGrabObject();
            }
        }

        // Wear goes through the impact detector; the request goes through
        // the master only.
        internal void RequestWear(float percent, bool quiet = false)
        {
            // The break point is one unit above the local avatar if there is one, otherwise the
            // valuable's own position. On a client it is worked out locally and sent along with
            // the RPC.
            var at = PlayerAvatar.instance != null
                ? PlayerAvatar.instance.transform.position + Vector3.up
                : transform.position;
            // Singleplayer and the master apply wear directly; any other client asks the master
            // through RequestWearRpc.
            if (!SemiFunc.IsMultiplayer() || Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                ApplyWear(percent, at, quiet);
            }
            else
            {
                photonView.RPC("RequestWearRpc", Photon.Pun.RpcTarget.MasterClient, percent, at, quiet);
            }
        }

        [Photon.Pun.PunRPC]
        private void RequestWearRpc(float percent, Vector3 at, bool quiet)
        {
            // Ignored on any non-master, and the percent from the calling client is clamped to the
            // range 0 to 100 before use.
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return;
            }
            ApplyWear(Mathf.Clamp(percent, 0f, 100f), at, quiet);
        }

        // The loss comes from `WearMath`, then the wear handlers may amend
        // it; it is capped at the current value. `QuietBreakLevel` marks a
        // quiet break.
        private void ApplyWear(float percent, Vector3 at, bool quiet)
        {
            if (valuable == null || !PocketsApi.IsPocketed(valuable))
            {
                return; // The drop beat the request.
            }
            var detector = valuable.physGrabObject != null ? valuable.physGrabObject.impactDetector : null;
            if (detector == null)
            {
                return;
            }
            // The multiplier is fixed at 1 here. Example: original 1000, current 300 and percent 2
            // give round(1000 × 0.02) = 20; with current at 15, the loss would be capped to 15.
            var loss = WearMath.ValueLost(
                valuable.dollarValueOriginal, valuable.dollarValueCurrent, percent, 1f);
            if (loss <= 0f)
            {
                return;
            }

            var context = new WearContext(valuable, CharmsApi.CarrierOf(valuable), loss);
            CharmsApi.RunWearHandlers(context);
            // Handlers may change context.Loss. A negative result becomes zero and anything above
            // the current value is capped, so a handler can cancel the wear by setting zero or
            // less.
            loss = context.Loss < 0f
                ? 0f
                : System.Math.Min(context.Loss, valuable.dollarValueCurrent);
            if (loss <= 0f)
            {
                return;
            }

            OwnerCharm()?.LogDebug(string.Format(
                "Wear {0}: -{1:0} (original {2:0}, current {3:0}, {4:0.#}%)",
                valuable.name, loss, valuable.dollarValueOriginal, valuable.dollarValueCurrent, percent));
            // The loss goes to the detector's Break with either the quiet marker or the detector's
            // light break level as the level argument.
            detector.Break(loss, at, quiet ? QuietBreakLevel : detector.breakLevelLight, true);
            OwnerCharm()?.LogDebug(string.Format(
                "After wear {0}: current {1:0}, dead {2}",
                valuable.name, valuable.dollarValueCurrent,
                valuable.physGrabObject != null && valuable.physGrabObject.dead));
        }

        private Charm OwnerCharm()
        {
            return valuable != null ? CharmsApi.CharmOf(valuable) : null;
        }
    }

    // For charm authors: places a charm's own valuable in front of the
    // player once the level is ready.
    internal static class DebugSpawner
    {
        /// <summary>
        /// Run waits at most this long for the level to generate, then a further SettleSeconds
        /// before placing anything.
        /// </summary>
        private const float WaitForLevelSeconds = 60f;
        private const float SettleSeconds = 2f;
        private const float SpawnDistance = 2.5f;
        /// <summary>
        /// Each later charm is offset this far to the player's right: index 0 is centred, index 1
        /// is half a unit right, and so on.
        /// </summary>
        private const float SideStep = 0.5f;

        // Every size folder under Valuables/.
        private static readonly string[] SizeFolders =
        {
            "01 Tiny", "02 Small", "03 Medium", "04 Big", "05 Wide", "06 Tall", "07 Very Tall",
        };

        internal static IEnumerator Run()
        {
            // Exits at once when no charm has DebugMode set.
            if (!AnyDebugCharm())
            {
                yield break;
            }

            var deadline = Time.time + WaitForLevelSeconds;
            while (Time.time < deadline && !LevelReady())
            {
                yield return null;
            }
            yield return new WaitForSeconds(SettleSeconds);

            // After waiting, it gives up unless the level is ready, the run is in a level and this
            // client is the host or in singleplayer.
            if (!LevelReady() || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                yield break;
            }
            var avatar = PlayerAvatar.instance;
            var index = 0;
            foreach (var charm in CharmsApi.All)
            {
                if (charm.DebugMode && TryPlace(charm, avatar, index))
                {
                    index++; // Several charms: side by side, not inside one another.
                }
            }
        }

        // Host-only: the first of the charm's prefabs that is found is placed.
        internal static bool TryPlace(Charm charm, PlayerAvatar avatar, int index)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                charm.LogDebug(
                    "Only the host (or a singleplayer game) can place a valuable.");
                return false;
            }
            // Prefab names are tried in order. A name not found under any size folder is skipped,
            // but a failed spawn of a found prefab stops the search and falls through to the
            // warning.
            foreach (var prefabName in charm.ValuablePrefabNames)
            {
                var resourcePath = FindResourcePath(prefabName);
                if (resourcePath == null)
                {
                    continue;
                }
                var where = FloorPosition(avatar, index);
                if (!Spawn(resourcePath, where, Quaternion.identity))
                {
                    break;
                }
                charm.LogDebug("Debug mode: placed " + prefabName + " at " + where);
                return true;
            }
            CharmCorePlugin.Logger.LogWarning(
                "Debug mode: could not find a valuable to place for charm '"
                + charm.Id + "' (" + string.Join(", ", charm.ValuablePrefabNames) + ").");
            return false;
        }

        // From CharmTracker.Update: consume the spawn switches and place
        // where the player is; a switch that cannot be served is reported.
        internal static void ServeSpawnSwitches()
        {
            // Counts only successful placements, so charms placed in the same pass stand side by
            // side.
            var index = 0;
            foreach (var charm in CharmsApi.All)
            {
                if (charm.DebugMode)
                {
                    // Debug charms reread their config file on every pass, once per second, before
                    // their switch is checked.
                    charm.ReloadConfigFile();
                }
                bool planned;
                // False means no switch is pending. When planned is false, the request is reported
                // as needing DebugMode.
                if (!charm.ConsumeSpawnRequest(out planned))
                {
                    continue;
                }
                var avatar = PlayerAvatar.instance;
                if (!planned)
                {
                    CharmCorePlugin.Logger.LogWarning(
                        "Charm '" + charm.Id + "': Debug.SpawnNow needs Debug.DebugMode to be on;"
                        + " the switch was turned off.");
                }
                else if (avatar == null || !SemiFunc.RunIsLevel())
                {
                    CharmCorePlugin.Logger.LogWarning(
                        "Charm '" + charm.Id + "': Debug.SpawnNow only works inside a level;"
                        + " the switch was turned off.");
                }
                else if (TryPlace(charm, avatar, index))
                {
                    index++;
                }
            }
        }

        private static bool AnyDebugCharm()
        {
            foreach (var charm in CharmsApi.All)
            {
                if (charm.DebugMode)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool LevelReady()
        {
            return LevelGenerator.Instance != null
                && LevelGenerator.Instance.Generated
                && PlayerAvatar.instance != null;
        }

        // In front of the player (ignoring pitch), on the first floor hit.
        private static Vector3 FloorPosition(PlayerAvatar avatar, int index)
        {
            var xform = avatar.transform;
            // Projecting forward onto the horizontal plane and normalising it drops the look
            // pitch, and right is the horizontal direction at right angles to it.
            var forward = Vector3.ProjectOnPlane(xform.forward, Vector3.up).normalized;
            var right = Vector3.Cross(Vector3.up, forward);
            var start = xform.position + forward * SpawnDistance + right * (SideStep * index);
            RaycastHit hit;
            var floor = SemiFunc.LayerMaskGetVisionObstruct();
            // The ray starts 2 units above the target point and reaches 6 units down, so floors up
            // to 4 units below the target are found. The hit point is raised by 0.2; with no hit,
            // the unadjusted point is used.
            if (Physics.Raycast(start + Vector3.up * 2f, Vector3.down, out hit, 6f, floor))
            {
                return hit.point + Vector3.up * 0.2f;
            }
            return start;
        }

        private static string FindResourcePath(string prefabName)
        {
            // Folders are tried in SizeFolders order, and the first path that loads a GameObject
            // wins.
            foreach (var size in SizeFolders)
            {
                var path = "Valuables/" + size + "/" + prefabName;
                if (Resources.Load<GameObject>(path) != null)
                {
                    return path;
                }
            }
            return null;
        }

        private static bool Spawn(string resourcePath, Vector3 position, Quaternion rotation)
        {
            // In multiplayer Photon creates a room object from the same resource path; in
            // singleplayer the loaded prefab is instantiated locally.
            if (SemiFunc.IsMultiplayer())
            {
                return Photon.Pun.PhotonNetwork.InstantiateRoomObject(resourcePath, position, rotation) != null;
            }

            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null)
            {
                return false;
            }
            Object.Instantiate(prefab, position, rotation);
            return true;
        }
    }
}
