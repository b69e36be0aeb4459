/*
 * Loads the add-on's settings, passes the effective values to the widening code and the host sync,
 * and keeps both current while the game runs. Awake binds the enabled flag, the column count (8 to
 * 12) and one key per slot 9 to 12, then points Wide's delegates at HostSync so a host's received
 * values win over the local file. It then patches the two hook classes. Every frame Update lets
 * CfgWatch reload an edited file, then ticks Wide while it is on, or resets it once when it turns
 * off.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using AlraRen;
using HarmonyLib;
using UnityEngine;

namespace NumberRow
{
    /// <summary>Reload the config file when it is saved from outside the game.</summary>
    internal sealed class CfgWatch : IDisposable
    {
        readonly ConfigFile config;
        readonly FileSystemWatcher watcher;
        /// <summary>
        /// Volatile because the watcher raises Changed on a worker thread, while Tick reads and
        /// clears the flag on Unity's main thread.
        /// </summary>
        volatile bool touched;
        /// <summary>
        /// Zero means no reload is scheduled. Any real deadline is unscaledTime plus 0.5, so it can
        /// never be zero.
        /// </summary>
        float due;

        internal CfgWatch(ConfigFile config)
        {
            this.config = config;
            try
            {
                // The watcher covers only the config file itself. If it cannot be created, watcher
                // stays null, Tick never sees a change, and Dispose returns early.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath), Path.GetFileName(config.ConfigFilePath));
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                watcher.Changed += (_, _) => touched = true;
                watcher.EnableRaisingEvents = true;
            }
            catch { watcher = null; }
        }

        /// <summary>The file is written in several steps; the read goes 0.5 s later and will simply wait for the next event if it is bad.</summary>
        internal void Tick()
        {
            if (!touched) return;
            // The first Tick after a change sets the deadline. Further writes before it do not
            // push it back: a change at t=10.0 reloads at the first Tick with time at or after
            // 10.5.
            if (due == 0f) { due = Time.unscaledTime + 0.5f; return; }
            if (Time.unscaledTime < due) return;
            // The flag is cleared before Reload, so a write that lands during the reload raises it
            // again and schedules one more pass.
            touched = false;
            due = 0f;
            try { config.Reload(); }
            catch { /* left the file half-written or spoiled - keep the old values */ }
        }

        public void Dispose()
        {
            if (watcher == null) return;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
    [BepInPlugin(Guid, "Number Row", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.numberrow";
        public const string Version = "0.1.4";

        /// <summary>
        /// Index k holds the key of hotbar slot 9+k, so slot 11 reads keys[2].
        /// </summary>
        readonly ConfigEntry<KeyCode>[] keys = new ConfigEntry<KeyCode>[4];
        ConfigEntry<bool> on;
        ConfigEntry<int> columns;
        Harmony harmony;
        CfgWatch watch;
        /// <summary>
        /// The effective On value from the previous frame, used to detect the moment it falls from
        /// true to false.
        /// </summary>
        bool wasOn;

        void Awake()
        {
            on = Config.Bind("General", "Enabled", true, "Wide inventory and the hotbar keys 9, 0, -, =. Off: back to 8 columns, items from the extra columns go to free cells or next to you. In a host's world with Number Row the host's value counts for everyone. / Широкий инвентарь и клавиши 9, 0, -, = на панели. Выключено: снова 8 столбцов, вещи из лишних столбцов в свободные ячейки или рядом на землю. В мире хоста с Number Row действует значение хоста, у всех одно.");
            columns = Config.Bind("General", "Columns", 12, new ConfigDescription(
                "Inventory columns: 8 as in the game, up to 12; columns 9-12 are hotbar cells. Chests do not change. In a host's world with Number Row the host's value counts for everyone. Before removing the mod set 8 and enter the world once. / Столбцов в инвентаре: 8 как в игре, до 12; столбцы 9-12 - ячейки панели. Сундуки не меняются. В мире хоста с Number Row действует значение хоста, у всех одно. Перед удалением мода верните 8 и зайдите в мир.",
                new AcceptableValueRange<int>(8, 12)));
            for (int k = 0; k < 4; k++)
                keys[k] = Config.Bind("Keys", "Slot" + (9 + k), Wide.Default(9 + k), "Key of hotbar cell " + (9 + k) + " (each player's own). / Клавиша ячейки панели " + (9 + k) + " (у каждого игрока своя).");

            HostSync.LocalOn = () => on.Value;
            HostSync.LocalColumns = () => columns.Value;
            HostSync.Log = text => Logger.LogInfo(text);
            // Wide reads HostSync rather than the entries, so on a client that has heard from a
            // host, the local file has no effect on width.
            Wide.On = () => HostSync.On;
            Wide.Wanted = () => HostSync.Columns;
            Wide.KeyFor = slot => slot >= 9 && slot <= 12 ? keys[slot - 9].Value : KeyCode.None;
            Wide.Log = text => Logger.LogInfo(text);
            // HostSync.Changed only broadcasts when this instance is the server, so an edit on a
            // client changes nothing for others.
            on.SettingChanged += (_, _) => HostSync.Changed();
            columns.SettingChanged += (_, _) => HostSync.Changed();
            watch = new CfgWatch(Config);

            harmony = new Harmony(Guid);
            // Each hook class is patched on its own, which limits patching to these two classes.
            harmony.CreateClassProcessor(typeof(WideHooks)).Patch();
            harmony.CreateClassProcessor(typeof(HostSyncHooks)).Patch();
            Wide.Patcher = harmony;
            Logger.LogInfo("Number Row " + Version + ": inventory " + Wide.Columns + " columns, keys 9, 0, -, = by default; a host with Number Row sets the columns for everyone.");
        }

        void Update()
        {
            watch?.Tick();
            bool now = Wide.On();
            if (now) Wide.Tick();
            else if (wasOn) Wide.Reset();
            wasOn = now;
        }

        void OnDestroy()
        {
            watch?.Dispose();
            // UnpatchSelf removes only the patches made under this plugin's Harmony id.
            if (harmony != null) harmony.UnpatchSelf();
        }
    }
}
