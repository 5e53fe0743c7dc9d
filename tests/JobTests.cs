/*
 * Drives each charm job end to end through the TestGame helpers. Every test starts from a fresh
 * level and acts as a player or the Pockets API would: storing items, grabbing, and joining rooms
 * as host or peer. It then advances simulated time with Run or Frame.Step and asserts on charm
 * state, item values, room properties, sent Photon events and RPCs, and UI components. Host and
 * peer sides are tested by switching the local role with JoinRoom mid-test and then delivering
 * what was captured as sent, so the order of switching and delivering decides which side a message
 * reaches.
 */
using System.IO;
using System.Linq;
using CharmCore.Api;
using CharmCore.Net;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Pockets.Api;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CharmCore.Tests.TestGame;

namespace CharmCore.Tests
{
    // One test a job of ../shared/JOBS.md, each started as a player or a charm mod starts it.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor gives each test its own
        /// fresh level and no test sees charm state left by another.
        /// </summary>
        public JobTests()
        {
            NewLevel();
        }

        [Fact]
        public void Load_WritesSettingsAttachesPartsPatchesAndLogs()
        {
            // These lines come from the log and core settings file captured at plugin load; the
            // core settings are written with their defaults, such as a wear multiplier of 1.
            Assert.Contains("[Info: CharmCore] CharmCore 1.0.0 loaded!", LoadLog);
            Assert.Contains("[General]", LoadedCoreFile);
            Assert.Contains("Enabled = true", LoadedCoreFile);
            Assert.Contains("WearMultiplier = 1", LoadedCoreFile);
            Assert.Contains("ShowDescriptions = true", LoadedCoreFile);
            var plugin = Object.FindObjectsOfType<CharmCorePlugin>().Single();
            Assert.NotNull(plugin.GetComponent<CharmTracker>());
            Assert.NotNull(plugin.GetComponent<CharmRoomEvents>());
            Assert.NotNull(plugin.GetComponent<CharmCore.Ui.CharmInfoView>());
            // Exactly five methods carry Harmony patches after load, so adding or removing a patch
            // changes this count.
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void Register_BindsTheCharmsEntriesAndKnowsItsValuables()
        {
            // The charm's own settings file, separate from the core file, holds the general
            // entries plus the Glow and Debug sections.
            var file = File.ReadAllText(CharmConfig.ConfigFilePath);
            foreach (var line in new[] { "[General]", "Enabled = true", "WearPercent = 2", "CooldownSeconds = 5",
                "[Glow]", "Radius = 3", "[Debug]", "DebugMode = false", "SpawnNow = false" })
            {
                Assert.Contains(line, file);
            }
            Assert.Contains(Amulet, CharmsApi.All);
            // CharmOf maps a spawned item to the charm that registered its valuable and gives null
            // for an item no charm registered, here the vase.
            Assert.Same(Amulet, CharmsApi.CharmOf(Spawn()));
            Assert.Null(CharmsApi.CharmOf(Spawn(VasePath)));
        }

        [Fact]
        public void LevelStart_RereadsSettingsDropsCharmStateAndPublishes()
        {
            JoinRoom(asHost: true);
            var amulet = Spawn();
            // Key(Local) names the local player's pockets, which other tests reach with the key
            // -1.
            PocketsApi.Store(Key(Local), 0, amulet);
            Assert.Single(Amulet.Carried);
            // Editing the core file on disk between levels shows that StartLevel rereads it. After
            // one 0.25 second frame the carried list is cleared and the host has published the new
            // multiplier 2 under core.wear.
            File.WriteAllText(CoreConfig.ConfigFilePath,
                File.ReadAllText(CoreConfig.ConfigFilePath).Replace("WearMultiplier = 1", "WearMultiplier = 2"));

            GameScene.StartLevel();
            Frame.Step(0.25f);

            Assert.Empty(Amulet.Carried);
            Assert.Equal(2f, PhotonNetwork.CurrentRoom.CustomProperties["core.wear"]);
        }

        [Fact]
        public void Carry_FollowsTheLocalPocketSlots()
        {
            var first = Spawn();
            var second = Spawn();
            // Slot 3 does not count as carrying, so after both stores only the item in slot 0 is
            // carried, and emptying slot 0 empties the list.
            PocketsApi.Store(-1, 0, first);
            PocketsApi.Store(-1, 3, second);
            Assert.Equal(new[] { first }, Amulet.Carried);
            PocketsApi.Remove(-1, 0);
            Assert.Empty(Amulet.Carried);

            PocketsApi.Store(-1, 1, second);
            // After the pocketed item is destroyed, one frame is enough for it to leave the
            // carried list.
            Object.Destroy(second.gameObject);
            Frame.Step(0.25f);
            Assert.Empty(Amulet.Carried);

            PocketsApi.Store(-1, 2, first);
            Run(4f);
            // Ending the level clears the carried list and the charge, so the four seconds the
            // item spent in slot 2 read back as 0.
            GameScene.EndLevel();
            Run(1f);
            Assert.Empty(Amulet.Carried);
            Assert.Equal(0f, Amulet.ChargeFraction(first));
        }

        [Fact]
        public void Charge_BanksStoredTimeAndTheHostsSpendReachesPeers()
        {
            JoinRoom(asHost: true);
            var amulet = Spawn();
            // The peer pockets the item, so it is not in the local carried list, yet its charge
            // still grows. Four seconds stored, then three seconds out of the pocket that add
            // nothing, give 4 of the 10 seconds a full charge takes: 0.4.
            PocketsApi.Store(Key(Peer), 0, amulet);
            Assert.Empty(Amulet.Carried);
            Run(4f);
            PocketsApi.Remove(Key(Peer), 0);
            Run(3f);
            Assert.Equal(0.4f, Amulet.ChargeFraction(amulet), 3);

            // One more second in the local pocket brings the charge to 5 of 10 seconds, 0.5.
            // Spending resets it to 0 and sends one charge event to the other players only.
            PocketsApi.Store(Key(Local), 0, amulet);
            Run(1f);
            Assert.Equal(0.5f, Amulet.ChargeFraction(amulet), 3);
            Amulet.SpendCharge(amulet);
            Assert.Equal(0f, Amulet.ChargeFraction(amulet));
            var sent = PhotonNetwork.SentEvents.Single(e => e.Data.Code == ChargeEvents.EventCode);
            Assert.Equal(ReceiverGroup.Others, sent.Receivers);

            // Two more seconds would leave 0.2, so reading 0 after the host's event is delivered
            // on the peer shows that the event resets the charge there too.
            Run(2f);
            JoinRoom(asHost: false);
            PhotonNetwork.Deliver(sent.Data);
            Assert.Equal(0f, Amulet.ChargeFraction(amulet));
        }

        [Fact]
        public void Cooldown_RunsForTheHostsSeconds()
        {
            // With no room joined the cooldown uses the charm's own 5 seconds, so 3 remain after
            // 2. Once it has run out, a peer takes the length from the room property instead, here
            // 8.
            Amulet.StartCooldown();
            Run(2f);
            Assert.Equal(3f, Amulet.CooldownRemaining);
            Assert.Equal(5f, Amulet.CooldownTotal);

            Run(3f);
            JoinRoom(asHost: false);
            PhotonNetwork.CurrentRoom.CustomProperties[Amulet.CooldownKey] = 8f;
            Amulet.StartCooldown();
            Assert.Equal(8f, Amulet.CooldownRemaining);
        }

        [Fact]
        public void SlotView_VeilsAndLabelsAChargingOrCoolingCharmAndPutsTheValueBack()
        {
            // The pocket spot with index 1 receives the item, and its PocketValue text is what the
            // view resizes while the charm overlay shows.
            var spot = Object.FindObjectsOfType<InventorySpot>().Single(s => s.inventorySpotIndex == 1).transform;
            PocketsApi.Store(-1, 1, Spawn());
            var value = spot.Find("PocketValue").GetComponent<TextMeshProUGUI>().rectTransform;
            // After 4 of the 10 charge seconds, the veil covers the missing 0.6, the label reads
            // 40%, and the value text shrinks to a 48 by 56 box.
            Run(4f);

            var veil = spot.Find("CharmCooldown").GetComponent<Image>();
            var label = spot.Find("CharmCooldownSeconds").GetComponent<TextMeshProUGUI>();
            Assert.True(veil.enabled);
            Assert.Equal(0.6f, veil.fillAmount, 3);
            Assert.Equal("40%", label.text);
            Assert.Equal(48f, value.sizeDelta.x);
            Assert.Equal(56f, value.sizeDelta.y);

            // Six more seconds complete the charge, so the veil and label hide and the value text
            // gets its 50 wide box and -30 offset back.
            Run(6f);
            Assert.False(veil.enabled);
            Assert.False(label.enabled);
            Assert.Equal(50f, value.sizeDelta.x);
            Assert.Equal(-30f, value.anchoredPosition.y);

            // A cooldown switches the label to seconds left: 5 minus 0.5 is 4.5, and the veil
            // fills 4.5 of 5, which is 0.9.
            Amulet.StartCooldown();
            Run(0.5f);
            Assert.True(veil.enabled);
            Assert.Equal("4.5", label.text);
            Assert.Equal(0.9f, veil.fillAmount, 3);
        }

        [Fact]
        public void InfoText_ShowsTheHeldCharmUnlessTurnedOff()
        {
            // Marking the grabber as holding the amulet makes the next frame show the charm's name
            // and its styled description in the item info text.
            PhysGrabber.instance.grabbed = true;
            PhysGrabber.instance.grabbedPhysGrabObject = Spawn().physGrabObject;
            Frame.Step(0.25f);
            Assert.Equal("Test Amulet\n<size=80%><color=#FFFFFF>Press <u><b>INTERACT</b></u> to glow.</color></size>",
                ItemInfoUI.instance.shownText);

            // Each pass starts a new level and turns off one switch: the core's description
            // setting, the core itself, or the charm. Any one of them leaves the info text empty.
            foreach (var (section, key) in new[] { (CoreConfig, "ShowDescriptions"), (CoreConfig, "Enabled"), (CharmConfig, "Enabled") })
            {
                NewLevel();
                Entry<bool>(section, "General", key).Value = false;
                PhysGrabber.instance.grabbed = true;
                PhysGrabber.instance.grabbedPhysGrabObject = Spawn().physGrabObject;
                Frame.Step(0.25f);
                Assert.Equal(string.Empty, ItemInfoUI.instance.shownText);
            }
        }

        [Fact]
        public void Wear_TakesThePercentTimesTheHostsMultiplierThroughTheHandlers()
        {
            var amulet = Spawn();
            PocketsApi.Store(-1, 0, amulet);
            // Two percent of the 1000 value times multiplier 2 is a loss of 40. The handler sees
            // it with the local player as carrier and cuts 10, so 30 is taken, leaving 970, and
            // the break effect is played.
            Entry<float>(CoreConfig, "General", "WearMultiplier").Value = 2f;
            WearContext seen = null;
            Amulet.OnWear = context =>
            {
                seen = context;
                context.Loss -= 10f;
            };

            var output = Capture(() => Amulet.Wear(amulet));

            Assert.Equal(970f, amulet.dollarValueCurrent);
            Assert.Same(Local, seen.Carrier);
            Assert.Contains("Break effect played", output);
        }

        [Fact]
        public void Wear_APeersRequestReachesTheHostByRpc()
        {
            // As a peer, the wear call changes nothing locally; it sends an RPC to the master
            // client. Only when that RPC is delivered with the local role switched to host is the
            // default 20 taken from 1000.
            JoinRoom(asHost: false);
            var amulet = Spawn();
            PocketsApi.Store(Key(Peer), 0, amulet);
            Amulet.Wear(amulet);
            Assert.Equal(1000f, amulet.dollarValueCurrent);

            JoinRoom(asHost: true);
            PhotonNetwork.SentRpcs.Single(rpc => rpc.Target == RpcTarget.MasterClient).Deliver();
            Assert.Equal(980f, amulet.dollarValueCurrent);
        }

        [Fact]
        public void Wear_QuietBreakLosesValueSilentlyAndADeadPocketedItemIsDestroyed()
        {
            var amulet = Spawn();
            // The loss is still 20, what a 1000 item loses, not 2 percent of the 160 left. The
            // quiet flag keeps the break effect from playing, and the item is marked dead.
            amulet.dollarValueCurrent = 160f;
            PocketsApi.Store(-1, 0, amulet);

            var output = Capture(() => Amulet.Wear(amulet, quiet: true));

            Assert.Equal(140f, amulet.dollarValueCurrent);
            Assert.True(amulet.physGrabObject.dead);
            Assert.DoesNotContain("Break effect played", output);
            // The dead item survives half a second and is gone after a full second, where Unity's
            // overloaded == reports the destroyed object as null. The next frame drops it from the
            // carried list.
            Run(0.5f);
            Assert.False(amulet == null);
            Run(0.5f);
            Assert.True(amulet == null);
            Frame.Step(0.25f);
            Assert.Empty(Amulet.Carried);
        }

        [Fact]
        public void Hurt_HandlersChangeDamageAndGrantInvincibility()
        {
            // A hit of 20 halved by the handler takes 10 from 100, leaving 90, and the handler's 2
            // seconds become the invincibility timer. The handler also saw the enemy index 3 and
            // the health before the hit.
            var health = Local.GetComponent<PlayerHealth>();
            PlayerHurtContext seen = null;
            Amulet.OnHurt = context =>
            {
                seen = context;
                context.Damage /= 2;
                context.InvincibleSecondsAfter = 2f;
            };

            health.Hurt(20, false, 3, false);

            Assert.Equal(90, health.health);
            Assert.Equal(2f, health.invincibleTimer);
            Assert.Equal(3, seen.EnemyIndex);
            Assert.Equal(100, seen.Health);

            // The timer is cleared first so the second hit is not blocked by invincibility; a
            // cancelling handler then leaves health at 90.
            health.invincibleTimer = 0f;
            Amulet.OnHurt = context => context.Cancel = true;
            health.Hurt(20, false);
            Assert.Equal(90, health.health);
        }

        [Fact]
        public void HostRequests_TheHostHandlesItsOwnAtOnceAndAPeersWhenItCarriesTheCharm()
        {
            // Before any room is joined the request is handled at once, recorded with the local
            // player as sender and 3 as its only argument.
            Amulet.SendHostRequest("glow", 3);
            Assert.Equal((Local, "glow"), (Amulet.Requests.Single().Sender, Amulet.Requests.Single().Action));
            Assert.Equal(new object[] { 3 }, Amulet.Requests.Single().Args);

            NewLevel();
            JoinRoom(asHost: false);
            var amulet = Spawn();
            PocketsApi.Store(Key(Peer), 0, amulet);
            // A peer's request is sent as an event instead of being handled locally. The host
            // accepts it because the peer carries the charm, and it records the peer as sender.
            Amulet.SendHostRequest("glow", 4);
            Assert.Empty(Amulet.Requests);

            JoinRoom(asHost: true);
            PhotonNetwork.Deliver(PhotonNetwork.SentEvents.Single(e => e.Data.Code == HostRequests.EventCode).Data);
            Assert.Same(Peer, Amulet.Requests.Single().Sender);
            Assert.Equal(new object[] { 4 }, Amulet.Requests.Single().Args);
        }

        [Fact]
        public void HostSettings_TheHostPublishesAndPeersReadItsValues()
        {
            // Joining as host publishes core and charm values under room keys made of a prefix and
            // the entry name. Changing a local entry afterwards republishes it at once.
            JoinRoom(asHost: true);
            var room = PhotonNetwork.CurrentRoom.CustomProperties;
            Assert.Equal(true, room["core.enabled"]);
            Assert.Equal(2f, room["amulet.wear"]);
            Assert.Equal(5f, room["amulet.cooldown"]);
            Assert.Equal(3f, room["amulet.Radius"]);
            Entry<bool>(CharmConfig, "General", "Enabled").Value = false;
            Assert.Equal(false, room["amulet.enabled"]);

            // As a peer, room values win over local entries: the local enable has no effect and
            // the radius reads 7. Once out of the room, the local values true and 3 apply again.
            JoinRoom(asHost: false);
            room["amulet.Radius"] = 7f;
            Entry<bool>(CharmConfig, "General", "Enabled").Value = true;
            Assert.False(Amulet.IsEnabled);
            Assert.Equal(7f, Amulet.Radius.Value);

            PhotonNetwork.InRoom = false;
            Assert.True(Amulet.IsEnabled);
            Assert.Equal(3f, Amulet.Radius.Value);
        }

        [Fact]
        public void DebugSpawn_PlacesTheCharmsValuableAtLevelStartAndOnSpawnNow()
        {
            // With DebugMode on, the level start places one charm valuable at (0, 0, 2.5) within 3
            // seconds. Positions are compared by their printed form rather than as exact floats.
            Entry<bool>(CharmConfig, "Debug", "DebugMode").Value = true;
            GameScene.StartLevel();
            Run(3f);
            Assert.Single(Object.FindObjectsOfType<ValuableObject>());
            Assert.Equal(new Vector3(0f, 0f, 2.5f).ToString(), Object.FindObjectsOfType<ValuableObject>()[0].transform.position.ToString());

            var spawnNow = Entry<bool>(CharmConfig, "Debug", "SpawnNow");
            // SpawnNow acts as a one-shot switch: it spawns a second valuable and is turned back
            // off.
            spawnNow.Value = true;
            Run(1f);
            Assert.False(spawnNow.Value);
            Assert.Equal(2, Object.FindObjectsOfType<ValuableObject>().Length);

            Entry<bool>(CharmConfig, "Debug", "DebugMode").Value = false;
            // Without DebugMode the switch is reset and a warning printed. Outside a level a
            // different warning is printed and the count stays at 2.
            spawnNow.Value = true;
            var output = Capture(() => Run(1f));
            Assert.False(spawnNow.Value);
            Assert.Contains("Debug.SpawnNow needs Debug.DebugMode", output);

            Entry<bool>(CharmConfig, "Debug", "DebugMode").Value = true;
            GameScene.EndLevel();
            spawnNow.Value = true;
            output = Capture(() => Run(1f));
            Assert.Contains("Debug.SpawnNow only works inside a level", output);
            Assert.Equal(2, Object.FindObjectsOfType<ValuableObject>().Length);
        }
    }
}
