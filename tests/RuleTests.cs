/*
 * Checks the pure rules beneath the jobs directly: wear loss, the charge and cooldown timers, slot
 * layout, and info text composition. It also checks the guards on the game-facing paths. Settings
 * fall back to local values, network events and host requests are dropped when malformed or from
 * the wrong sender, and patches leave some calls to the game. Each test starts on a fresh level
 * and feeds crafted inputs, including raw EventData, straight to the receivers.
 */
using CharmCore.Domain;
using CharmCore.Net;
using ExitGames.Client.Photon;
using Photon.Pun;
using Pockets.Api;
using TMPro;
using UnityEngine;
using Xunit;
using static CharmCore.Tests.TestGame;

namespace CharmCore.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// A fresh level per test keeps charm state, handlers and room flags from carrying over
        /// between tests.
        /// </summary>
        public RuleTests()
        {
            NewLevel();
        }

        [Fact]
        public void WearMath_RoundsRaisesToOneCapsAndReadsEmptyFractions()
        {
            // The loss is the percent times the multiplier of the first value, so 2 percent of
            // 1000 is 20, but never more than the second value, so 12 caps it. Also, 2.5 percent
            // of 200 gives 5, a loss under one such as 0.1 is raised to 1, and a multiplier of 0
            // takes nothing.
            Assert.Equal(20f, WearMath.ValueLost(1000f, 1000f, 2f, 1f));
            Assert.Equal(12f, WearMath.ValueLost(1000f, 12f, 2f, 1f));
            Assert.Equal(5f, WearMath.ValueLost(200f, 200f, 2.5f, 1f));
            Assert.Equal(1f, WearMath.ValueLost(10f, 10f, 1f, 1f));
            Assert.Equal(0f, WearMath.ValueLost(1000f, 1000f, 2f, 0f));
            // The cooldown fraction is remaining over total, so 3 of 10 is 0.3. It is capped at 1,
            // and a zero total gives 0 instead of dividing by zero.
            Assert.Equal(0.3f, WearMath.CooldownFraction(3f, 10f), 5);
            Assert.Equal(1f, WearMath.CooldownFraction(20f, 10f));
            Assert.Equal(0f, WearMath.CooldownFraction(5f, 0f));
        }

        [Fact]
        public void ChargeTimer_BanksRemovedTimeKeepsTheFirstStoreAndRestartsOnSpend()
        {
            var timer = new ChargeTimer();
            // The second Store is ignored because the timer already runs from 10. Removing at 14
            // banks 4 seconds, and storing again at 20 adds 3 by time 23, giving 7 in all.
            timer.Store(10f);
            timer.Store(12f);
            timer.Remove(14f);
            timer.Store(20f);
            Assert.Equal(7f, timer.Seconds(23f));
            // The fraction is seconds over the full time, 7 of 10. It caps at 1 when the seconds
            // exceed the full time, and a full time of 0 reads as already full.
            Assert.Equal(0.7f, timer.Fraction(23f, 10f), 5);
            Assert.Equal(1f, timer.Fraction(23f, 5f));
            Assert.Equal(1f, timer.Fraction(23f, 0f));
            // Spend restarts counting from 25 and drops the banked time, so one second shows at
            // 26. Asking for a time before the restart gives 0 rather than a negative count.
            timer.Spend(25f);
            Assert.Equal(1f, timer.Seconds(26f));
            Assert.Equal(0f, timer.Seconds(24f));
        }

        [Fact]
        public void CooldownTimer_CountsDownAndStaysReadyForNoSeconds()
        {
            var timer = new CooldownTimer();
            // Started at 5 for 3 seconds, the timer has 2 left at 6 and is ready by 8. A
            // zero-length start is ready at once and reports a total of 0.
            timer.Start(5f, 3f);
            Assert.Equal(2f, timer.Remaining(6f));
            Assert.False(timer.IsReady(6f));
            Assert.True(timer.IsReady(8f));
            timer.Start(5f, 0f);
            Assert.True(timer.IsReady(5f));
            Assert.Equal(0f, timer.Total);
        }

        [Fact]
        public void SlotLayout_SplitsASlotIntoOverlappingBoxesAndAnEmptySlotIntoNothing()
        {
            // For arguments 0, 50, 100 and 0, the seconds box is 48 by 56 and centered at 69. The
            // value box is centered at 33, and at 25 across. Making the third argument 0 collapses
            // both boxes to zero size.
            SlotLayout.Split(0f, 50f, 100f, 0f, out var seconds, out var value);
            Assert.Equal((48f, 56f), (seconds.Width, seconds.Height));
            Assert.Equal(69f, seconds.CenterY, 3);
            Assert.Equal(33f, value.CenterY, 3);
            Assert.Equal(25f, value.CenterX);
            SlotLayout.Split(0f, 50f, 0f, 0f, out seconds, out value);
            Assert.Equal(0f, seconds.Width);
            Assert.Equal(0f, value.Height);
        }

        [Fact]
        public void InfoText_DropsTheNameWithoutADescription()
        {
            // A blank or null description makes the whole text empty, name included. Otherwise the
            // description is trimmed and wrapped in the smaller white style under the name.
            Assert.Equal(string.Empty, InfoText.Compose("Amulet", "  "));
            Assert.Equal(string.Empty, InfoText.Compose("Amulet", null));
            Assert.Equal("Amulet\n<size=80%><color=#FFFFFF>Glows</color></size>", InfoText.Compose("Amulet", " Glows "));
        }

        [Fact]
        public void InfoText_ABrokenDescriptionShowsNothingAndWarns()
        {
            // A charm whose description fails logs a warning and shows no text; the flag is
            // cleared again right after the captured frame.
            Amulet.BrokenDescription = true;
            PhysGrabber.instance.grabbed = true;
            PhysGrabber.instance.grabbedPhysGrabObject = Spawn().physGrabObject;
            var output = Capture(() => Frame.Step(0.25f));
            Amulet.BrokenDescription = false;
            Assert.Equal(string.Empty, ItemInfoUI.instance.shownText);
            Assert.Contains("could not give its description", output);
        }

        [Fact]
        public void HostSettings_FallBackOutsideARoomAndOnAWrongType()
        {
            // As a peer, room values are used only when they have the expected type. An int 2 for
            // the multiplier and the string "no" for the enable flag are ignored in favor of the
            // local 1 and true, while a float 3 is used. Out of the room, the local 1 returns.
            JoinRoom(asHost: false);
            var room = PhotonNetwork.CurrentRoom.CustomProperties;
            room["core.wear"] = 2;
            room["core.enabled"] = "no";
            Assert.Equal(1f, ConfigurationController.WearMultiplier);
            Assert.True(ConfigurationController.CoreEnabled);
            room["core.wear"] = 3f;
            Assert.Equal(3f, ConfigurationController.WearMultiplier);
            PhotonNetwork.InRoom = false;
            Assert.Equal(1f, ConfigurationController.WearMultiplier);
        }

        [Fact]
        public void ChargeEvents_DropMalformedPayloadsAndEventsFromAnyoneButTheHost()
        {
            JoinRoom(asHost: false);
            var amulet = Spawn();
            PocketsApi.Store(Key(Peer), 0, amulet);
            // Five seconds in the peer's pocket give a charge of 0.5, which must survive every
            // event below: a bare string, a one-element array, a string view ID, and a well-formed
            // payload from sender 2.
            Run(5f);
            var viewId = amulet.GetComponent<PhotonView>().ViewID;
            foreach (var (sender, content) in new (int, object)[]
            {
                (1, "amulet"), (1, new object[] { "amulet" }), (1, new object[] { "amulet", "7" }),
                (2, new object[] { "amulet", viewId }),
            })
            {
                ChargeEvents.Receive(new EventData { Code = ChargeEvents.EventCode, Sender = sender, CustomData = content });
            }
            Assert.Equal(0.5f, Amulet.ChargeFraction(amulet), 3);
        }

        [Fact]
        public void HostRequests_DropMalformedPayloadsNonHostsAndSendersWhoDoNotCarryTheCharm()
        {
            JoinRoom(asHost: true);
            var amulet = Spawn();
            EventData Request(object content) =>
                new EventData { Code = HostRequests.EventCode, Sender = 2, CustomData = content };

            // Each of these requests fails one check: the sender does not carry the charm yet, the
            // action is not a string, the array lacks its third element, the core is off, or the
            // local player is not host.
            HostRequests.Receive(Request(new object[] { "amulet", "glow", null }));
            PocketsApi.Store(Key(Peer), 0, amulet);
            HostRequests.Receive(Request(new object[] { "amulet", 5, null }));
            HostRequests.Receive(Request(new object[] { "amulet", "glow" }));
            Entry<bool>(CoreConfig, "General", "Enabled").Value = false;
            HostRequests.Receive(Request(new object[] { "amulet", "glow", null }));
            Entry<bool>(CoreConfig, "General", "Enabled").Value = true;
            JoinRoom(asHost: false);
            HostRequests.Receive(Request(new object[] { "amulet", "glow", null }));
            Assert.Empty(Amulet.Requests);

            JoinRoom(asHost: true);
            // Arguments that are not an array are taken as no arguments, so the request is
            // recorded with an empty list.
            HostRequests.Receive(Request(new object[] { "amulet", "glow", "not an array" }));
            Assert.Empty(Assert.Single(Amulet.Requests).Args);
        }

        [Fact]
        public void CharmActions_DoNothingWhileTheCoreIsOff()
        {
            var amulet = Spawn();
            PocketsApi.Store(-1, 0, amulet);
            Entry<bool>(CoreConfig, "General", "Enabled").Value = false;
            // With the core off, every action does nothing: no cooldown starts, no value is lost,
            // no request is recorded, and the charge built over 2 seconds is not spent.
            Amulet.StartCooldown();
            Amulet.Wear(amulet);
            Amulet.SendHostRequest("glow");
            Run(2f);
            Amulet.SpendCharge(amulet);
            Assert.Equal(0f, Amulet.CooldownRemaining);
            Assert.Equal(1000f, amulet.dollarValueCurrent);
            Assert.Empty(Amulet.Requests);
            Assert.True(Amulet.ChargeFraction(amulet) > 0f);
        }

        [Fact]
        public void Wear_ADropBeforeTheHostActsOrANegativeHandlerLossTakesNothing()
        {
            JoinRoom(asHost: false);
            var amulet = Spawn();
            PocketsApi.Store(Key(Peer), 0, amulet);
            // The peer's wear RPC reaches the host only after the peer took the item out, so the
            // host takes nothing.
            Amulet.Wear(amulet);
            PocketsApi.Remove(Key(Peer), 0);
            JoinRoom(asHost: true);
            PhotonNetwork.SentRpcs[0].Deliver();
            Assert.Equal(1000f, amulet.dollarValueCurrent);

            PocketsApi.Store(Key(Local), 0, amulet);
            // A handler that sets a negative loss leaves the value at 1000 instead of raising it.
            Amulet.OnWear = context => context.Loss = -5f;
            Amulet.Wear(amulet);
            Assert.Equal(1000f, amulet.dollarValueCurrent);
        }

        [Fact]
        public void BreakPatch_LeavesOtherLevelsToTheGameAndDropsQuietBreaksFromNonMasters()
        {
            JoinRoom(asHost: true);
            var amulet = Spawn();
            JoinRoom(asHost: false);
            var view = amulet.GetComponent<PhotonView>();
            // The item is spawned as host and the RPC is invoked as a peer. With -77 as the third
            // argument, the value stays at 1000 and nothing is printed.
            var output = Capture(() => view.RPC("BreakRPC", RpcTarget.All, 20f, Vector3.zero, -77, true));
            Assert.Equal(1000f, amulet.dollarValueCurrent);
            Assert.Equal(string.Empty, output);

            // With 1 as the third argument, the default 20 is taken and the break effect plays.
            output = Capture(() => view.RPC("BreakRPC", RpcTarget.All, 20f, Vector3.zero, 1, true));
            Assert.Equal(980f, amulet.dollarValueCurrent);
            Assert.Contains("Break effect played", output);
        }

        [Fact]
        public void HurtPatch_LeavesHitsThatWouldNotLandToTheGameAndClampsNegativeDamage()
        {
            var health = Local.GetComponent<PlayerHealth>();
            var handled = 0;
            Amulet.OnHurt = context => handled++;
            health.godMode = true;
            // No handler runs for a hit while god mode is on, or while the local player is a peer
            // in a room, and health stays 100.
            health.Hurt(20, false);
            health.godMode = false;
            JoinRoom(asHost: false);
            health.Hurt(20, false);
            Assert.Equal(0, handled);
            Assert.Equal(100, health.health);

            PhotonNetwork.InRoom = false;
            // Outside a room the handler runs, and damage it sets below zero is clamped, so the
            // hit leaves health at 100.
            Amulet.OnHurt = context => context.Damage = -5;
            health.Hurt(20, false);
            Assert.Equal(100, health.health);
        }

        [Fact]
        public void SlotView_ShowsWholeSecondsFromTenUp()
        {
            var spot = Object.FindObjectsOfType<InventorySpot>()[0].transform;
            PocketsApi.Store(-1, spot.GetComponent<InventorySpot>().inventorySpotIndex, Spawn());
            Entry<float>(CharmConfig, "General", "CooldownSeconds").Value = 12.5f;
            // At 12.25 seconds left the label shows 13, whole seconds rounded up, rather than the
            // one decimal place shown below ten.
            Amulet.StartCooldown();
            Run(0.25f);
            Assert.Equal("13", spot.Find("CharmCooldownSeconds").GetComponent<TextMeshProUGUI>().text);
        }
    }
}
