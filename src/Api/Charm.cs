using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CharmCore.Domain;
using CharmCore.Net;
using UnityEngine;

namespace CharmCore.Api
{
    /// <summary>
    /// A charm: a charm mod subclasses it and registers it with <see cref="CharmsApi"/>, handing in
    /// its own settings file. The charm works while one of its valuables is in the local player's
    /// pocket.
    /// </summary>
    public abstract class Charm
    {
        private readonly List<ValuableObject> carried = new List<ValuableObject>();
        private readonly List<CharmSetting> settings = new List<CharmSetting>();
        private ConfigFile config;
        private ConfigEntry<bool> enabled;
        private ConfigEntry<float> wearPercent;
        private ConfigEntry<float> cooldownSeconds;
        private ConfigEntry<bool> debugMode;
        private ConfigEntry<bool> spawnNow;
        private CooldownTimer cooldown;

        public abstract string Id { get; }

        public abstract string DisplayName { get; }

        // The prefab names of the charm's valuables, as placed under Valuables/<size>/.
        public abstract IReadOnlyList<string> ValuablePrefabNames { get; }

        // What the charm does, shown while its valuable is held. Input tags such as [interact] are
        // replaced by the key.
        protected abstract string Description { get; }

        // The wear percent that a new settings file starts with.
        protected virtual float DefaultWearPercent => 1f;

        // The cooldown that a new settings file starts with. Null is a charm without a cooldown.
        protected virtual float? DefaultCooldownSeconds => null;

        // How long a stored valuable takes to charge. Zero is a charm that does not use charge.
        public virtual float ChargeSeconds => 0f;

        public bool UsesCharge => ChargeSeconds > 0f;

        public string EnabledKey => Id + ".enabled";
        public string WearKey => Id + ".wear";
        public string CooldownKey => Id + ".cooldown";

        public bool LocalEnabled => enabled.Value;
        public float LocalWearPercent => wearPercent.Value;
        public float? LocalCooldownSeconds => cooldownSeconds?.Value;
        public IReadOnlyList<CharmSetting> Settings => settings;

        // In a room the host's values apply. This machine's own are the fallback.
        public bool IsEnabled => HostSettings.GetBool(EnabledKey, LocalEnabled);
        public float WearPercent => HostSettings.GetFloat(WearKey, LocalWearPercent);
        public float CooldownSeconds => LocalCooldownSeconds.HasValue
            ? HostSettings.GetFloat(CooldownKey, LocalCooldownSeconds.Value)
            : 0f;

        // The valuables of this charm in the local player's pocket slots.
        public IReadOnlyList<ValuableObject> Carried => carried;

        public float CooldownRemaining => cooldown.Remaining(Time.time);
        public float CooldownTotal => cooldown.Total;

        internal bool DebugMode => debugMode.Value;

        // The charm's actions only act while the core and the charm are both enabled.
        private bool Active => ConfigurationController.CoreEnabled && IsEnabled;

        public void StartCooldown()
        {
            if (Active)
            {
                cooldown.Start(Time.time, CooldownSeconds);
            }
        }

        // Wears the valuable by the wear percent times the host's WearMultiplier. Quiet wear plays
        // no break effect.
        public void Wear(ValuableObject valuable, bool quiet = false)
        {
            var wear = valuable.GetComponent<CharmWear>();
            if (Active && wear != null)
            {
                wear.RequestWear(WearPercent * ConfigurationController.WearMultiplier, quiet);
            }
        }

        // 1 is fully charged.
        public float ChargeFraction(ValuableObject valuable)
        {
            return CharmTracker.ChargeFractionOf(valuable, ChargeSeconds);
        }

        // Empties the valuable's charge. The host of a room has every peer empty it too.
        public void SpendCharge(ValuableObject valuable)
        {
            if (Active)
            {
                CharmTracker.SpendCharge(valuable);
                ChargeEvents.Broadcast(this, valuable);
            }
        }

        // The host runs HandleHostRequest for it, at once when this is the host.
        public void SendHostRequest(string action, params object[] args)
        {
            if (Active)
            {
                HostRequests.Send(this, action, args);
            }
        }

        // Runs on the host for a request that passed its checks. The sender is the requesting
        // player's avatar.
        protected internal virtual void HandleHostRequest(PlayerAvatar sender, string action, object[] args)
        {
        }

        // A charm binds its own settings here, with BindSetting.
        protected virtual void BindSettings()
        {
        }

        // A setting in the charm's file whose host value applies in a room.
        protected CharmSetting<bool> BindSetting(string section, string name, bool defaultValue, string description)
        {
            return AddSetting(section, name, defaultValue, description);
        }

        protected CharmSetting<float> BindSetting(string section, string name, float defaultValue, string description)
        {
            return AddSetting(section, name, defaultValue, description);
        }

        protected virtual void OnCarried(ValuableObject valuable)
        {
        }

        protected virtual void OnDropped(ValuableObject valuable)
        {
        }

        protected virtual void OnLevelEnded()
        {
        }

        internal void Bind(ConfigFile file)
        {
            config = file;
            enabled = config.Bind("General", "Enabled", true,
                "Turn this charm on or off. The host's choice applies to everyone.");
            wearPercent = config.Bind("General", "WearPercent", DefaultWearPercent,
                "How much of its valuable's original value each use of this charm wears off, in percent. The host's choice applies to everyone.");
            if (DefaultCooldownSeconds.HasValue)
            {
                cooldownSeconds = config.Bind("General", "CooldownSeconds", DefaultCooldownSeconds.Value,
                    "Seconds before this charm can act again. The host's choice applies to everyone.");
            }
            BindSettings();
            debugMode = config.Bind("Debug", "DebugMode", false,
                "Log what this charm does, and place its valuable in front of the host at each level start.");
            spawnNow = config.Bind("Debug", "SpawnNow", false,
                "Set to true to place this charm's valuable in front of you now. It turns itself off, and needs DebugMode.");
            // As for the core's settings, a change lands in the room at once.
            config.SettingChanged += (_, _) => HostSettings.Publish();
            config.Save();
        }

        internal void Carry(ValuableObject valuable)
        {
            carried.Add(valuable);
            OnCarried(valuable);
        }

        internal void Drop(ValuableObject valuable)
        {
            carried.Remove(valuable);
            OnDropped(valuable);
        }

        internal void DropAll()
        {
            var dropped = carried.ToArray();
            carried.Clear();
            foreach (var valuable in dropped)
            {
                OnDropped(valuable);
            }
        }

        internal void NotifyLevelEnded()
        {
            OnLevelEnded();
        }

        // Null, with a warning, when the charm's own code throws.
        internal string SafeDescription()
        {
            try
            {
                return Description;
            }
            catch (Exception ex)
            {
                CharmCorePlugin.Logger.LogWarning($"Charm '{Id}' could not give its description: {ex.Message}");
                return null;
            }
        }

        internal void LogDebug(string message)
        {
            if (DebugMode)
            {
                CharmCorePlugin.Logger.LogDebug($"[{Id}] {message}");
            }
        }

        internal void ReloadConfigFile()
        {
            config.Reload();
        }

        // False while Debug.SpawnNow is off. Otherwise it is turned off, and planned says whether
        // DebugMode is on.
        internal bool ConsumeSpawnRequest(out bool planned)
        {
            planned = false;
            if (!spawnNow.Value)
            {
                return false;
            }
            spawnNow.Value = false;
            planned = DebugMode;
            return true;
        }

        private CharmSetting<T> AddSetting<T>(string section, string name, T defaultValue, string description)
        {
            var setting = new CharmSetting<T>(Id + "." + name, config.Bind(section, name, defaultValue, description));
            settings.Add(setting);
            return setting;
        }
    }

    /// <summary>
    /// A setting that a charm binds in its own file. The host publishes it with the rest.
    /// </summary>
    public abstract class CharmSetting
    {
        internal CharmSetting(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public abstract object LocalValue { get; }
    }

    public sealed class CharmSetting<T> : CharmSetting
    {
        private readonly ConfigEntry<T> entry;

        internal CharmSetting(string key, ConfigEntry<T> entry) : base(key)
        {
            this.entry = entry;
        }

        public override object LocalValue => entry.Value;

        // The host's value in a room, this machine's own elsewhere. Only bool and float are bound,
        // the two types HostSettings reads.
        public T Value => entry.Value is bool local
            ? (T)(object)HostSettings.GetBool(Key, local)
            : (T)(object)HostSettings.GetFloat(Key, (float)LocalValue);
    }
}
