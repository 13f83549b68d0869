/*
 * BepInEx plugin entry point that runs its setup once in Awake. It stores the logger, loads
 * settings, routes the framework's save, blueprint and abnormality messages into this plugin's
 * log, then initializes game state and registers blueprints before applying Harmony patches last.
 */
using BepInEx;
using BepInEx.Logging;
using DSPEasyBuildings.Config;
using DSPEasyBuildings.Persistence;
using DSPEasy.Framework.Abnormal;
using DSPEasy.Framework.Blueprint; // BlueprintChannel
using DSPEasy.Framework.Save;
using HarmonyLib;

namespace DSPEasyBuildings
{
    [BepInPlugin(PluginGuid, PluginGuid, "0.2.34")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "DSPEasy.Buildings";
        /// <summary>
        /// Assigned in Awake, so it is null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            BuildingsConfig.Load(Logger);
            Logger.LogInfo("[EasyBuildings] 框架程序集：" + typeof(ModSave).Assembly.Location);
            ModSave.LogInfo = m => Logger.LogInfo(m);
            ModSave.LogWarn = m => Logger.LogWarning(m);
            BlueprintChannel.LogWarn = m => Logger.LogWarning(m);
            AbnormalityGuard.Bind(m => Logger.LogInfo(m), m => Logger.LogWarning(m));
            GameState.Initialize();
            Blueprint.ModBlueprints.Register();
            // Uses the plugin GUID as the Harmony ID and applies every patch class in this
            // assembly.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("[EasyBuildings] 插件已加载（等待原型注入）");
        }
    }
}
