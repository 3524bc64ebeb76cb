namespace SlotMachines
{
    /// <summary>
    /// Einheitlicher Log-Kopf, damit die Mod im BepInEx-Log sofort zu finden ist,
    /// auch wenn mehrere Mods mitloggen.
    /// </summary>
    internal static class SlotLog
    {
        private const string Prefix = "[PeakSlots] ";

        /// <summary>Fehler.</summary>
        public static void Error(string message)
        {
            if (Enabled(SlotLogLevel.Error)) Plugin.Log.LogError(Prefix + message);
        }

        /// <summary>Auffaelliges, aber nicht fatal.</summary>
        public static void Warning(string message)
        {
            if (Enabled(SlotLogLevel.Warning)) Plugin.Log.LogWarning(Prefix + message);
        }

        /// <summary>Eckdaten. Sichtbar ab Stufe Info.</summary>
        public static void Info(string message)
        {
            if (Enabled(SlotLogLevel.Info)) Plugin.Log.LogInfo(Prefix + message);
        }

        /// <summary>Ablauf Schritt fuer Schritt. Nur bei Debug.</summary>
        public static void Debug(string message)
        {
            // Debug output goes through LogInfo, so BepInEx shows it as Info. It is still written
            // only when the configured level is Debug.
            if (Enabled(SlotLogLevel.Debug)) Plugin.Log.LogInfo(Prefix + message);
        }

        private static bool Enabled(SlotLogLevel level)
        {
            // Before Awake assigns the logger, every call is silently dropped.
            if (Plugin.Log == null) return false;
            // Before the config is bound, the level falls back to Info.
            SlotLogLevel current = Plugin.LogLevel != null ? Plugin.LogLevel.Value : SlotLogLevel.Info;
            // A message passes when its level is at or below the configured one. This requires the
            // SlotLogLevel values to rise with verbosity.
            return level <= current;
        }
    }
}
