/*
 * Sets up the plugin on load: it routes the save framework's info and warning logs to this
 * plugin's logger, installs persistence, attaches the per-frame manager component and applies the
 * Harmony patches in this assembly.
 */
using BepInEx;

namespace PelleRex.Starport
{
    [BepInPlugin(PluginGuid, "PelleRex Starport", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PelleRex.Starport";
        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            // Assigned first so Plugin.Log is set before any later step runs; the deck and
            // infrastructure code log through it.
            Log = Logger;
            PelleRex.Framework.Save.ModSave.LogInfo = m => Logger.LogInfo(m);
            PelleRex.Framework.Save.ModSave.LogWarn = m => Logger.LogWarning(m);
            PelleRex.Starport.Persistence.StarportPersistence.Install();
            gameObject.AddComponent<StarportManager>();                    // 每帧调度
            new HarmonyLib.Harmony(PluginGuid).PatchAll();                // 本插件内的补丁
            Logger.LogInfo("[PelleRex.Starport] 星港（Starport）已加载：F9 打开面板（建站/传送/诊断/销毁）");
        }
    }
}
