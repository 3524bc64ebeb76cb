/*
 * Checks the rules the slot machines rest on: weighted outcome and tier rolls and the death and
 * skeleton switches, the reel symbols shown for each outcome, the layout of the reel-strip
 * texture, reward item picking, scene layout messages, and text lookup with language changes. The
 * tests change shared static state, such as Plugin settings, PhotonNetwork room and master flags,
 * the sent-message list and the current language. Most start with Host.Fresh(), but the symbol and
 * reel-strip tests do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeakHost;
using Photon.Pun;
using SlotMachines;
using SlotMachines.Localization;
using SlotMachines.Machines;
using SlotMachines.Placement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakSlots.Tests
{
    /// <summary>Die Regeln, auf denen die Aufgaben ruhen.</summary>
    public class RuleTests
    {
        [Fact]
        public void OutcomeTables_HonourAllowDeathAndSkeleton_AndWeightTheTiers()
        {
            Host.Fresh();
            var rng = new System.Random(7);
            // Builds one list of 3000 rolls per tier, in enum order, from the same seeded
            // generator, so the draws for each tier depend on the tiers rolled before it.
            var rolls = Enum.GetValues(typeof(MachineTier)).Cast<MachineTier>()
                .ToDictionary(t => t, t => Enumerable.Range(0, 3000).Select(_ => OutcomeTable.Roll(t, rng)).ToList());
            Assert.DoesNotContain(SlotOutcome.Death, rolls[MachineTier.Rusty]);
            Assert.Contains(SlotOutcome.Death, rolls[MachineTier.Diamond]);
            // The Diamond jackpot count must be more than three times Rusty's: if Rusty rolls 10
            // jackpots, Diamond needs at least 31.
            Assert.True(rolls[MachineTier.Diamond].Count(o => o == SlotOutcome.Jackpot) > rolls[MachineTier.Rusty].Count(o => o == SlotOutcome.Jackpot) * 3);

            // Both switches stay off after this point, and the same generator keeps running, so
            // the safe Diamond rolls continue its sequence.
            Plugin.AllowDeath.Value = false;
            Plugin.AllowSkeleton.Value = false;
            var safe = Enumerable.Range(0, 3000).Select(_ => OutcomeTable.Roll(MachineTier.Diamond, rng)).ToList();
            Assert.DoesNotContain(SlotOutcome.Death, safe);
            Assert.DoesNotContain(SlotOutcome.Skeleton, safe);
            Assert.Contains(SlotOutcome.Chaos, safe);

            // Tier rolls must favour Rusty over Bronze and give Diamond at least once in 3000
            // draws.
            var tiers = Enumerable.Range(0, 3000).Select(_ => TierInfo.Roll(rng)).ToList();
            Assert.True(tiers.Count(t => t == MachineTier.Rusty) > tiers.Count(t => t == MachineTier.Bronze));
            Assert.True(tiers.Count(t => t == MachineTier.Diamond) > 0);
        }

        [Fact]
        public void Symbols_FitTheOutcome()
        {
            SlotSymbol[] fruits = { SlotSymbol.Cherry, SlotSymbol.Lemon, SlotSymbol.Bell, SlotSymbol.Bar };
            // A new generator per seed makes every outcome's symbols repeatable: 200 seeds times
            // every outcome value.
            for (int seed = 0; seed < 200; seed++)
                foreach (SlotOutcome o in Enum.GetValues(typeof(SlotOutcome)))
                {
                    SlotSymbol[] s = OutcomeTable.SymbolsFor(o, new System.Random(seed));
                    int skulls = s.Count(x => x == SlotSymbol.Skull);
                    bool triple = s.Distinct().Count() == 1;
                    switch (o)
                    {
                        case SlotOutcome.Blank: Assert.True(s.Distinct().Count() == 3 && s.All(fruits.Contains)); break;
                        case SlotOutcome.SmallWin:
                            // The pair sits at positions 0-1 or 1-2, so s[1] is always the paired
                            // symbol and must be Lemon or lower in enum order; Cherry, Cherry,
                            // Bell passes.
                            Assert.True((s[0] == s[1] || s[1] == s[2]) && s.Distinct().Count() == 2 && s[1] <= SlotSymbol.Lemon);
                            Assert.DoesNotContain(s, x => x == SlotSymbol.Skull || x == SlotSymbol.Seven || x == SlotSymbol.Star || x == SlotSymbol.Heart);
                            break;
                        case SlotOutcome.Win: Assert.True(triple && (s[0] == SlotSymbol.Bell || s[0] == SlotSymbol.Cherry)); break;
                        case SlotOutcome.BigWin: Assert.Equal(new[] { SlotSymbol.Bar, SlotSymbol.Bar, SlotSymbol.Bar }, s); break;
                        case SlotOutcome.Jackpot: Assert.True(triple && (s[0] == SlotSymbol.Seven || s[0] == SlotSymbol.Diamond)); break;
                        case SlotOutcome.Heal: Assert.True(triple && s[0] == SlotSymbol.Heart); break;
                        case SlotOutcome.BuffBonusStamina:
                            // Two stars on the left, and a third symbol that is neither a star nor
                            // a skull.
                            Assert.True(s[0] == SlotSymbol.Star && s[1] == SlotSymbol.Star && s[2] != SlotSymbol.Star && skulls == 0);
                            break;
                        // Skulls on both ends and a non-skull in the middle.
                        case SlotOutcome.Curse: Assert.True(s[0] == SlotSymbol.Skull && s[2] == SlotSymbol.Skull && skulls == 2); break;
                        // Sorting makes the check independent of reel order: one Seven, one
                        // Diamond and one Skull.
                        case SlotOutcome.Chaos: Assert.Equal(new[] { SlotSymbol.Seven, SlotSymbol.Diamond, SlotSymbol.Skull }, s.OrderBy(x => x)); break;
                        case SlotOutcome.BigCurse: case SlotOutcome.Skeleton: case SlotOutcome.Death: Assert.True(triple && skulls == 3); break;
                        case SlotOutcome.Poison: case SlotOutcome.Drowsy: case SlotOutcome.Blind:
                            // One skull plus two other different symbols, none of them a star.
                            Assert.True(skulls == 1 && s.Distinct().Count() == 3 && !s.Contains(SlotSymbol.Star)); break;
                        // Any outcome value not listed above must show three stars.
                        default: Assert.True(triple && s[0] == SlotSymbol.Star); break;
                    }
                }
        }

        [Fact]
        public void ReelStrip_EachSymbolInItsOwnCellFromTheBottom()
        {
            Texture2D strip = SlotTextures.ReelStrip;
            // Nine square cells stacked vertically, so a strip 64 pixels wide must be 576 high.
            Assert.Equal(9 * strip.width, strip.height);
            int cell = strip.width;
            // Pixel (0, 0) sets the background colour that the ink search ignores.
            Color background = strip.GetPixel(0, 0);
            var inks = new List<Color>();
            for (int s = 0; s < 9; s++)
            {
                // Haeufigste Farbe ausser dem Hintergrund in Feld s.
                var counts = new Dictionary<Color, int>();
                for (int y = s * cell; y < (s + 1) * cell; y++)
                    for (int x = 0; x < cell; x++)
                    {
                        Color c = strip.GetPixel(x, y);
                        if (!c.Equals(background)) counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;
                    }
                // First() throws if a cell holds only background.
                inks.Add(counts.OrderByDescending(kv => kv.Value).First().Key);
                // The bottom-middle pixel of each cell must be background, leaving a gap between
                // symbols.
                Assert.Equal(background, strip.GetPixel(cell / 2, s * cell));
            }
            Assert.Equal(9, inks.Distinct().Count());
            Color lemon = inks[(int)SlotSymbol.Lemon], skull = inks[(int)SlotSymbol.Skull], cherry = inks[(int)SlotSymbol.Cherry];
            Assert.True(lemon.r > 0.9f && lemon.g > 0.8f && lemon.b < 0.3f);
            Assert.True(cherry.r > 0.5f && cherry.g < 0.2f);
            // The skull ink must be grey: red and blue within 0.1 of each other, and red below
            // 0.9.
            Assert.True(Math.Abs(skull.r - skull.b) < 0.1f && skull.r < 0.9f);
            // Aufrecht: die Kirschstiele stehen oben, die Fruechte unten.
            Assert.NotEqual(background, strip.GetPixel((int)(cell * 0.33f), (int)(cell * 0.33f)));
            // Both probe points lie in the bottom cell: the point at a third of its height must be
            // ink, and the one at nine tenths must be background.
            Assert.Equal(background, strip.GetPixel((int)(cell * 0.33f), (int)(cell * 0.9f)));
        }

        [Fact]
        public void ItemPick_SoloBan_LastThreeAvoided_NearestRarity_NoPagesOrCurseItems()
        {
            Host.Fresh();
            var rng = new System.Random(11);
            Rarity[] all = Enum.GetValues(typeof(Rarity)).Cast<Rarity>().ToArray();
            // Over 300 picks from all rarities, the single-player ban and the excluded page,
            // dynamite and curse items never appear.
            var solo = Enumerable.Range(0, 300).Select(_ => RewardService.PickItem(all, rng)).ToList();
            Assert.DoesNotContain("Scout Effigy", solo);
            Assert.DoesNotContain(solo, n => n.StartsWith("GuidebookPage") || n == "Dynamite" || n == "Cursed Skull" || n == "Mushroom Lace Poison");
            // With three players in the room, Scout Effigy becomes possible among Rare picks.
            PhotonNetwork.CurrentRoom.PlayerCount = 3;
            Assert.Contains("Scout Effigy", Enumerable.Range(0, 300).Select(_ => RewardService.PickItem(new[] { Rarity.Rare }, rng)));

            Assert.Equal("Pandoras Lunchbox", RewardService.PickItem(new[] { Rarity.Cosmic }, rng)); // keine Cosmic-Items: naechste Stufe

            // Vier Items im Hauptpool der Bronze-Maschine: keines kommt wieder, solange es unter den letzten drei ist.
            PhotonNetwork.CurrentRoom.PlayerCount = 1;
            // A Bronze machine placed directly at a fixed point, so the test does not depend on
            // scene placement.
            SlotMachine m = MachinePlacer.CreateAdHoc(MachineTier.Bronze, new Vector3(50f, 0f, -50f), Quaternion.identity, false);
            var names = new List<string>();
            for (int i = 0; i < 8; i++)
                names.AddRange(Host.NewItems(() => { RewardService.ApplyOutcome(m, SlotOutcome.Win); World.Run(0.5f); }).Select(v => v.name));
            Assert.Equal(8, names.Count);
            // Every window of four names must be distinct. With four items in the pool, names[i]
            // then always equals names[i-4]: the sequence repeats A, B, C, D, A, B, C, D.
            for (int i = 3; i < names.Count; i++) Assert.Equal(4, names.Skip(i - 3).Take(4).Distinct().Count());
        }

        [Fact]
        public void LayoutMessages_OtherSceneIgnored_RequestsAnsweredOnlyByTheAuthorityForItsScene()
        {
            Host.Fresh();
            Host.Load("Level_0");
            // The last message in Host.Sent(3) after loading is the layout; it is kept to compare
            // with the answer to the request and to replay later.
            object[] layout = (object[])Host.Sent(3).Last().Content;
            int count = MachinePlacer.All.Count;

            PhotonNetwork.Sent.Clear();
            // A request tagged 4 that names a scene other than the loaded one gets no answer.
            Host.Deliver(new object[] { (byte)4, "Level_1" }, 2);
            Assert.Empty(Host.Sent(3));
            Host.Deliver(new object[] { (byte)4, "Level_0" }, 2);
            object[] answer = (object[])Host.Sent(3).Single().Content;
            // The answer to a request for the loaded scene is exactly the layout sent on load.
            Assert.Equal(layout, answer);

            // Once the client is no longer master, the same request is ignored.
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.Sent.Clear();
            Host.Deliver(new object[] { (byte)4, "Level_0" }, 2);
            Assert.Empty(Host.Sent(3));

            // Reloaded as a non-master, no machines exist until a layout arrives.
            Host.Load("Level_0");
            layout[1] = "Level_1";
            // A layout whose scene name, at index 1, differs from the loaded scene places nothing;
            // with the name restored, the earlier machine count comes back.
            Host.Deliver(layout, 1);
            Assert.Empty(MachinePlacer.All);
            layout[1] = "Level_0";
            Host.Deliver(layout, 1);
            Assert.Equal(count, MachinePlacer.All.Count);
        }

        [Fact]
        public void Language_KeyFallback_ChangeRaisedOnlyOnChange()
        {
            Host.Fresh();
            // An unknown key returns the key itself.
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            Assert.Equal("Pull lever (12% health)", Loc.T("interact.spin", 12));
            int changes = 0;
            Action count = () => changes++;
            Loc.LanguageChanged += count;
            // The handler is removed in finally, so a failed assertion does not leave it on the
            // static event.
            try
            {
                Loc.Refresh();
                LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.French;
                Loc.Refresh();
                // Neither a refresh with no change nor the switch to French raises the event, and
                // French still returns the English text.
                Assert.Equal(0, changes);
                Assert.Equal("CURSED!", Loc.T("result.curse"));
                LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
                Loc.Refresh();
                Loc.Refresh();
                // Two refreshes after switching to German raise the event exactly once.
                Assert.Equal(1, changes);
                Assert.Equal("VERFLUCHT!", Loc.T("result.curse"));
            }
            finally { Loc.LanguageChanged -= count; }
        }
    }
}
