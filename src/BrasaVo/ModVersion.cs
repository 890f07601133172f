namespace BrasaVo
{
    // The version the plugin reports.
    internal static class ModVersion
    {
        /// <summary>
        /// Kept as a const, so it is compiled into any code reading it.
        /// </summary>
        public const string Value = "1.0.0";
    }
}
