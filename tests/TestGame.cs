using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CharmCore.Api;
using Photon.Pun;
using Photon.Realtime;
using Pockets.Api;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CharmCore.Tests
{
    // Plays the loader, a charm mod and the game for the tests. The plug-in is loaded once a run,
    // and every test starts from a clean level outside a room.
    internal static class TestGame
    {
        internal const string AmuletPath = "Valuables/02 Small/Test Amulet";
        internal const string VasePath = "Valuables/01 Tiny/Plain Vase";

        internal static readonly TestCharm Amulet = new TestCharm();
        internal static readonly PlayerAvatar Local;
        internal static readonly PlayerAvatar Peer;
        internal static readonly ConfigFile CoreConfig;
        internal static readonly ConfigFile CharmConfig;
        internal static readonly string LoadLog;
        internal static readonly string LoadedCoreFile;

        static TestGame()
        {
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Local = GameScene.Load();
            Peer = GameScene.AddPlayer(2);
            GameScene.AddValuablePrefab(AmuletPath, 1000f);
            GameScene.AddValuablePrefab(VasePath, 500f);
            CoreConfig = new GameObject("BepInEx Manager").AddComponent<CharmCorePlugin>().Config;
            Console.SetOut(console);
            LoadLog = output.ToString();
            LoadedCoreFile = File.ReadAllText(CoreConfig.ConfigFilePath);
            CharmConfig = new ConfigFile(Path.Combine("BepInEx", "config", "test.amulet.cfg"), true);
            CharmsApi.Register(Amulet, CharmConfig);
            CharmsApi.AddHurtHandler(context => Amulet.OnHurt?.Invoke(context));
            CharmsApi.AddWearHandler(context => Amulet.OnWear?.Invoke(context));
        }

        internal static void NewLevel()
        {
            foreach (var key in new[] { -1, 1, 2 })
            {
                for (var slot = 0; slot < 4; slot++)
                {
                    PocketsApi.Remove(key, slot);
                }
            }
            GameScene.EndLevel();
            foreach (var valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                UnityEngine.Object.Destroy(valuable.gameObject);
            }
            // Long enough for the tracker to see the level end and for any cooldown to run out.
            Frame.Step(10f);
            PhotonNetwork.InRoom = false;
            PhotonNetwork.MasterClient = null;
            PhotonNetwork.LocalPlayer = new Player(1);
            PhotonNetwork.CurrentRoom = new Room();
            PhotonNetwork.SentEvents.Clear();
            PhotonNetwork.SentRpcs.Clear();
            PlayerAvatar.instance = Local;
            var health = Local.GetComponent<PlayerHealth>();
            health.health = 100;
            health.invincibleTimer = 0f;
            health.godMode = false;
            PhysGrabber.instance.grabbed = false;
            ItemInfoUI.instance.shownText = string.Empty;
            Entry<bool>(CoreConfig, "General", "Enabled").Value = true;
            Entry<float>(CoreConfig, "General", "WearMultiplier").Value = 1f;
            Entry<bool>(CoreConfig, "General", "ShowDescriptions").Value = true;
            Entry<bool>(CharmConfig, "General", "Enabled").Value = true;
            Entry<float>(CharmConfig, "General", "CooldownSeconds").Value = 5f;
            Entry<bool>(CharmConfig, "Debug", "DebugMode").Value = false;
            Entry<bool>(CharmConfig, "Debug", "SpawnNow").Value = false;
            Amulet.OnHurt = null;
            Amulet.OnWear = null;
            Amulet.Requests.Clear();
            GameScene.StartLevel();
            Frame.Step(0.25f);
        }

        // Steps of a quarter second keep every time exact.
        internal static void Run(float seconds)
        {
            for (var step = 0; step < seconds * 4f; step++)
            {
                Frame.Step(0.25f);
            }
        }

        // A room of actor 1 (the local player's avatar) and actor 2 (the peer's); this client is
        // actor 1 as the host and actor 2 as the peer.
        internal static void JoinRoom(bool asHost)
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.LocalPlayer = new Player(asHost ? 1 : 2);
            PlayerAvatar.instance = asHost ? Local : Peer;
            PhotonNetwork.MasterClient = new Player(1);
        }

        // A valuable of the level, started as the game starts it: a room object in a room.
        internal static ValuableObject Spawn(string path = AmuletPath)
        {
            var spawned = PhotonNetwork.InRoom
                ? PhotonNetwork.InstantiateRoomObject(path, Vector3.zero, Quaternion.identity)
                : UnityEngine.Object.Instantiate(Resources.Load<GameObject>(path), Vector3.zero, Quaternion.identity);
            Frame.Step(0.25f);
            return spawned.GetComponent<ValuableObject>();
        }

        // The player's pocket key: -1 alone, the avatar's view id in a room.
        internal static int Key(PlayerAvatar avatar)
        {
            return PhotonNetwork.InRoom ? avatar.photonView.ViewID : -1;
        }

        internal static ConfigEntry<T> Entry<T>(ConfigFile file, string section, string key)
        {
            return file.Bind(section, key, default(T), string.Empty);
        }

        internal static string Capture(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    // A charm mod's charm: it charges in 10 s, cools down for 5 s, wears 2% and binds two settings.
    internal sealed class TestCharm : Charm
    {
        internal bool BrokenDescription;
        internal Action<PlayerHurtContext> OnHurt;
        internal Action<WearContext> OnWear;
        internal readonly List<(PlayerAvatar Sender, string Action, object[] Args)> Requests =
            new List<(PlayerAvatar, string, object[])>();

        public override string Id => "amulet";
        public override string DisplayName => "Test Amulet";
        public override IReadOnlyList<string> ValuablePrefabNames => new[] { "Test Amulet" };
        public override float ChargeSeconds => 10f;
        protected override string Description =>
            BrokenDescription ? throw new InvalidOperationException("broken") : "Press [interact] to glow.";
        protected override float DefaultWearPercent => 2f;
        protected override float? DefaultCooldownSeconds => 5f;

        internal CharmSetting<float> Radius { get; private set; }

        protected override void BindSettings()
        {
            Radius = BindSetting("Glow", "Radius", 3f, "How far the glow reaches.");
        }

        protected internal override void HandleHostRequest(PlayerAvatar sender, string action, object[] args)
        {
            Requests.Add((sender, action, args));
        }
    }
}
