using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CharmCore;
using CharmCore.Api;
using Pockets.Api;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    // The start: plays the mod loader, one charm mod and the game on the stand-ins, and prints what
    // the player would see.
    internal static class Program
    {
        private const string CloverPath = "Valuables/01 Tiny/Lucky Clover";

        private static void Main()
        {
            // The game sets up its player, its HUD and the prefab of the charm's valuable.
            GameScene.Load();
            GameScene.AddValuablePrefab(CloverPath, 1000f);

            // The loader creates the plug-in, then the charm mod that depends on it.
            new GameObject("BepInEx Manager").AddComponent<CharmCorePlugin>();
            new GameObject("Clover Mod").AddComponent<CloverMod>();
            Console.WriteLine("Registered charms: " + string.Join(", ", CharmsApi.All.Select(charm => charm.DisplayName)));

            // A level starts, the clover spawns, and the player puts it in pocket slot 0.
            GameScene.StartLevel();
            Frame.Step(0.1f);
            var clover = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(CloverPath), Vector3.zero,
                Quaternion.identity).GetComponent<ValuableObject>();
            Frame.Step(0.1f);
            PocketsApi.Store(-1, 0, clover);

            // Two seconds of frames at a time: it charges, then the mod spends it and cools down.
            for (var second = 2; second <= 14; second += 2)
            {
                for (var frame = 0; frame < 20; frame++)
                {
                    Frame.Step(0.1f);
                }
                Console.WriteLine($"{second,2} s: slot 0 {Describe(0)}");
            }
        }

        private static string Describe(int slot)
        {
            var spot = UnityEngine.Object.FindObjectsOfType<InventorySpot>().First(s => s.inventorySpotIndex == slot).transform;
            var veil = spot.Find("CharmCooldown")?.GetComponent<Image>();
            var label = spot.Find("CharmCooldownSeconds")?.GetComponent<TextMeshProUGUI>();
            var value = spot.Find("PocketValue")?.GetComponent<TextMeshProUGUI>();
            return veil != null && veil.enabled
                ? $"label \"{label.text}\", veil {veil.fillAmount:0.00}, value {value?.text}"
                : $"no label, no veil, value {value?.text}";
        }
    }

    // A charm mod: registers its charm with its own settings file, and uses the charm when it is
    // charged.
    [BepInPlugin("example.clover", "Clover", "1.0.0")]
    [BepInDependency(CharmCorePlugin.PluginGuid)]
    internal sealed class CloverMod : BaseUnityPlugin
    {
        private readonly CloverCharm charm = new CloverCharm();

        private void Awake()
        {
            CharmsApi.Register(charm, Config);
        }

        private void Update()
        {
            foreach (var clover in charm.Carried)
            {
                if (charm.CooldownRemaining <= 0f && charm.ChargeFraction(clover) >= 1f)
                {
                    charm.SpendCharge(clover);
                    charm.StartCooldown();
                    charm.Wear(clover);
                    Logger.LogInfo($"The clover brings luck: its value is now {clover.dollarValueCurrent}");
                }
            }
        }
    }

    internal sealed class CloverCharm : Charm
    {
        public override string Id => "clover";
        public override string DisplayName => "Lucky Clover";
        public override IReadOnlyList<string> ValuablePrefabNames => new[] { "Lucky Clover" };
        public override float ChargeSeconds => 6f;
        protected override string Description => "Brings luck once charged.";
        protected override float DefaultWearPercent => 5f;
        protected override float? DefaultCooldownSeconds => 4f;

        protected override void OnCarried(ValuableObject valuable)
        {
            Console.WriteLine("The clover is carried: " + valuable.name);
        }
    }
}
