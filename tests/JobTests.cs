/*
 * Each test starts from Host.Fresh, which gives an offline room with this client as master, a new
 * Scout, English, and a freshly loaded plug-in. The test then loads a scene or builds machines
 * with MachinePlacer.CreateAdHoc and advances frames through World.Run or Time.AdvanceFrame. It
 * asserts on machine state, texts, character statuses, PhotonViews that appear, and messages
 * recorded in PhotonNetwork.Sent. Network paths are tested by sending as master or client, picking
 * messages by their first byte with Host.Sent, and feeding them back through Host.Deliver as
 * another actor. Plugin config entries, MachinePlacer.All and Character.localCharacter are static
 * and shared, so tests change them only after Fresh and rely on the disabled parallelization
 * declared in Host.cs.
 */
using System;
using System.Linq;
using PeakHost;
using Photon.Pun;
using Photon.Realtime;
using SlotMachines;
using SlotMachines.Localization;
using SlotMachines.Machines;
using SlotMachines.Placement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;
using Object = UnityEngine.Object;

namespace PeakSlots.Tests
{
    /// <summary>Ein kurzer Test je Aufgabe aus JOBS.md, so gespielt, wie Spiel und BepInEx den Mod einbinden.</summary>
    public class JobTests
    {
        /// <summary>
        /// These are the test world's two campfires in Level_0; below, a distance under 10 counts
        /// as "at a fire" and 15 or more counts as "wild".
        /// </summary>
        private static readonly Vector3[] Fires = { new Vector3(0f, 0f, 0f), new Vector3(-60f, 0f, 40f) };

        private static float ToFire(SlotMachine m) => Fires.Min(f => Vector3.Distance(f, m.transform.position));

        [Fact]
        public void Load_BindsConfigFromFileAndFollowsScenes()
        {
            // Fresh writes this text as the config file, loads the plug-in and then deletes the
            // file, so only this load sees these values.
            string log = Host.Log(() => Host.Fresh("[General]\nMachinesPerCampfire = 3\n[Balance]\nPriceMultiplier = 9\n[Logging]\nLogLevel = Debug\n"));
            Assert.Contains("PEAK SLOTS 1.0.3 geladen.", log);
            // The reflection counts static non-public properties whose type is a ConfigEntry and
            // which are set after loading, and expects exactly eleven bound entries.
            Assert.Equal(11, typeof(Plugin).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Count(p => p.PropertyType.Name.StartsWith("ConfigEntry") && p.GetValue(null) != null));
            Assert.Equal(3, Plugin.MachinesPerCampfire.Value);
            // The file asks for 9, so this line expects the bound value to be held at 3.
            Assert.Equal(3f, Plugin.PriceMultiplier.Value);
            Assert.Equal(SlotLogLevel.Debug, Plugin.LogLevel.Value);
            // The file doesn't name this entry, so its default value must be true.
            Assert.True(Plugin.EnableAtAirport.Value);

            Assert.Contains("Szene 'Airport' geladen", Host.Log(() => Host.Load("Airport")));
            // A kind-4 request from actor 2 must be answered with exactly one kind-3 layout
            // message addressed to that actor alone.
            Host.Deliver(new object[] { (byte)4, "Airport" }, 2); // die Photon-Anfrage kommt beim Mod an
            Assert.Equal(new[] { 2 }, Host.Sent(3).Single().Options.TargetActors);
        }

        /// <summary>
        /// Expects ten Diamond-first machines on the Airport ground with free-play price text, and
        /// none once the Airport option is off.
        /// </summary>
        [Fact]
        public void Airport_TenFreeMachinesOnTheGround()
        {
            Host.Fresh();
            var machines = Host.Load("Airport");
            Assert.Equal(10, machines.Count);
            Assert.All(machines, m => Assert.True(m.IsAirport && Mathf.Abs(m.transform.position.y) < 0.01f));
            Assert.Equal(new Vector3(-4.34f, 0f, 106.93f).x, machines[0].transform.position.x, 3);
            Assert.Equal(MachineTier.Diamond, machines[0].Tier);
            Assert.Equal("FREE PLAY (ELSEWHERE 35%)", machines[0].PriceText.text);

            // This value stays in the static entry until the next Fresh reloads the plug-in.
            Plugin.EnableAtAirport.Value = false;
            Assert.Empty(Host.Load("Airport"));
        }

        /// <summary>
        /// Expects rings of machines facing each campfire, a repeatable layout across reloads, and,
        /// on a client, no building but a request to the master instead.
        /// </summary>
        [Fact]
        public void Campfires_RingFacingTheFire_SameSeedSameLayout_OnlyTheAuthorityBuilds()
        {
            Host.Fresh();
            Plugin.MachinesPerCampfire.Value = 3;
            var atFires = Host.Load("Level_0").Where(m => ToFire(m) < 10f).ToList();
            // Three machines per campfire at two campfires gives six.
            Assert.Equal(6, atFires.Count);
            foreach (SlotMachine m in atFires)
            {
                Vector3 fire = Fires.OrderBy(f => Vector3.Distance(f, m.transform.position)).First();
                Vector3 toFire = (fire - m.transform.position).normalized;
                // A dot product of at least 0.99 allows about 8° between the machine's forward and
                // the direction to its fire.
                Assert.InRange(Vector3.Dot(m.transform.forward, toFire), 0.99f, 1.01f);
                Assert.InRange(Vector3.Distance(fire, m.transform.position), 3.3f, 5.1f);
            }
            // Id, tier and position together form a layout fingerprint; loading the scene again
            // must reproduce it exactly.
            string layout = string.Join(";", atFires.Select(m => $"{m.Id}{m.Tier}{m.transform.position}"));
            Assert.Equal(layout, string.Join(";", Host.Load("Level_0").Where(m => ToFire(m) < 10f).Select(m => $"{m.Id}{m.Tier}{m.transform.position}")));

            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.Sent.Clear();
            // As a client, the load places nothing and sends a kind-4 request; its second element
            // is the scene name.
            Assert.Empty(Host.Load("Level_0"));
            Assert.Equal("Level_0", ((object[])Host.Sent(4)[0].Content)[1]);
        }

        /// <summary>
        /// Expects three wild machines at least 20 apart, each taking the place of a piece of
        /// luggage.
        /// </summary>
        [Fact]
        public void WildMachines_ReplaceLuggageAwayFromFiresAndApart()
        {
            Host.Fresh();
            var wild = Host.Load("Level_0").Where(m => ToFire(m) >= 15f).ToList();
            Assert.Equal(3, wild.Count);
            foreach (SlotMachine a in wild)
                Assert.All(wild.Where(b => b != a), b => Assert.True(Vector3.Distance(a.transform.position, b.transform.position) >= 20f));
            // Level_0 has four luggage pieces, as the client load below shows; only active objects
            // are found here, so the three hidden ones are not counted.
            Assert.Single(Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None)); // drei Koffer ausgeblendet
        }

        /// <summary>
        /// Covers hover highlighting, the hold time, who may pull the lever, the spin message, and
        /// the reels stopping on the drawn symbols.
        /// </summary>
        [Fact]
        public void PullTheLever_HoldThenReelsStopOnTheOutcome()
        {
            Host.Fresh();
            SlotMachine m = Host.Load("Level_0")[0];
            m.HoverEnter();
            var block = new MaterialPropertyBlock();
            m.HoverRenderers[0].GetPropertyBlock(block);
            Assert.Equal(1f, block.GetFloat("_Interactable"));
            Assert.Equal($"Pull lever ({TierInfo.PricePercent(m.Tier)}% health)", m.GetInteractionText());
            Assert.Equal(0.7f, m.GetInteractTime(Host.Scout));

            // Awake only sets localCharacter while it is null, so this second Character is not
            // local and must be refused.
            Character other = new GameObject("Other").AddComponent<Character>();
            Assert.False(m.IsInteractible(other));
            Host.Scout.data.dead = true;
            Assert.False(m.IsInteractible(Host.Scout));
            Host.Scout.data.dead = false;
            Assert.True(m.IsInteractible(Host.Scout));
            Object.Destroy(other.gameObject);

            m.Interact_CastFinished(Host.Scout);
            Assert.Equal(SlotMachine.MachineState.Spinning, m.State);
            Assert.Equal("Spinning...", m.GetInteractionText());
            Assert.False(m.IsInteractible(Host.Scout));
            object[] spin = (object[])Host.Sent(1).Single().Content;
            var outcome = (SlotOutcome)(byte)spin[2];
            // Up to 100 frames are allowed for the reels to stop; after that the machine must be
            // cooling down.
            for (int i = 0; i < 100 && m.State == SlotMachine.MachineState.Spinning; i++) Time.AdvanceFrame(World.Frame);
            Assert.Equal("Cooling down...", m.GetInteractionText());
            Assert.Equal(Loc.T(OutcomeTable.MessageKey(outcome)), m.MessageText.text);
            for (int i = 0; i < 3; i++) // die Gewinnlinie vorn zeigt das gezogene Symbol
            {
                // The reel's inverse rotation turns the front direction into reel space, and atan2
                // over 2π gives the fraction v around the strip. Symbol s fills the s-th ninth
                // from the bottom of the texture, so floor((1 − v)·9) recovers it; for example, v
                // = 0.5 gives 4, the Seven.
                Vector3 n = Quaternion.Inverse(m.Reels[i].localRotation) * Vector3.forward;
                float v = Mathf.Repeat(Mathf.Atan2(n.z, n.y) / (2f * Mathf.PI), 1f);
                Assert.Equal((byte)spin[3 + i], (byte)Mathf.FloorToInt((1f - v) * 9f));
            }
            Assert.NotEmpty(m.Audio.OneShots);
            Host.UntilIdle(m);
        }

        /// <summary>
        /// The price is paid as injury: the Diamond costs 35% at multiplier 1, Gold costs 25%, so
        /// multiplier 2 gives 50%, and multiplier 3 on the Diamond gives 105%, capped at 95%.
        /// </summary>
        [Fact]
        public void Price_TierPriceTimesMultiplierCappedAt95_FreeAtTheAirport()
        {
            Host.Fresh();
            SlotMachine diamond = MachinePlacer.CreateAdHoc(MachineTier.Diamond, new Vector3(50f, 0f, -50f), Quaternion.identity, false);
            diamond.Interact_CastFinished(Host.Scout);
            Assert.Equal(0.35f, Host.Status(S.Injury), 3);
            Host.UntilIdle(diamond);

            Plugin.PriceMultiplier.Value = 2f;
            Assert.Equal(0.5f, TierInfo.Price(MachineTier.Gold), 3);
            Plugin.PriceMultiplier.Value = 3f;
            Assert.Equal(0.95f, TierInfo.Price(MachineTier.Diamond), 3);

            // This clears the 0.35 injury left by the Diamond spin, so the Airport check starts
            // from 0 while the multiplier stays at 3.
            Host.Scout.refs.afflictions.AddStatus(S.Injury, -1f, allowReduce: true);
            SlotMachine airport = Host.Load("Airport")[0];
            airport.Interact_CastFinished(Host.Scout);
            Assert.Equal(0f, Host.Status(S.Injury));
        }

        /// <summary>
        /// Each outcome is played on a Gold machine by a new Scout, so every status starts at zero.
        /// Afterwards the only injury left must be the 25% price, except after Heal, which leaves
        /// none.
        /// </summary>
        [Fact]
        public void Rewards_EachOutcomeLeavesWhatItNames_AirportPaysItemsOnly()
        {
            Host.Fresh();
            SlotMachine m = MachinePlacer.CreateAdHoc(MachineTier.Gold, new Vector3(50f, 0f, -50f), Quaternion.identity, false);
            string[] curseItems = { "Mushroom Lace Poison", "Dynamite", "Cursed Skull" };
            foreach (SlotOutcome o in Enum.GetValues(typeof(SlotOutcome)))
            {
                if (Host.Scout != null) Object.Destroy(Host.Scout.gameObject);
                Character c = new GameObject("Scout").AddComponent<Character>();
                var items = Host.Spin(m, o);
                var kinds = c.refs.afflictions.afflictionList.Select(a => (a.GetType().Name, a.totalTime)).ToList();
                // Expected item counts: Jackpot 3; BigWin and BigCurse 2; SmallWin, Win and Curse
                // 1; every other outcome none.
                int expectedItems = o == SlotOutcome.Jackpot ? 3 : o == SlotOutcome.BigWin || o == SlotOutcome.BigCurse ? 2
                    : o == SlotOutcome.SmallWin || o == SlotOutcome.Win || o == SlotOutcome.Curse ? 1 : 0;
                Assert.True(expectedItems == items.Count, o.ToString());
                // Only the two curse outcomes may pay out items, and all of those must come from
                // the curse list.
                Assert.Equal(o == SlotOutcome.Curse || o == SlotOutcome.BigCurse, items.Count > 0 && items.All(i => curseItems.Contains(i.name)));
                Assert.Equal(o == SlotOutcome.Heal ? 0f : 0.25f, Host.Status(S.Injury), 3);
                Assert.Equal(o == SlotOutcome.BigCurse ? 0.1f : 0f, Host.Status(S.Curse), 3);
                Assert.Equal(o == SlotOutcome.Poison ? 0.25f : 0f, Host.Status(S.Poison), 3);
                Assert.Equal(o == SlotOutcome.Drowsy ? 0.3f : 0f, Host.Status(S.Drowsy), 3);
                Assert.Equal(o == SlotOutcome.BuffBonusStamina ? 0.25f : 0f, c.data.extraStamina, 3);
                Assert.Equal(o == SlotOutcome.Skeleton, c.data.isSkeleton);
                Assert.Equal(o == SlotOutcome.Death, c.data.dead);
                var expected = o switch
                {
                    SlotOutcome.BuffStamina => ("Affliction_InfiniteStamina", 15f),
                    SlotOutcome.BuffSpeed => ("Affliction_FasterBoi", 20f),
                    SlotOutcome.BuffLowGravity => ("Affliction_LowGravity", 20f),
                    SlotOutcome.Blind => ("Affliction_Blind", 15f),
                    SlotOutcome.Chaos => ("Affliction_Chaos", 0f),
                    _ => default,
                };
                // The default tuple has a null name, which stands for "no affliction expected";
                // otherwise exactly one affliction with that type and duration must be present.
                Assert.Equal(expected.Item1 == null ? Array.Empty<(string, float)>() : new[] { expected }, kinds);
            }

            // At an Airport machine, even a curse changes nothing on the character, while a win
            // still pays out one item.
            SlotMachine airport = MachinePlacer.CreateAdHoc(MachineTier.Gold, new Vector3(60f, 0f, -50f), Quaternion.identity, true);
            float injury = Host.Status(S.Injury);
            Assert.Empty(Host.Spin(airport, SlotOutcome.Curse));
            Assert.Empty(Host.Scout.refs.afflictions.afflictionList);
            Assert.Equal(injury, Host.Status(S.Injury));
            Assert.Single(Host.Spin(airport, SlotOutcome.Win));
        }

        /// <summary>
        /// Rotating the machine 90° about y points its front along +x.
        /// </summary>
        [Fact]
        public void ItemPayout_MasterSpawnsOneAfterAnotherInFront_ClientAsksTheMaster()
        {
            Host.Fresh();
            SlotMachine m = MachinePlacer.CreateAdHoc(MachineTier.Gold, new Vector3(50f, 0f, -50f), Quaternion.Euler(0f, 90f, 0f), false);
            var items = Host.NewItems(() =>
            {
                RewardService.ApplyOutcome(m, SlotOutcome.Jackpot);
                // Right after the call, exactly one item with a force RPC already stands in front
                // (x > 50.4); the other two appear during the following second.
                Assert.Single(Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None), v => v.Calls.Count > 0 && v.transform.position.x > 50.4f);
                World.Run(1f);
            });
            Assert.Equal(3, items.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(0f, Vector3.Distance(m.PayoutPoint(i), items[i].transform.position), 3);
                var (method, _, args) = items[i].Calls.Single();
                Assert.Equal("ApplyForceRPC", method);
                // Each item is pushed out forward at 1.6 and upward at 1.4.
                Assert.Equal(0f, Vector3.Distance(m.PayoutForward * 1.6f + Vector3.up * 1.4f, (Vector3)args[0]), 3);
            }

            PhotonNetwork.IsMasterClient = false;
            // A client spawns nothing itself but sends one kind-2 message to the master;
            // delivering that message on the master yields the single item a Win pays.
            Assert.Empty(Host.NewItems(() => { RewardService.ApplyOutcome(m, SlotOutcome.Win); World.Run(1f); }));
            RaisedEvent ask = Host.Sent(2).Single();
            Assert.Equal(ReceiverGroup.MasterClient, ask.Options.Receivers);
            PhotonNetwork.IsMasterClient = true;
            Assert.Single(Host.NewItems(() => Host.Deliver(ask.Content, 2)));
        }

        /// <summary>
        /// Expects a remote spin to be replayed without paying, and a client to build the master's
        /// layout only once even when it arrives twice.
        /// </summary>
        [Fact]
        public void Multiplayer_SpinIsMirroredWithoutPaying_ClientBuildsTheMastersLayoutOnce()
        {
            Host.Fresh();
            PhotonNetwork.CurrentRoom.PlayerCount = 2;
            var machines = Host.Load("Level_0");
            object[] layout = (object[])Host.Sent(3).Last().Content;
            SlotMachine m = machines[0];
            m.Interact_CastFinished(Host.Scout);
            Assert.Equal(ReceiverGroup.Others, Host.Sent(1).Single().Options.Receivers);
            Host.UntilIdle(m);

            float injury = Host.Status(S.Injury);
            var items = Host.NewItems(() =>
            {
                // Actor 2 reports a Jackpot with three Sevens (symbol 4); the name appears in
                // capitals while the reels turn.
                Host.Deliver(new object[] { (byte)1, m.Id, (byte)SlotOutcome.Jackpot, (byte)4, (byte)4, (byte)4, "Ada" }, 2);
                Assert.Equal("ADA SPINS...", m.MessageText.text);
                Host.UntilIdle(m);
            });
            Assert.Empty(items);
            Assert.Equal(injury, Host.Status(S.Injury));
            Assert.Equal("JACKPOT!!!", m.MessageText.text);

            PhotonNetwork.IsMasterClient = false;
            Assert.Empty(Host.Load("Level_0"));
            // As a client before any layout arrives, all four luggage pieces remain visible.
            Assert.Equal(4, Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Length);
            Host.Deliver(layout, 1);
            Host.Deliver(layout, 1);
            // Delivering the same layout twice must still leave the master's machines exactly
            // once, in the same order of Ids.
            Assert.Equal(machines.Select(x => x.Id), MachinePlacer.All.Select(x => x.Id));
            Assert.Single(Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Expects all sound to go through the SFX mixer group and the attract loop to fall silent
        /// while the machine spins.
        /// </summary>
        [Fact]
        public void Sound_RoutedThroughSfxScaledByVolume_AttractGivesWayWhileSpinning()
        {
            Host.Fresh();
            Plugin.SoundVolume.Value = 2f;
            Plugin.AttractVolume.Value = 0.5f;
            SlotMachine m = Host.Load("Airport")[0];
            Assert.Equal("SFX", m.Audio.outputAudioMixerGroup.name);
            Assert.Equal("SFX", m.AmbientAudio.outputAudioMixerGroup.name);
            Assert.True(m.AmbientAudio.isPlaying);
            Assert.Equal("PeakSlots_Attract", m.AmbientAudio.clip.name);
            Assert.Equal(0.1f, m.AmbientAudio.volume, 3); // 0,1 * 2 * 0,5

            m.Interact_CastFinished(Host.Scout);
            var (lever, volume) = m.Audio.OneShots.Last();
            Assert.Equal("PeakSlots_Lever", lever.name);
            Assert.Equal(1f, volume, 3);
            var samples = new float[lever.samples];
            lever.GetData(samples, 0);
            // A peak between 0.5 and 1 shows that the lever clip is audible and not clipped.
            Assert.InRange(samples.Max(Math.Abs), 0.5f, 1f);
            World.Run(1f);
            Assert.Equal(0f, m.AmbientAudio.volume);
            Assert.True(m.LoopAudio.isPlaying);
            Host.UntilIdle(m);
        }

        /// <summary>
        /// Expects the cabinet in its tier colour, every reel sharing the one ReelStrip instance,
        /// the expected texts and font, and lamp patterns that change after a win.
        /// </summary>
        [Fact]
        public void Looks_ProceduralModelInTierColoursWithReelStripLampsAndTexts()
        {
            Host.Fresh();
            SlotMachine m = MachinePlacer.CreateAdHoc(MachineTier.Silver, new Vector3(50f, 0f, -50f), Quaternion.identity, false);
            Renderer cabinet = m.transform.Find("Cabinet").GetComponent<Renderer>();
            Assert.Equal(TierInfo.BodyColor(MachineTier.Silver), cabinet.sharedMaterial.GetColor("_BaseColor"));
            Assert.All(m.Reels, r => Assert.Same(SlotTextures.ReelStrip, r.GetComponent<Renderer>().sharedMaterial.GetTexture("_BaseMap")));
            Assert.Equal("SILVER STAR", m.TitleText.text);
            Assert.Equal("PRICE: 18% HEALTH", m.PriceText.text);
            Assert.Equal("PULL TO PLAY", m.MessageText.text);
            Assert.Equal("DarumaDropOne-Regular SDF", m.TitleText.font.name);

            // Lauflicht im Leerlauf: jede dritte Lampe an; beim Fluch flackern sie anders.
            World.Run(0.1f);
            // In the idle chase, every third lamp is lit, which comes to four or five lamps here.
            Assert.InRange(m.Lights.Count(l => l.sharedMaterial == m.LightOn), 4, 5);
            Host.Spin(m, SlotOutcome.Jackpot);
            // Host.Spin returns only once the machine is idle, so within ten frames after that at
            // least one frame must show every lamp bright.
            Assert.Contains(true, Enumerable.Range(0, 10).Select(_ => { World.Run(World.Frame); return m.Lights.All(l => l.sharedMaterial == m.LightBright); }));
        }

        /// <summary>
        /// Expects texts already shown to keep their language and the next scene load to use
        /// German.
        /// </summary>
        [Fact]
        public void Languages_GermanAfterTheGameSwitchesAndASceneLoads()
        {
            Host.Fresh();
            SlotMachine m = Host.Load("Airport")[1];
            Assert.Equal("GOLDEN GOAT", m.TitleText.text);
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
            Assert.Equal("GOLDEN GOAT", m.TitleText.text);
            m = Host.Load("Airport")[1];
            Assert.Equal("GOLDENE ZIEGE", m.TitleText.text);
            Assert.Equal("GRATIS (SONST 25%)", m.PriceText.text);
            Assert.Equal("ZIEHEN UND GEWINNEN", m.MessageText.text);
            Assert.Equal("Hebel ziehen (gratis, sonst 25%)", m.GetInteractionText());
            Host.Spin(m, SlotOutcome.Poison);
            Assert.Equal("VERGIFTET!", m.MessageText.text);
        }

        /// <summary>
        /// Log output is captured from Console.Out; Warning hides Info lines, per-machine "[Placer]
        /// #" lines appear only at Debug, and every line carries the tag prefix.
        /// </summary>
        [Fact]
        public void Log_EveryLineTagged_LogLevelFilters()
        {
            Host.Fresh();
            Plugin.LogLevel.Value = SlotLogLevel.Warning;
            Assert.DoesNotContain("[Info", Host.Log(() => Host.Load("Airport")));
            Plugin.LogLevel.Value = SlotLogLevel.Info;
            string info = Host.Log(() => Host.Load("Airport"));
            Assert.Contains("[Info   :PEAK SLOTS] [PeakSlots] [Placer] 10 Maschinen", info);
            Assert.DoesNotContain("[Placer] #", info);

            Plugin.LogLevel.Value = SlotLogLevel.Debug;
            string chatty = Host.Log(() => Host.Load("Level_0"));
            Assert.Contains("[PeakSlots] [Placer] #", chatty);
            Assert.All(chatty.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.Contains(":PEAK SLOTS] [PeakSlots] ", l));
        }

        /// <summary>
        /// Expects ad-hoc machines to join the registry and be destroyed by ClearAll, and the item
        /// pool to be sorted and filtered by rarity.
        /// </summary>
        [Fact]
        public void CallsForOtherCode_AdHocMachinesAndPools()
        {
            Host.Fresh();
            SlotMachine m = MachinePlacer.CreateAdHoc(MachineTier.Bronze, new Vector3(50f, 0f, -50f), Quaternion.identity, false);
            Assert.Contains(m, MachinePlacer.All);
            Assert.Same(m, SlotMachine.Registry[m.Id]);
            MachinePlacer.ClearAll();
            Assert.Empty(MachinePlacer.All);
            // The machine is destroyed, and Unity's overloaded == reports a destroyed object as
            // null.
            Assert.True(m == null);

            var pool = RewardService.PoolItems();
            Assert.Equal(pool.OrderBy(p => p.Rarity).ThenBy(p => p.Name), pool);
            // With only Rare allowed and seed 3, the picked name must belong to a Rare entry in
            // the pool.
            Assert.Equal(Rarity.Rare, pool.Single(p => p.Name == RewardService.PickItem(new[] { Rarity.Rare }, new System.Random(3))).Rarity);
        }
    }
}
