using BepInEx;
using BepInEx.Logging;

namespace BrasaVo.Core
{
    /// <summary>
    /// The core the BrasaVo plugins depend on: it tells them whether it offers the API they were built for.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, ModVersion.Value)]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.core";
        public const string PluginName = "BrasaVo Core";

        /// <summary>The API this core offers; it only grows, so a plugin built for a lower one still runs.</summary>
        public const int Api = 1;

        /// <summary>
        /// Static, so RequireApi can log without any plugin instance.
        /// </summary>
        static readonly ManualLogSource Log = new ManualLogSource(PluginName);

        /// <summary>Whether the core offers the API a plugin asks for; logs why not when it does not.</summary>
        public static bool RequireApi(string plugin, int api)
        {
            // Newer cores still serve older plugins: with Api 1, a plugin asking for 0 or 1 loads
            // and one asking for 2 does not.
            if (api <= Api) return true;
            Log.LogError($"{plugin} needs BrasaVo Core API {api}, but this core offers API {Api}; it is not loaded");
            return false;
        }
    }
}
