/*
 * Turns slot outcomes into rewards for the local player. PayPrice charges the tier price as
 * injury, and ApplyOutcome either requests item spawns at the machine or applies a buff, debuff or
 * death to Character.localCharacter. Item names come from a pool that EnsureItems builds lazily
 * from ItemDatabase.itemLookup. PickItem filters that pool by rarity and avoids the last three
 * winners through the shared _recentItems list. Curse items are kept out of that pool and handed
 * out only by GrantCurseItems, which checks them against KnownItems. All state is static and
 * shared by every machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SlotMachines.Localization;
using SlotMachines.Net;
using UnityEngine;
using Zorro.Core;

namespace SlotMachines.Machines
{
    /// <summary>Gewinn-Logik: Preis der Maschine und Item-Gewinne.
    /// Items kommen aus der ItemDatabase und werden ueber <see cref="LootData.Rarity"/>
    /// gewaehlt - kein Item wird hier einzeln aufgezaehlt. Allein gespielt fallen
    /// Items weg, die Solo verboten sind (<see cref="LootData.banInSolo"/>).</summary>
    public static class RewardService
    {
        /// <summary>Item-Pool: Name, Rarity und Solo-Verbot je Item aus ItemDatabase.itemLookup.</summary>
        private sealed class ItemEntry { public string Name; public Rarity Rarity; public bool BanInSolo; }
        /// <summary>
        /// Filled lazily by EnsureItems. Null means not loaded yet or loading failed, so every
        /// reader calls EnsureItems first and a failed load is retried on the next call.
        /// </summary>
        private static List<ItemEntry> _items;

        /// <summary>Die letzten drei Gewinne werden nicht direkt wiederholt.</summary>
        private const int RecentItemMemory = 3;

        /// <summary>Weitere vom Normalgewinn ausgeschlossene Item-Namen.</summary>
        private static readonly HashSet<string> ExcludedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fluch-Items: diese Items fliegen nie als normaler Gewinn,
        /// nur ueber den Fluch-Verlauf.</summary>
        private static readonly string[] CurseItems =
        {
            "Mushroom Cluster Poison",
            "Mushroom Lace Poison",
            "Mushroom Normie Poison",
            "Berrynana Peel Yellow",
            "Dynamite",
            "Cursed Skull",
            "RitualDagger",
            "PandorasBox",
            "Bugle_Scoutmaster Variant",
        };

        /// <summary>Jeder im ItemDatabase gesehene Item-Name, gegen den die Fluch-Liste geprueft wird.</summary>
        private static readonly HashSet<string> KnownItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Zieht den Preis der Maschinenstufe als Statuswert ab.</summary>
        public static void PayPrice(SlotMachine machine)
        {
            if (machine.IsAirport) return; // Am Flughafen kostet die Maschine nichts.
            float price = TierInfo.Price(machine.Tier);
            // A zero or negative tier price charges nothing. Otherwise the price is added as
            // Injury with ignoreSkeleton set, and this is the only call that sets that flag.
            if (price <= 0f) return;
            ApplyStatus(CharacterAfflictions.STATUSTYPE.Injury, price, "Preis", ignoreSkeleton: true);
        }

        /// <summary>Zahlt das Ergebnis eines Zugs an den Ziehenden aus: Items fuer Gewinne, sonst
        /// Buff oder Fluch auf die lokale Figur. Am Flughafen nur Items, keine Effekte.</summary>
        public static void ApplyOutcome(SlotMachine machine, SlotOutcome outcome)
        {
            // Eigener RNG fuer jede Auszahlung.
            var rng = new System.Random(Environment.TickCount * 31 ^ machine.Id);
            // The rng above is seeded with (TickCount*31) XOR machine.Id, because multiplication
            // binds tighter than ^. Machines pulled in the same tick therefore get different
            // seeds, and all draws of this payout share that one generator.
            MachineTier tier = machine.Tier;
            // Item outcomes return inside this switch, so the effect switch below only sees
            // non-item outcomes. That is why items are still granted at the airport.
            switch (outcome)
            {
                case SlotOutcome.SmallWin: GrantItems(machine, TierInfo.LowerPool(tier), 1, rng); return;
                case SlotOutcome.Win: GrantItems(machine, TierInfo.MainPool(tier), 1, rng); return;
                // BigWin asks for one main-pool item at spawn index 0 and one lower-pool item at
                // index 1, so the two requests carry different indices.
                case SlotOutcome.BigWin:
                    GrantItems(machine, TierInfo.MainPool(tier), 1, rng);
                    GrantItems(machine, TierInfo.LowerPool(tier), 1, rng, startIndex: 1);
                    return;
                case SlotOutcome.Jackpot:
                    GrantItems(machine, TierInfo.JackpotPool(tier), 1, rng);
                    // Jackpot asks for one jackpot-pool item at index 0, then two main-pool items
                    // at indices 1 and 2.
                    GrantItems(machine, TierInfo.MainPool(tier), 2, rng, startIndex: 1);
                    return;
                case SlotOutcome.Blank:
                    SlotLog.Debug($"[Reward] Maschine {machine.Id}: Niete.");
                    return;
            }

            // Airport machines stop here, so every non-item outcome has no effect, including
            // curses, skeleton and death.
            if (machine.IsAirport)
            {
                SlotLog.Info($"[Reward] Flughafen: {outcome} ohne Effekt (Freispiele: kein Preis, Items ja, Effekte nein).");
                return;
            }
            Character c = Character.localCharacter;
            // Without a local character nothing is applied and nothing is logged.
            if (c == null) return;

            switch (outcome)
            {
                // Heal passes a negative amount; ApplyStatus sets allowReduce, which lets the
                // injury value go down.
                case SlotOutcome.Heal: ApplyStatus(CharacterAfflictions.STATUSTYPE.Injury, -0.25f, "Heilung"); break;
                case SlotOutcome.BuffStamina: AddAffliction(c, new Affliction_InfiniteStamina { totalTime = 15f }, "Endlose Ausdauer"); break;
                case SlotOutcome.BuffBonusStamina:
                    c.AddExtraStamina(0.25f);
                    SlotLog.Info("[Reward] Extra-Ausdauer +0.25.");
                    break;
                case SlotOutcome.BuffSpeed: AddAffliction(c, new Affliction_FasterBoi { totalTime = 20f }, "Tempo"); break;
                case SlotOutcome.BuffLowGravity: AddAffliction(c, new Affliction_LowGravity { totalTime = 20f }, "Schwerelos"); break;
                // Curse items are drawn without replacement. BigCurse asks for two and also adds a
                // Curse status of 0.1.
                case SlotOutcome.Curse: GrantCurseItems(machine, 1, rng); break;
                case SlotOutcome.BigCurse:
                    GrantCurseItems(machine, 2, rng);
                    ApplyStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.1f, "Grosser Fluch");
                    break;
                case SlotOutcome.Poison: ApplyStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.25f, "Gift"); break;
                case SlotOutcome.Drowsy: ApplyStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.3f, "Muedigkeit"); break;
                case SlotOutcome.Blind: AddAffliction(c, new Affliction_Blind { totalTime = 15f }, "Blind"); break;
                case SlotOutcome.Chaos: AddAffliction(c, new Affliction_Chaos(), "Chaos"); break;
                case SlotOutcome.Skeleton:
                    c.data.isSkeleton = true;
                    SlotLog.Info("[Reward] Skelett.");
                    break;
                case SlotOutcome.Death:
                    SlotLog.Info("[Reward] Tod.");
                    c.DieInstantly();
                    break;
            }
        }

        /// <summary>
        /// Callers pass a character they have already null-checked. The affliction is added first,
        /// then its type name and totalTime are logged with whole seconds.
        /// </summary>
        private static void AddAffliction(Character c, Affliction affliction, string reason)
        {
            c.refs.afflictions.AddAffliction(affliction);
            SlotLog.Info($"[Reward] {reason}: {affliction.GetType().Name} ({affliction.totalTime:F0} s).");
        }

        /// <summary>Wendet eine Statusaenderung auf die lokale Figur an und protokolliert das Ergebnis.</summary>
        private static void ApplyStatus(CharacterAfflictions.STATUSTYPE type, float amount, string reason, bool ignoreSkeleton = false)
        {
            // Reads the local character itself, so PayPrice needs no caller-side check. With no
            // character the change is skipped without a log line.
            Character c = Character.localCharacter;
            if (c == null) return;
            // The return value only picks the wording of the log line; nothing else reacts to a
            // rejected change.
            bool applied = c.refs.afflictions.AddStatus(type, amount, sync: false,
                fromRPC: true, allowReduce: true, fromSelf: false, ignoreSkeleton: ignoreSkeleton);
            SlotLog.Info(string.Format("[Reward] {0}: {1} +{2:F2} ({3}).",
                reason, type, amount, applied ? "angewendet" : "vom Spiel abgelehnt"));
        }

        // --- Items ----------------------------------------------------------

        /// <summary>Vergibt <paramref name="count"/> Items aus dem Pool und fordert ihren Spawn an der Maschine an.</summary>
        private static void GrantItems(SlotMachine machine, Rarity[] pool, int count, System.Random rng, int startIndex = 0)
        {
            // Each iteration draws on its own. A failed draw is logged and skipped, but its i is
            // still used up, so later items keep slot index startIndex + i.
            for (int i = 0; i < count; i++)
            {
                string name = PickItem(pool, rng);
                if (name == null)
                {
                    SlotLog.Warning("[Reward] Kein Item fuer Pool ["
                        + string.Join(",", pool) + "] gefunden.");
                    continue;
                }

                // Recording the name before the next iteration makes PickItem avoid it for the
                // rest of the same grant while alternatives exist.
                RememberItem(name);
                SlotLog.Info("[Reward] " + Loc.T("msg.item", "Spieler", name));
                SlotNet.RequestItemSpawn(machine.Id, name, startIndex + i);
            }
        }

        private static void GrantCurseItems(SlotMachine machine, int count, System.Random rng)
        {
            // EnsureItems fills KnownItems, which includes curse names even though IsExcluded
            // keeps them out of _items.
            EnsureItems();
            List<string> pool = new List<string>();
            foreach (string name in CurseItems)
                if (KnownItems.Contains(name)) pool.Add(name);
            if (pool.Count == 0)
            {
                SlotLog.Warning("[Reward] Kein Fluch-Item in der Datenbank gefunden.");
                return;
            }
            // Removing each pick means the same curse item cannot be chosen twice. Asking for two
            // with only one available spawns just one, and indices start at 0 here.
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                string name = pool[rng.Next(pool.Count)];
                pool.Remove(name);
                SlotLog.Info("[Reward] Fluch-Item: " + name);
                SlotNet.RequestItemSpawn(machine.Id, name, i);
            }
        }

        /// <summary>Alle moeglichen Normalgewinne mit Rarity, sortiert nach Seltenheit und Name.</summary>
        public static List<(string Name, Rarity Rarity)> PoolItems()
        {
            EnsureItems();
            List<(string Name, Rarity Rarity)> list = new List<(string Name, Rarity Rarity)>();
            // Returns an empty list when the database could not be read.
            if (_items == null) return list;
            foreach (var i in _items) list.Add((i.Name, i.Rarity));
            // Sorts by the Rarity enum order first, then by name ignoring case, so items of equal
            // rarity are listed alphabetically.
            list.Sort((a, b) => a.Rarity != b.Rarity
                ? a.Rarity.CompareTo(b.Rarity)
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>Zuletzt vergebene Gewinnitems (max. <see cref="RecentItemMemory"/>).
        /// <see cref="PickItem"/> meidet sie, solange andere Items verfuegbar sind.</summary>
        private static readonly List<string> _recentItems = new List<string>();

        /// <summary>
        /// Moves the name to the end, then trims the oldest entries. With recent [A,B,C],
        /// remembering B gives [A,C,B]; remembering D then gives [A,C,B,D], trimmed to [C,B,D].
        /// </summary>
        private static void RememberItem(string name)
        {
            _recentItems.Remove(name);
            _recentItems.Add(name);
            while (_recentItems.Count > RecentItemMemory)
                _recentItems.RemoveAt(0);
        }

        /// <summary>Zufaelliges Item aus dem Lootpool eines der genannten Raritaeten.</summary>
        public static string PickItem(Rarity[] rarities, System.Random rng)
        {
            EnsureItems();
            // Returns null when the database is unavailable or holds no eligible item; GrantItems
            // logs that as a warning.
            if (_items == null || _items.Count == 0) return null;

            // Allein gespielt fallen Solo-verbotene Items weg.
            bool solo = IsSolo();

            var pool = new List<ItemEntry>();
            foreach (var i in _items)
            {
                // Solo-banned items are skipped both in this exact pass and in the fallback below.
                if (solo && i.BanInSolo) continue;
                // In the exact pass an item qualifies when its rarity appears anywhere in the
                // requested array.
                if (Array.IndexOf(rarities, i.Rarity) >= 0) pool.Add(i);
            }
            // Gibt es die gefragte Raritaet nicht (kommt je nach Spielversion vor),
            // dann die naechste Raritaet waehlen.
            if (pool.Count == 0)
            {
                // The fallback widens the accepted enum distance by one step per round, up to 6.
                // If the request is a rarity with value 3 and none exist, step 1 accepts 2 and 4,
                // step 2 also accepts 1 and 5, and the loop ends at the first step that finds
                // anything.
                for (int step = 1; step <= 6 && pool.Count == 0; step++)
                    foreach (var i in _items)
                    {
                        if (solo && i.BanInSolo) continue;
                        foreach (var r in rarities)
                            if (Mathf.Abs((int)i.Rarity - (int)r) <= step) { pool.Add(i); break; }
                    }
            }
            if (pool.Count == 0) return null;

            // Bevorzugt ein seit den letzten Gewinnen nicht vergebenes Item - Duplikate
            // sind danach nur als Notloesung moeglich (Pool ausgeschoepft).
            if (_recentItems.Count > 0)
            {
                // Recent winners are dropped only if something else remains. When every candidate
                // was won recently, the full pool is kept and a repeat is possible.
                List<ItemEntry> fresh = pool.FindAll(c => !_recentItems.Contains(c.Name));
                if (fresh.Count > 0) pool = fresh;
            }
            // Every candidate has the same chance; rarity only decides membership, not weight.
            return pool[rng.Next(pool.Count)].Name;
        }

        /// <summary>Ist der Spieler allein im Raum? Dann fallen Solo-verbotene Items weg.</summary>
        private static bool IsSolo()
        {
            try
            {
                // Solo means being inside a room with at most one player. Outside any room the
                // result is false, so solo bans are not applied, and any exception also counts as
                // not solo.
                return PhotonNetwork.InRoom
                    && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.PlayerCount <= 1;
            }
            catch { return false; }
        }

        private static void EnsureItems()
        {
            // The database scan runs once per successful load. A failed load sets _items back to
            // null, so the next caller scans again.
            if (_items != null) return;
            _items = new List<ItemEntry>();

            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                if (db == null || db.itemLookup == null)
                {
                    SlotLog.Warning("[Reward] ItemDatabase nicht verfuegbar.");
                    _items = null;
                    return;
                }

                var counts = new Dictionary<Rarity, int>();
                foreach (var pair in db.itemLookup)
                {
                    var item = pair.Value;
                    if (item == null) continue;
                    var loot = item.GetComponent<LootData>();
                    // Items without LootData, or with spawnLocations None, are ignored entirely
                    // and do not reach KnownItems either.
                    if (loot == null || loot.spawnLocations == SpawnPool.None) continue;

                    string name = item.gameObject.name;
                    if (string.IsNullOrEmpty(name)) continue;

                    // The name is added before the exclusion check so that curse items, which are
                    // excluded from _items, are still known to GrantCurseItems.
                    KnownItems.Add(name);            // fuer die Fluch-Liste
                    if (IsExcluded(name)) continue;  // Zettel, Ausschluesse und Fluch-Items

                    _items.Add(new ItemEntry { Name = name, Rarity = loot.Rarity, BanInSolo = loot.banInSolo });
                    // TryGetValue leaves n at 0 for a rarity not seen yet, so counts ends up
                    // holding items per rarity for the summary log.
                    counts.TryGetValue(loot.Rarity, out int n);
                    counts[loot.Rarity] = n + 1;
                }

                var parts = new List<string>();
                foreach (var kv in counts) parts.Add(kv.Key + "=" + kv.Value);
                SlotLog.Info($"[Reward] {_items.Count} Items im Pool ({string.Join(", ", parts)}).");
            }
            catch (Exception ex)
            {
                SlotLog.Error($"[Reward] Item-Pool konnte nicht gelesen werden: {ex}");
                // Any exception discards the partly built pool; names already added to KnownItems
                // stay.
                _items = null;
            }
        }

        private static bool IsExcluded(string name)
        {
            // Excluded are names starting with GuidebookPage, names in ExcludedItems and the curse
            // names, all compared ignoring case.
            if (name.StartsWith("GuidebookPage", StringComparison.OrdinalIgnoreCase)) return true;
            if (ExcludedItems.Contains(name)) return true;
            foreach (string curse in CurseItems)
                if (string.Equals(curse, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
