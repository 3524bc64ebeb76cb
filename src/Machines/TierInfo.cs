/*
 * Supplies the per-tier constants for the slot machines: name key, price share, spawn weight,
 * colors, surface values and the rarity pools for the lower reels, the middle reel and the
 * jackpot. Each lookup switches on MachineTier and sends every value it does not list to the
 * default branch, which carries the diamond values. Price scales the base share by the configured
 * multiplier and clamps it. PricePercent rounds that share to whole percent, and Roll picks a tier
 * using weights that sum to 100.
 */
using UnityEngine;

namespace SlotMachines.Machines
{
    /// <summary>
    /// Erscheinungsbild und Wahrscheinlichkeitstabellen pro Stufe.
    /// Die Stufen unterscheiden sich ueber <b>Preis</b>, <b>Symbol-Pool</b>, <b>Seltenheit</b>
    /// und <b>Jackpot</b>.
    /// </summary>
    public static class TierInfo
    {
        /// <summary>
        /// Roll treats the integers 0 to Count-1 as tiers and reads each weight through SpawnWeight
        /// of the cast value.
        /// </summary>
        public const int Count = 5;

        /// <summary>Schluessel fuer den Anzeigenamen.</summary>
        public static string NameKey(MachineTier tier)
        {
            // Returns a lookup key, not display text; any value not listed gets the diamond key.
            switch (tier)
            {
                case MachineTier.Rusty: return "tier.rusty";
                case MachineTier.Bronze: return "tier.bronze";
                case MachineTier.Silver: return "tier.silver";
                case MachineTier.Gold: return "tier.gold";
                default: return "tier.diamond";
            }
        }

        /// <summary>
        /// Grundpreis als Anteil: von <b>8 %</b> fuer die Rostkiste bis <b>35 %</b> fuer die
        /// Diamant-Maschine.
        /// </summary>
        public static float BasePrice(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return 0.08f;
                case MachineTier.Bronze: return 0.12f;
                case MachineTier.Silver: return 0.18f;
                case MachineTier.Gold: return 0.25f;
                default: return 0.35f;
            }
        }

        /// <summary>
        /// Aktueller Preisanteil mit Multiplikator, begrenzt auf 95 %.</summary>
        public static float Price(MachineTier tier)
        {
            // A missing config entry means a multiplier of 1. Example: Gold 0.25 × 2 = 0.5;
            // diamond 0.35 × 3 = 1.05, clamped to 0.95; a negative multiplier clamps to 0.
            float mul = Plugin.PriceMultiplier != null ? Plugin.PriceMultiplier.Value : 1f;
            return Mathf.Clamp(BasePrice(tier) * mul, 0f, 0.95f);
        }
        public static int PricePercent(MachineTier tier)
        {
            // Example: Bronze 0.12 with multiplier 1.5 gives 0.18, so 18.
            return Mathf.RoundToInt(Price(tier) * 100f);
        }

        /// <summary>
        /// 40 + 30 + 18 + 9 + 3 = 100, so in Roll each weight is the chance of that tier in
        /// percent.
        /// </summary>
        public static int SpawnWeight(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return 40;
                case MachineTier.Bronze: return 30;
                case MachineTier.Silver: return 18;
                case MachineTier.Gold: return 9;
                default: return 3;
            }
        }

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1 for every color in this class.
        /// </summary>
        public static Color BodyColor(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new Color(0.42f, 0.30f, 0.22f);
                case MachineTier.Bronze: return new Color(0.55f, 0.36f, 0.18f);
                case MachineTier.Silver: return new Color(0.70f, 0.72f, 0.78f);
                case MachineTier.Gold: return new Color(0.85f, 0.65f, 0.15f);
                default: return new Color(0.12f, 0.12f, 0.16f);
            }
        }

        public static Color TrimColor(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new Color(0.25f, 0.18f, 0.14f);
                case MachineTier.Bronze: return new Color(0.30f, 0.18f, 0.08f);
                case MachineTier.Silver: return new Color(0.25f, 0.28f, 0.38f);
                case MachineTier.Gold: return new Color(0.45f, 0.10f, 0.10f);
                default: return new Color(0.35f, 0.85f, 1f);
            }
        }

        public static Color PanelColor(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new Color(0.16f, 0.14f, 0.12f);
                case MachineTier.Bronze: return new Color(0.12f, 0.10f, 0.08f);
                case MachineTier.Silver: return new Color(0.10f, 0.11f, 0.14f);
                case MachineTier.Gold: return new Color(0.14f, 0.08f, 0.06f);
                default: return new Color(0.04f, 0.04f, 0.07f);
            }
        }

        public static Color GlowColor(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new Color(1f, 0.55f, 0.20f);
                case MachineTier.Bronze: return new Color(1f, 0.70f, 0.25f);
                case MachineTier.Silver: return new Color(0.60f, 0.85f, 1f);
                case MachineTier.Gold: return new Color(1f, 0.85f, 0.25f);
                default: return new Color(0.50f, 1f, 1f);
            }
        }

        /// <summary>
        /// Metallic and Smoothness stay within 0 to 1, the range of Unity's metallic and smoothness
        /// material values.
        /// </summary>
        public static float Metallic(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return 0.25f;
                case MachineTier.Bronze: return 0.6f;
                case MachineTier.Silver: return 0.9f;
                case MachineTier.Gold: return 0.9f;
                default: return 0.7f;
            }
        }

        public static float Smoothness(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return 0.2f;
                case MachineTier.Bronze: return 0.5f;
                case MachineTier.Silver: return 0.8f;
                case MachineTier.Gold: return 0.85f;
                default: return 0.9f;
            }
        }

        /// <summary>Untere Walzen: ueberwiegend niedrigere Seltenheiten.</summary>
        public static Rarity[] LowerPool(MachineTier tier)
        {
            // Each pool method builds a new array on every call, so a caller may change the result
            // without affecting later calls.
            switch (tier)
            {
                case MachineTier.Rusty: return new[] { Rarity.Common };
                case MachineTier.Bronze: return new[] { Rarity.Common, Rarity.Uncommon };
                case MachineTier.Silver: return new[] { Rarity.Uncommon };
                case MachineTier.Gold: return new[] { Rarity.Rare };
                default: return new[] { Rarity.Mythic };
            }
        }

        /// <summary>Mittlere Walze: der eigentliche Punkt fuer einen gelungenen Spin.</summary>
        public static Rarity[] MainPool(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new[] { Rarity.Common, Rarity.Uncommon };
                case MachineTier.Bronze: return new[] { Rarity.Uncommon, Rarity.Rare };
                case MachineTier.Silver: return new[] { Rarity.Rare, Rarity.Mythic };
                case MachineTier.Gold: return new[] { Rarity.Mythic, Rarity.Legendary };
                default: return new[] { Rarity.Legendary, Rarity.Exotic };
            }
        }

        /// <summary>
        /// The two top tiers list several rarities; how one of them is chosen is left to the
        /// caller.
        /// </summary>
        public static Rarity[] JackpotPool(MachineTier tier)
        {
            switch (tier)
            {
                case MachineTier.Rusty: return new[] { Rarity.Rare };
                case MachineTier.Bronze: return new[] { Rarity.Mythic };
                case MachineTier.Silver: return new[] { Rarity.Legendary };
                case MachineTier.Gold: return new[] { Rarity.Exotic, Rarity.Legendary };
                default: return new[] { Rarity.Cosmic, Rarity.Exotic, Rarity.Legendary };
            }
        }

        /// <summary>Gewichtete Wahl einer Stufe fuer die platzierte Maschine.</summary>
        public static MachineTier Roll(System.Random rng)
        {
            // The total is computed from SpawnWeight on every call, so changing a weight changes
            // the odds with no other edit.
            int total = 0;
            for (int i = 0; i < Count; i++) total += SpawnWeight((MachineTier)i);
            // Next(total) gives 0 to 99. Pick ranges: 0–39 Rusty, 40–69 Bronze, 70–87 Silver,
            // 88–96 Gold, 97–99 the last tier. Example: 75 − 40 = 35, − 30 = 5, − 18 = −13, so
            // Silver.
            int pick = rng.Next(total);
            for (int i = 0; i < Count; i++)
            {
                pick -= SpawnWeight((MachineTier)i);
                if (pick < 0) return (MachineTier)i;
            }
            // Not reached with these weights, because pick is always below total; the method still
            // needs a return after the loop.
            return MachineTier.Rusty;
        }
    }
}
