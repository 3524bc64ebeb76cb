/*
 * Picks a random slot outcome for a machine tier and turns it into a message key and three reel
 * symbols. Roll draws from a per-tier weighted table, dropping Death and Skeleton when the plugin
 * config switches them off. IsGood and IsBad sort outcomes into good and bad groups. SymbolsFor
 * uses the same Random to build a reel row that fits the chosen outcome, with OtherThan and
 * Shuffle helping. Every table and helper is static and read-only, so the class holds no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlotMachines.Machines;

/// <summary>
/// Chooses slot outcomes from weighted tables per machine tier and maps them to reel symbols and
/// message keys.
/// </summary>
public static class OutcomeTable
{
    // Weight per outcome, per tier.
    private static readonly Dictionary<MachineTier, (SlotOutcome outcome, int weight)[]> Tables = new()
    {
        [MachineTier.Rusty] = new[]
        {
            (SlotOutcome.Blank, 30), (SlotOutcome.SmallWin, 26), (SlotOutcome.Win, 14), (SlotOutcome.BigWin, 4),
            (SlotOutcome.Jackpot, 1), (SlotOutcome.Heal, 3), (SlotOutcome.BuffStamina, 2), (SlotOutcome.BuffSpeed, 2),
            (SlotOutcome.BuffLowGravity, 1), (SlotOutcome.BuffBonusStamina, 3),
            (SlotOutcome.Curse, 7), (SlotOutcome.BigCurse, 2), (SlotOutcome.Poison, 2), (SlotOutcome.Drowsy, 2), (SlotOutcome.Blind, 1),
            (SlotOutcome.Chaos, 0), (SlotOutcome.Skeleton, 0), (SlotOutcome.Death, 0),
        },
        [MachineTier.Bronze] = new[]
        {
            (SlotOutcome.Blank, 27), (SlotOutcome.SmallWin, 22), (SlotOutcome.Win, 16), (SlotOutcome.BigWin, 5),
            (SlotOutcome.Jackpot, 2), (SlotOutcome.Heal, 3), (SlotOutcome.BuffStamina, 3), (SlotOutcome.BuffSpeed, 2),
            (SlotOutcome.BuffLowGravity, 2), (SlotOutcome.BuffBonusStamina, 3),
            (SlotOutcome.Curse, 7), (SlotOutcome.BigCurse, 3), (SlotOutcome.Poison, 2), (SlotOutcome.Drowsy, 2), (SlotOutcome.Blind, 1),
            (SlotOutcome.Chaos, 1), (SlotOutcome.Skeleton, 0), (SlotOutcome.Death, 0),
        },
        [MachineTier.Silver] = new[]
        {
            (SlotOutcome.Blank, 24), (SlotOutcome.SmallWin, 18), (SlotOutcome.Win, 18), (SlotOutcome.BigWin, 7),
            (SlotOutcome.Jackpot, 3), (SlotOutcome.Heal, 3), (SlotOutcome.BuffStamina, 3), (SlotOutcome.BuffSpeed, 3),
            (SlotOutcome.BuffLowGravity, 2), (SlotOutcome.BuffBonusStamina, 2),
            (SlotOutcome.Curse, 7), (SlotOutcome.BigCurse, 4), (SlotOutcome.Poison, 2), (SlotOutcome.Drowsy, 2), (SlotOutcome.Blind, 2),
            (SlotOutcome.Chaos, 2), (SlotOutcome.Skeleton, 1), (SlotOutcome.Death, 1),
        },
        [MachineTier.Gold] = new[]
        {
            (SlotOutcome.Blank, 22), (SlotOutcome.SmallWin, 14), (SlotOutcome.Win, 19), (SlotOutcome.BigWin, 9),
            (SlotOutcome.Jackpot, 4), (SlotOutcome.Heal, 3), (SlotOutcome.BuffStamina, 3), (SlotOutcome.BuffSpeed, 3),
            (SlotOutcome.BuffLowGravity, 2), (SlotOutcome.BuffBonusStamina, 2),
            (SlotOutcome.Curse, 6), (SlotOutcome.BigCurse, 5), (SlotOutcome.Poison, 2), (SlotOutcome.Drowsy, 1), (SlotOutcome.Blind, 2),
            (SlotOutcome.Chaos, 3), (SlotOutcome.Skeleton, 1), (SlotOutcome.Death, 2),
        },
        [MachineTier.Diamond] = new[]
        {
            (SlotOutcome.Blank, 18), (SlotOutcome.SmallWin, 10), (SlotOutcome.Win, 20), (SlotOutcome.BigWin, 12),
            (SlotOutcome.Jackpot, 6), (SlotOutcome.Heal, 3), (SlotOutcome.BuffStamina, 3), (SlotOutcome.BuffSpeed, 3),
            (SlotOutcome.BuffLowGravity, 3), (SlotOutcome.BuffBonusStamina, 2),
            (SlotOutcome.Curse, 5), (SlotOutcome.BigCurse, 6), (SlotOutcome.Poison, 2), (SlotOutcome.Drowsy, 1), (SlotOutcome.Blind, 2),
            (SlotOutcome.Chaos, 4), (SlotOutcome.Skeleton, 2), (SlotOutcome.Death, 4),
        },
    };

    /// <summary>
    /// Picks an outcome with <paramref name="rng"/>, honouring the config's <c>AllowDeath</c> /
    /// <c>AllowSkeleton</c> switches.
    /// </summary>
    public static SlotOutcome Roll(MachineTier tier, System.Random rng)
    {
        // The indexer throws KeyNotFoundException for a tier that has no entry in Tables.
        var table = Tables[tier];
        // A null config entry counts as allowed, so Death and Skeleton stay in the draw unless a
        // bound entry is explicitly false.
        var allowDeath = Plugin.AllowDeath == null || Plugin.AllowDeath.Value;
        var allowSkeleton = Plugin.AllowSkeleton == null || Plugin.AllowSkeleton.Value;

        // First pass: add up the weights of the allowed entries only, so a disabled outcome's
        // weight moves proportionally to the rest rather than becoming Blank. For Diamond the full
        // total is 106, or 102 with Death off.
        var total = 0;
        foreach (var (outcome, weight) in table)
        {
            if (Allowed(outcome, allowDeath, allowSkeleton))
            {
                total += weight;
            }
        }
        // Guards rng.Next against a zero total. A table whose allowed weights are all zero yields
        // Blank.
        if (total <= 0)
        {
            return SlotOutcome.Blank;
        }

        // pick is uniform in [0, total). The second pass subtracts weights in table order until
        // pick goes negative. For Rusty the total is 100 and pick 35 gives 35-30=5, then 5-26=-21,
        // so the result is SmallWin.
        var pick = rng.Next(total);
        foreach (var (outcome, weight) in table)
        {
            // The skip must match the first pass exactly, otherwise the ranges would no longer sum
            // to total.
            if (!Allowed(outcome, allowDeath, allowSkeleton))
            {
                continue;
            }
            // A zero weight never moves pick below zero, so zero-weight entries such as Rusty's
            // Chaos, Skeleton and Death are never returned.
            pick -= weight;
            if (pick < 0)
            {
                return outcome;
            }
        }
        return SlotOutcome.Blank;
    }

    /// <summary>
    /// Only Death and Skeleton can be filtered. Each is gated by its own flag, and every other
    /// outcome passes.
    /// </summary>
    private static bool Allowed(SlotOutcome outcome, bool allowDeath, bool allowSkeleton)
    {
        if (outcome == SlotOutcome.Death && !allowDeath)
        {
            return false;
        }
        if (outcome == SlotOutcome.Skeleton && !allowSkeleton)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank is in neither IsGood nor IsBad, so it counts as neutral.
    /// </summary>
    public static bool IsGood(SlotOutcome outcome) => outcome is SlotOutcome.SmallWin or SlotOutcome.Win or SlotOutcome.BigWin or SlotOutcome.Jackpot
        or SlotOutcome.Heal or SlotOutcome.BuffStamina or SlotOutcome.BuffSpeed or SlotOutcome.BuffLowGravity or SlotOutcome.BuffBonusStamina;

    public static bool IsBad(SlotOutcome outcome) => outcome is SlotOutcome.Curse or SlotOutcome.BigCurse or SlotOutcome.Poison or SlotOutcome.Drowsy
        or SlotOutcome.Blind or SlotOutcome.Chaos or SlotOutcome.Skeleton or SlotOutcome.Death;

    /// <summary>Localisation key of the popup message shown after this outcome.</summary>
    public static string MessageKey(SlotOutcome outcome) => outcome switch
    {
        SlotOutcome.Blank => "result.blank",
        SlotOutcome.SmallWin => "result.smallwin",
        SlotOutcome.Win => "result.win",
        SlotOutcome.BigWin => "result.bigwin",
        SlotOutcome.Jackpot => "result.jackpot",
        SlotOutcome.Heal => "result.heal",
        SlotOutcome.BuffStamina => "result.buff.stamina",
        SlotOutcome.BuffSpeed => "result.buff.speed",
        SlotOutcome.BuffLowGravity => "result.buff.lowgrav",
        SlotOutcome.BuffBonusStamina => "result.buff.bonusstamina",
        SlotOutcome.Curse => "result.curse",
        SlotOutcome.BigCurse => "result.bigcurse",
        SlotOutcome.Poison => "result.poison",
        SlotOutcome.Drowsy => "result.drowsy",
        SlotOutcome.Blind => "result.blind",
        SlotOutcome.Chaos => "result.chaos",
        SlotOutcome.Skeleton => "result.skeleton",
        SlotOutcome.Death => "result.death",
        _ => "result.blank",
    };

    /// <summary>
    /// Symbols shown on the three reels for an outcome.
    /// </summary>
    public static SlotSymbol[] SymbolsFor(SlotOutcome outcome, System.Random rng)
    {
        // Local helper that builds a fresh three-element array with the same symbol on every reel.
        static SlotSymbol[] Triple(SlotSymbol s) => new[] { s, s, s };

        switch (outcome)
        {
            case SlotOutcome.SmallWin:
            {
                // A matched pair of fruits, the third reel being a different symbol.
                var fruit = Fruits[rng.Next(2)]; // cherry / lemon
                // The fill may be any symbol except the chosen fruit and the listed special
                // symbols, so only two reels match.
                var fill = OtherThan(fruit, rng, SlotSymbol.Skull, SlotSymbol.Seven, SlotSymbol.Star, SlotSymbol.Heart);
                // With the pair kept together, the row reads either fruit, fruit, fill or fill,
                // fruit, fruit.
                return Shuffle(new[] { fruit, fruit, fill }, rng, keepFirstTwoTogether: true);
            }
            case SlotOutcome.Win:
            {
                // A three-of-a-kind Win row is a coin flip between Bell and Cherry.
                var row = rng.Next(2) == 0 ? SlotSymbol.Bell : SlotSymbol.Cherry;
                return Triple(row);
            }
            case SlotOutcome.BigWin:
                return Triple(SlotSymbol.Bar);
            case SlotOutcome.Jackpot:
                // A Jackpot row is Diamond one time in three, otherwise Seven.
                return Triple(rng.Next(3) == 0 ? SlotSymbol.Diamond : SlotSymbol.Seven);
            case SlotOutcome.Heal:
                return Triple(SlotSymbol.Heart);
            case SlotOutcome.BuffStamina:
            case SlotOutcome.BuffSpeed:
            case SlotOutcome.BuffLowGravity:
                // The three timed buffs share the same triple-Star row. Only the message key tells
                // them apart.
                return Triple(SlotSymbol.Star);
            case SlotOutcome.BuffBonusStamina:
            {
                // Two Stars plus any non-Star, non-Skull symbol. It is not shuffled, so the odd
                // symbol is always on the third reel.
                var third = OtherThan(SlotSymbol.Star, rng, SlotSymbol.Skull);
                return new[] { SlotSymbol.Star, SlotSymbol.Star, third };
            }
            case SlotOutcome.Curse:
            {
                var other = OtherThan(SlotSymbol.Skull, rng, SlotSymbol.Seven, SlotSymbol.Star);
                // The two Skulls sit on the outer reels with a different symbol between them.
                return new[] { SlotSymbol.Skull, other, SlotSymbol.Skull };
            }
            case SlotOutcome.BigCurse:
            case SlotOutcome.Skeleton:
            case SlotOutcome.Death:
                // BigCurse, Skeleton and Death look identical on the reels.
                return Triple(SlotSymbol.Skull);
            case SlotOutcome.Poison:
            case SlotOutcome.Drowsy:
            case SlotOutcome.Blind:
            {
                // a and b are non-Skull symbols that differ from each other, so the row holds
                // exactly one Skull, placed anywhere after the shuffle.
                var a = OtherThan(SlotSymbol.Skull, rng, SlotSymbol.Seven, SlotSymbol.Star, SlotSymbol.Heart);
                var b = OtherThan(a, rng, SlotSymbol.Skull, SlotSymbol.Seven, SlotSymbol.Star, SlotSymbol.Heart);
                return Shuffle(new[] { SlotSymbol.Skull, a, b }, rng, keepFirstTwoTogether: false);
            }
            case SlotOutcome.Chaos:
            {
                // Always these three symbols in a random order, so no two reels match.
                return Shuffle(new[] { SlotSymbol.Diamond, SlotSymbol.Skull, SlotSymbol.Seven }, rng, keepFirstTwoTogether: false);
            }
            default: // Blank: nothing in common
            {
                // The first reel is drawn from all four Fruits, while SmallWin uses only the first
                // two.
                var one = Fruits[rng.Next(Fruits.Length)];
                var two = OtherThan(one, rng, SlotSymbol.Skull, SlotSymbol.Seven, SlotSymbol.Star, SlotSymbol.Heart, SlotSymbol.Diamond);
                SlotSymbol three;
                do
                {
                    // Redrawn until it differs from two. Together with OtherThan excluding one,
                    // this keeps all three reels distinct.
                    three = OtherThan(one, rng, SlotSymbol.Skull, SlotSymbol.Seven, SlotSymbol.Star, SlotSymbol.Heart, SlotSymbol.Diamond);
                } while (three == two);
                return new[] { one, two, three };
            }
        }
    }

    /// <summary>
    /// Rejection sampling: draws enum values 0 to 8 until one is neither not nor in exclude, giving
    /// up after 32 tries.
    /// </summary>
    private static SlotSymbol OtherThan(SlotSymbol not, System.Random rng, params SlotSymbol[] exclude)
    {
        for (var i = 0; i < 32; i++)
        {
            var candidate = (SlotSymbol)rng.Next(9);
            if (candidate != not && Array.IndexOf(exclude, candidate) < 0)
            {
                return candidate;
            }
        }
        // After 32 misses this returns Lemon without checking it against not or exclude.
        return SlotSymbol.Lemon;
    }

    /// <summary>
    /// Display-order shuffle. With <paramref name="keepFirstTwoTogether"/> the pair stays adjacent and
    /// the odd symbol is either last or moved to the front; otherwise the reels are shuffled freely.
    /// </summary>
    private static SlotSymbol[] Shuffle(SlotSymbol[] symbols, System.Random rng, bool keepFirstTwoTogether)
    {
        if (keepFirstTwoTogether)
        {
            // One coin flip chooses between two layouts, and each case allocates a new array.
            switch (rng.Next(2))
            {
                case 0: return new[] { symbols[0], symbols[1], symbols[2] };
                // Moves the odd third symbol to the front while the pair stays adjacent on reels
                // two and three.
                default: return new[] { symbols[2], symbols[0], symbols[1] };
            }
        }

        // No pair arrangement to preserve: Fisher–Yates shuffle.
        for (var i = symbols.Length - 1; i > 0; i--)
        {
            // j lies in [0, i], which gives each permutation equal probability. This branch swaps
            // the caller's array in place.
            var j = rng.Next(i + 1);
            (symbols[i], symbols[j]) = (symbols[j], symbols[i]);
        }
        // Returns the same array instance it received, now reordered.
        return symbols;
    }

    // The plain symbols (no skull / seven / star / heart / diamond).
    private static readonly SlotSymbol[] Fruits = { SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Bar };
}
