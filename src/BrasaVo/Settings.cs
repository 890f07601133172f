using BepInEx.Configuration;

namespace BrasaVo.Core
{
    /// <summary>
    /// The plugins' settings, handed out so that a changed config value counts the next time it is read.
    /// </summary>
    public static class Settings
    {
        public static Setting<T> Register<T>(string plugin, ConfigEntry<T> entry) => new Setting<T>(entry);
    }

    /// <summary>A plugin's setting: its config entry's current value.</summary>
    public sealed class Setting<T>
    {
        private readonly ConfigEntry<T> _entry;

        internal Setting(ConfigEntry<T> entry) => _entry = entry;

        /// <summary>
        /// Read from the entry each time, so a changed config value shows at the next read.
        /// </summary>
        public T Value => _entry.Value;
    }
}
