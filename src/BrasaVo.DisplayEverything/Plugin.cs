using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BrasaVo.Core;

namespace BrasaVo.DisplayEverything
{
    /// <summary>
    /// Lets anything with a 3D model be put on the wall and horizontal item stands. Items the game already displays look
    /// exactly as before; the rest are shown with the model they have lying on the ground - lying down on the horizontal
    /// stand, hung like a plate on the wall stand - and are made smaller if they would not fit.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.displayeverything";
        public const string PluginName = "BrasaVo Display Everything";
        public const string PluginVersion = "1.0.0";
        private const int RequiredCoreApi = 1;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            // Assigned before the API check so this log is set even when loading stops early.
            Log = Logger;
            // When the core's API check fails, Awake stops here, so no settings are bound and
            // nothing is patched.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi))
            {
                return;
            }
            Stands.Enabled = Settings.Register(PluginName, Config.Bind("DisplayEverything", "Enabled", true,
                "Any item with a 3D model - anything you pick up off the ground as an object - can be put on the wall and horizontal item stands. Items the game already displays look exactly as before; the rest are shown with the model they have lying on the ground: lying down on the horizontal stand, hung like a plate on the wall stand, and made smaller if they would not fit."));
            // With the default of 0.6, ground-model items are capped at 0.6 m on the horizontal
            // stand and, a quarter smaller, at 0.45 m on the wall stand.
            DisplayModels.MaxSize = Settings.Register(PluginName, Config.Bind("DisplayEverything", "MaxSize", 0.6f,
                "The largest an item shown from its ground model may be on the horizontal stand, in metres; bigger ones are made smaller to fit. On the wall stand they are kept a quarter smaller again, to sit within its plaque. Items the game already displays keep the game's own size."));
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void Update()
        {
            DisplayModels.FitWaiting();
        }

        private void OnDestroy()
        {
            // _harmony stays null when Awake returned early, hence the null-conditional call.
            _harmony?.UnpatchSelf();
        }
    }
}
