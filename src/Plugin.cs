/*
 * Plugin entry point: Awake stores the instance and logger in static properties, binds all
 * configuration entries, initializes localization and registers networking, then subscribes to
 * scene loads. Every scene load refreshes localization. Only single-mode loads log and start a
 * coroutine that places machines for the new scene. The static config entries are shared state for
 * the rest of the mod, and SlotLog reads Log and LogLevel to decide what to print.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SlotMachines.Placement;
using UnityEngine.SceneManagement;

namespace SlotMachines
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.slotmodder.peakslots";
        public const string PluginName = "PEAK SLOTS";
        public const string PluginVersion = "1.0.3";
        /// <summary>
        /// Hinweis neben dem Versionsnamen, leer wenn nichts zu melden ist.
        /// </summary>
        public const string VersionLabel = "";

        /// <summary>
        /// Version plus Kennzeichnung.
        /// </summary>
        public static string DisplayVersion
        {
            // With an empty VersionLabel the result is just "1.0.3". A label such as "beta" would
            // give "1.0.3 beta".
            get { return string.IsNullOrEmpty(VersionLabel) ? PluginVersion : PluginVersion + " " + VersionLabel; }
        }

        /// <summary>
        /// Static so other classes can log without a plugin reference. It is null until Awake runs,
        /// and SlotLog drops every message while it is null.
        /// </summary>
        internal new static ManualLogSource Log { get; private set; }
        internal static Plugin Instance { get; private set; }

        internal static ConfigEntry<bool> EnableAtCampfires { get; private set; }
        internal static ConfigEntry<bool> EnableAtAirport { get; private set; }
        /// <summary>Maschinen je Lagerfeuer.</summary>
        internal static ConfigEntry<int> MachinesPerCampfire { get; private set; }
        internal static ConfigEntry<float> PriceMultiplier { get; private set; }
        internal static ConfigEntry<bool> AllowDeath { get; private set; }
        internal static ConfigEntry<bool> AllowSkeleton { get; private set; }
        internal static ConfigEntry<SlotLogLevel> LogLevel { get; private set; }
        /// <summary>Modell aus dem eingebetteten AssetBundle; aus = einfaches Modell im Code.</summary>
        internal static ConfigEntry<bool> UseBundleModel { get; private set; }
        /// <summary>Korpus im Spiel-Look per Shader; aus = glattes URP-Material.</summary>
        internal static ConfigEntry<bool> PeakShader { get; private set; }
        /// <summary>Lautstaerke des Mods, zusaetzlich zu Master- und SFX-Regler des Spiels.</summary>
        internal static ConfigEntry<float> SoundVolume { get; private set; }
        /// <summary>Lautstaerke der Lockmelodie im Leerlauf; 0 schaltet sie aus.</summary>
        internal static ConfigEntry<float> AttractVolume { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Set before InitializeConfig, so SlotLog already works at the default Info level
            // while LogLevel is still unbound.
            Log = Logger;
            Log.LogInfo($"{PluginName} {DisplayVersion} geladen.");

            // Entries are bound before the scene-load hook is added, so they exist by the time any
            // placement coroutine starts.
            InitializeConfig();
            Localization.Loc.Initialize();
            Net.SlotNet.Register();

            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void InitializeConfig()
        {
            EnableAtCampfires = Config.Bind("General", "EnableAtCampfires", true, "Eine Maschine neben jedem Lagerfeuer auf der Insel.");
            EnableAtAirport = Config.Bind("General", "EnableAtAirport", true, "Maschinen im Flughafen (Freispiele: kein Preis, Items ja, Effekte nein).");
            // BepInEx clamps this to 1–3, so a larger value in the config file becomes 3.
            MachinesPerCampfire = Config.Bind("General", "MachinesPerCampfire", 1,
                new ConfigDescription("Maschinen je Lagerfeuer.", new AcceptableValueRange<int>(1, 3)));
            // Range 0–3. A value outside it in the file is clamped by BepInEx, not rejected.
            PriceMultiplier = Config.Bind("Balance", "PriceMultiplier", 1.0f,
                new ConfigDescription("Multiplikator auf den Lebenspreis je Dreh.", new AcceptableValueRange<float>(0f, 3f)));
            AllowDeath = Config.Bind("Balance", "AllowDeath", true, "Darf ein Dreh toedlich enden (nur an hoeheren Stufen)?");
            AllowSkeleton = Config.Bind("Balance", "AllowSkeleton", true, "Darf ein Dreh den Spieler zum Skelett machen?");
            LogLevel = Config.Bind("Logging", "LogLevel", SlotLogLevel.Info, "Wie gespraechig der Mod im BepInEx-Log ist.");
            UseBundleModel = Config.Bind("Visuals", "UseBundleModel", true,
                "Modell aus dem eingebetteten AssetBundle (Fasen, Partikel, Licht). Aus = einfaches Modell aus Primitiven.");
            PeakShader = Config.Bind("Visuals", "PeakShader", true,
                "Korpus im Spiel-Look (Shader W/Peak_Standard mit gemalten Schichten). Aus = glattes URP-Material.");
            // Stored under the key "Volume" in the Audio section, so the property name and the
            // config key differ.
            SoundVolume = Config.Bind("Audio", "Volume", 1.0f,
                new ConfigDescription("Lautstaerke des Mods, zusaetzlich zu Master- und SFX-Regler des Spiels. 0 = stumm.",
                    new AcceptableValueRange<float>(0f, 2f)));
            AttractVolume = Config.Bind("Audio", "AttractVolume", 1.0f,
                new ConfigDescription("Lautstaerke der Lockmelodie im Leerlauf, zusaetzlich zu Audio.Volume. 0 = aus.",
                    new AcceptableValueRange<float>(0f, 2f)));
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Runs for additive loads too and sits outside the try, so an exception from Refresh
            // is not caught or logged here.
            Localization.Loc.Refresh();
            try
            {
                // Additive loads return here, so placement only starts when a scene replaces the
                // current one.
                if (mode != LoadSceneMode.Single) return;
                SlotLog.Info($"[Plugin] Szene '{scene.name}' geladen.");
                // The coroutine runs on this plugin's MonoBehaviour. The surrounding try covers
                // starting it, not its later steps.
                StartCoroutine(MachinePlacer.PlaceForScene(scene.name));
            }
            catch (System.Exception e)
            {
                SlotLog.Error($"[Plugin] Fehler in OnSceneLoaded: {e}");
            }
        }

        private void OnDestroy()
        {
            // sceneLoaded is a static event, so without this it would keep calling back into a
            // destroyed plugin.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }
}
