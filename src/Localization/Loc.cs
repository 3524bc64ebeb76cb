/*
 * Holds two fixed string tables, English and German, and keeps a reference to the one matching
 * LocalizedText.CURRENT_LANGUAGE in _current. T looks a key up in the current table, then in
 * English, and finally falls back to the key itself, formatting any arguments with the invariant
 * culture. Initialize sets the table and only logs. Refresh picks again and raises LanguageChanged
 * only when the table reference actually changes. Because _current starts as English, T already
 * works before Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SlotMachines.Localization
{
    /// <summary>
    /// Texte der Maschinen in der Sprache des Spiels (<see cref="LocalizedText.CURRENT_LANGUAGE"/>):
    /// Deutsch oder sonst Englisch. Fehlt ein Text, gilt der englische, sonst der Schluessel selbst.
    /// </summary>
    public static class Loc
    {
        /// <summary>Wird ausgeloest, wenn <see cref="Refresh"/> eine andere Sprache findet.</summary>
        public static event Action LanguageChanged;

        /// <summary>
        /// Sets the table without raising LanguageChanged, so handlers subscribed beforehand are
        /// not called for this first choice.
        /// </summary>
        public static void Initialize()
        {
            _current = Pick();
            SlotLog.Info("[Loc] Sprache: " + LanguageName + ".");
        }

        /// <summary>Sprache neu bestimmen; nur bei einem Wechsel werden die Maschinentexte erneuert.</summary>
        public static void Refresh()
        {
            Dictionary<string, string> next = Pick();
            // Reference comparison is enough because Pick only ever returns one of the two fixed
            // tables; German followed by German returns here with no log and no event.
            if (next == _current) return;
            _current = next;
            SlotLog.Info("[Loc] Sprache gewechselt: " + LanguageName + ".");
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Lookup order, e.g. in German: the German table, then English, then the key; an unknown
        /// key such as "foo" comes back as "foo" and is not formatted, even when arguments are
        /// given.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            if (!_current.TryGetValue(key, out string text) && !English.TryGetValue(key, out text)) return key;
            // The invariant culture keeps numbers the same across locales, e.g. T("screen.price",
            // 12.5) gives "PRICE: 12.5% HEALTH" even on a German system; without arguments the
            // text is returned as is, so any braces stay literal.
            return args != null && args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, text, args) : text;
        }

        /// <summary>
        /// Any table other than German is logged as English.
        /// </summary>
        private static string LanguageName => _current == German ? "Deutsch" : "Englisch";

        /// <summary>
        /// Only LocalizedText.Language.German selects German; every other language falls back to
        /// English.
        /// </summary>
        private static Dictionary<string, string> Pick() =>
            LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.German ? German : English;

        /// <summary>
        /// Also the fallback for keys missing from German, so every key should be defined here; T's
        /// arguments fill the {0} and {1} placeholders in order.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["tier.rusty"] = "RUSTY BUCKET",
            ["tier.bronze"] = "BRONZE BANDIT",
            ["tier.silver"] = "SILVER STAR",
            ["tier.gold"] = "GOLDEN GOAT",
            ["tier.diamond"] = "DIAMOND PEAK",
            ["screen.idle"] = "PULL TO PLAY",
            ["screen.spinning"] = "{0} SPINS...",
            ["screen.price"] = "PRICE: {0}% HEALTH",
            ["screen.price.airport"] = "FREE PLAY (ELSEWHERE {0}%)",
            ["interact.spin"] = "Pull lever ({0}% health)",
            ["interact.spin.airport"] = "Pull lever (free, elsewhere {0}%)",
            ["interact.busy"] = "Spinning...",
            ["interact.cooldown"] = "Cooling down...",
            ["result.blank"] = "NOTHING. TRY AGAIN!",
            ["result.smallwin"] = "SMALL WIN!",
            ["result.win"] = "WINNER!",
            ["result.bigwin"] = "BIG WIN!",
            ["result.jackpot"] = "JACKPOT!!!",
            ["result.heal"] = "PATCHED UP!",
            ["result.buff.stamina"] = "ENDLESS STAMINA!",
            ["result.buff.speed"] = "SPEED BOOST!",
            ["result.buff.lowgrav"] = "LOW GRAVITY!",
            ["result.buff.bonusstamina"] = "BONUS STAMINA!",
            ["result.curse"] = "CURSED!",
            ["result.bigcurse"] = "DOUBLY CURSED!",
            ["result.poison"] = "POISONED!",
            ["result.drowsy"] = "SO SLEEPY...",
            ["result.blind"] = "LIGHTS OUT!",
            ["result.chaos"] = "CHAOS!",
            ["result.skeleton"] = "BONE DRY!",
            ["result.death"] = "GAME OVER.",
            ["msg.item"] = "{0} wins {1}!",
        };

        /// <summary>
        /// Uses the same keys and placeholder positions as English, e.g. msg.item takes the player
        /// name first and the item second.
        /// </summary>
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>
        {
            ["tier.rusty"] = "ROSTKISTE",
            ["tier.bronze"] = "BRONZE-BANDIT",
            ["tier.silver"] = "SILBERSTERN",
            ["tier.gold"] = "GOLDENE ZIEGE",
            ["tier.diamond"] = "DIAMANTGIPFEL",
            ["screen.idle"] = "ZIEHEN UND GEWINNEN",
            ["screen.spinning"] = "{0} DREHT...",
            ["screen.price"] = "PREIS: {0}% LEBEN",
            ["screen.price.airport"] = "GRATIS (SONST {0}%)",
            ["interact.spin"] = "Hebel ziehen ({0}% Leben)",
            ["interact.spin.airport"] = "Hebel ziehen (gratis, sonst {0}%)",
            ["interact.busy"] = "Dreht...",
            ["interact.cooldown"] = "Kuehlt ab...",
            ["result.blank"] = "NICHTS. NOCHMAL!",
            ["result.smallwin"] = "KLEINER GEWINN!",
            ["result.win"] = "GEWONNEN!",
            ["result.bigwin"] = "GROSSER GEWINN!",
            ["result.jackpot"] = "JACKPOT!!!",
            ["result.heal"] = "GEFLICKT!",
            ["result.buff.stamina"] = "ENDLOS AUSDAUER!",
            ["result.buff.speed"] = "TEMPO!",
            ["result.buff.lowgrav"] = "SCHWERELOS!",
            ["result.buff.bonusstamina"] = "EXTRA-AUSDAUER!",
            ["result.curse"] = "VERFLUCHT!",
            ["result.bigcurse"] = "DOPPELT VERFLUCHT!",
            ["result.poison"] = "VERGIFTET!",
            ["result.drowsy"] = "SO MUEDE...",
            ["result.blind"] = "LICHT AUS!",
            ["result.chaos"] = "CHAOS!",
            ["result.skeleton"] = "NUR NOCH KNOCHEN!",
            ["result.death"] = "AUS UND VORBEI.",
            ["msg.item"] = "{0} gewinnt {1}!",
        };

        // Nach den Tabellen, damit sie beim Start schon stehen.
        private static Dictionary<string, string> _current = English;
    }
}
