/*
 * Runs the mod from the console: Main builds a game world once, adds the plug-in on a manager
 * object, and then handles each scene name in turn. For each scene it loads the scene, advances
 * simulated time by four seconds, prints how many machines MachinePlacer.All holds, and prints one
 * result line per machine from World.Pull. World.Load keeps the root of the generated level in
 * _level so that the next Load can destroy it; only scenes named "Level_…" get campfires, luggage
 * and a map. Pull drives one machine through hover, its interaction hold time and the cast finish,
 * then steps frames until the machine is Idle again. It reports the local character's statuses and
 * afflictions and the PhotonViews that appeared in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SlotMachines;
using SlotMachines.Machines;
using SlotMachines.Placement;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PeakHost
{
    /// <summary>
    /// Der Teil des Wirts, mit den Stand-ins gespielt: BepInEx fuegt das Plug-in hinzu, das Spiel baut
    /// seine Welt und laedt die Szenen, und ein Spieler zieht an jeder Maschine.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Arguments, when present, replace the default list entirely and are loaded in the
            // given order; with none, the airport scene runs before the first level.
            string[] scenes = args.Length > 0 ? args : new[] { "Airport", "Level_0" };
            World.Build();
            World.AddPlugin();
            foreach (string scene in scenes)
            {
                World.Load(scene);
                // Four seconds at the 0.05 s Frame step is about 80 frames, so per-frame code has
                // run before the machines are counted.
                World.Run(4f);
                Console.WriteLine($"== Szene '{scene}': {MachinePlacer.All.Count} Maschine(n) ==");
                // ToArray takes a copy, so frames run inside Pull may change MachinePlacer.All
                // without breaking this enumeration.
                foreach (SlotMachine machine in MachinePlacer.All.ToArray())
                    Console.WriteLine(World.Pull(machine));
            }
        }
    }

    /// <summary>Die Welt des Spiels, wie der Mod sie vorfindet, und die Handgriffe des Spielers.</summary>
    public static class World
    {
        /// <summary>
        /// Simulated seconds per frame; Run and the wait loop in Pull both step time by this
        /// amount.
        /// </summary>
        public const float Frame = 0.05f;
        /// <summary>
        /// Root of the objects generated for the current level; the start of the next Load destroys
        /// it.
        /// </summary>
        private static GameObject _level;

        /// <summary>Boden, Item-Datenbank, Schrift, SFX-Mixergruppe und die lokale Figur in einem Offline-Raum.</summary>
        public static void Build()
        {
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.layer = LayerMask.NameToLayer("Terrain");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            // A unit cube scaled 400 by 1 by 400 and centred at y -0.5 has its top face at y 0 and
            // spans -200 to 200 along x and z.
            ground.transform.localScale = new Vector3(400f, 1f, 400f);

            var db = ScriptableObject.CreateInstance<ItemDatabase>();
            // The array index becomes the item's ushort key in itemLookup, so Rope Spool is 0 and
            // Pandoras Lunchbox is 13; only Scout Effigy is marked banInSolo.
            var items = new (string name, Rarity rarity, bool banInSolo)[]
            {
                ("Rope Spool", Rarity.Common, false), ("Bandages", Rarity.Common, false), ("GuidebookPage_1", Rarity.Common, false),
                ("Mushroom Lace Poison", Rarity.Common, false), ("Energy Drink", Rarity.Uncommon, false), ("Trail Mix", Rarity.Uncommon, false),
                ("Dynamite", Rarity.Uncommon, false), ("Compass", Rarity.Rare, false), ("Lantern", Rarity.Rare, false),
                ("Scout Effigy", Rarity.Rare, true), ("Cure-All", Rarity.Mythic, false), ("Cursed Skull", Rarity.Legendary, false),
                ("Magic Bean", Rarity.Legendary, false), ("Pandoras Lunchbox", Rarity.Exotic, false),
            };
            for (int i = 0; i < items.Length; i++)
            {
                var prefab = new GameObject(items[i].name);
                prefab.SetActive(false); // Vorlage, nicht in der Szene
                LootData loot = prefab.AddComponent<LootData>();
                loot.Rarity = items[i].rarity;
                loot.banInSolo = items[i].banInSolo;
                // All fourteen items get the same Luggage spawn pool; only their rarity and the
                // solo ban differ.
                loot.spawnLocations = SpawnPool.Luggage;
                db.itemLookup[(ushort)i] = prefab.AddComponent<Item>();
            }

            ScriptableObject.CreateInstance<TMP_FontAsset>().name = "DarumaDropOne-Regular SDF";
            // The mixer gets an SFXVolume value of 0 and two groups, Master and SFX; each
            // AudioMixerGroup constructor registers itself on the mixer, so FindMatchingGroups can
            // still find the Master group even though nothing is assigned to it.
            var mixer = new AudioMixer("MasterMixer");
            mixer.SetFloat("SFXVolume", 0f);
            new AudioMixerGroup(mixer, "Master");
            new GameObject("SFX").AddComponent<SFX_Player>().defaultMixerGroup = new AudioMixerGroup(mixer, "SFX");

            // Offline room state: this client is in a one-player room, is master client, and is
            // actor 1 with the nickname Scout.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.CurrentRoom = new Room { Name = "offline", PlayerCount = 1 };
            PhotonNetwork.LocalPlayer = new Player { ActorNumber = 1, NickName = "Scout" };
            new GameObject("Scout").AddComponent<Character>();
        }

        /// <summary>Wie BepInEx: ein Manager-Objekt bekommt das Plug-in.</summary>
        public static Plugin AddPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        /// <summary>Laedt eine Szene; ein Level bringt zwei Lagerfeuer und ein Biom mit Koffern abseits der Feuer.</summary>
        public static void Load(string scene)
        {
            // Drops the previous level's campfires, biome and map before the next scene loads.
            if (_level != null) Object.Destroy(_level);
            SceneManager.LoadScene(scene);
            // Ordinal, case-sensitive prefix test: Level_0 gets campfires, luggage and a map,
            // while Airport returns right after LoadScene.
            if (!scene.StartsWith("Level_", StringComparison.Ordinal)) return;

            _level = new GameObject(scene);
            // Two campfires, one at the origin and one at (-60, 0, 40), both children of the level
            // root.
            foreach (Vector3 fire in new[] { new Vector3(0f, 0f, 0f), new Vector3(-60f, 0f, 40f) })
            {
                var campfire = new GameObject("Campfire");
                campfire.transform.SetParent(_level.transform);
                campfire.transform.position = fire;
                campfire.AddComponent<Campfire>();
            }
            var biome = new GameObject("Beach");
            biome.transform.SetParent(_level.transform);
            // Four luggage cubes sit at x 0, 30, 60 and 90 along z 100; at y 0.25 with height 0.5
            // they rest on the ground's top face. The closest pair is Luggage_0 and the fire at
            // (-60, 0, 40), about 85 units apart.
            for (int i = 0; i < 4; i++)
            {
                GameObject luggage = GameObject.CreatePrimitive(PrimitiveType.Cube);
                luggage.name = "Luggage_" + i;
                luggage.layer = LayerMask.NameToLayer("Map");
                luggage.AddComponent<Luggage>();
                luggage.transform.SetParent(biome.transform);
                luggage.transform.position = new Vector3(30f * i, 0.25f, 100f);
                luggage.transform.localScale = new Vector3(0.8f, 0.5f, 0.5f);
            }
            var map = new GameObject("Map");
            map.transform.SetParent(_level.transform);
            // One map segment whose segmentParent is the biome, so all four luggage objects sit
            // under that segment.
            map.AddComponent<MapHandler>().segments = new[] { new MapSegment { segmentParent = biome } };
        }

        public static void Run(float seconds)
        {
            // t runs 0, 0.05, … and the loop stops once t reaches seconds, so a zero or negative
            // span runs no frame.
            for (float t = 0f; t < seconds; t += Frame) Time.AdvanceFrame(Frame);
        }

        /// <summary>Der Spieler zieht einmal am Hebel und wartet, bis die Maschine wieder bereit ist.</summary>
        public static string Pull(SlotMachine machine)
        {
            Character scout = Character.localCharacter;
            // Snapshot of all PhotonViews before the pull; views absent here but present
            // afterwards are listed as won items.
            var before = new HashSet<PhotonView>(Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None));
            machine.HoverEnter();
            string text = machine.GetInteractionText();
            // A machine that refuses the local character yields a line with its hover text and no
            // pull.
            if (!machine.IsInteractible(scout)) return $"#{machine.Id} {machine.Tier}: '{text}' - nicht bedienbar";
            // Runs frames for the machine's interaction time before finishing the cast, like
            // holding the interact key.
            Run(machine.GetInteractTime(scout));
            machine.Interact_CastFinished(scout);
            machine.HoverExit();
            while (machine.State != SlotMachine.MachineState.Idle) Time.AdvanceFrame(Frame);

            CharacterAfflictions a = scout.refs.afflictions;
            // One entry per STATUSTYPE value in enum order, each as the name followed by the
            // current value with two decimals.
            string statuses = string.Join(" ", Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Cast<CharacterAfflictions.STATUSTYPE>()
                .Select(s => $"{s} {a.GetCurrentStatus(s):F2}"));
            string afflictions = string.Join(", ", a.afflictionList.Select(x => x.GetType().Name));
            string items = string.Join(", ", Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => !before.Contains(v)).Select(v => v.name));
            // Example shape: "#3 <tier>: 'hover text' -> 'screen text' | <statuses> Skelett tot |
            // Leiden: - | Items: Dynamite"; Skelett and tot appear only when their flags are set,
            // and an empty list prints as -.
            string line = $"#{machine.Id} {machine.Tier}: '{text}' -> '{machine.MessageText.text}' | {statuses}"
                + (scout.data.isSkeleton ? " Skelett" : "") + (scout.data.dead ? " tot" : "")
                + $" | Leiden: {(afflictions.Length > 0 ? afflictions : "-")} | Items: {(items.Length > 0 ? items : "-")}";
            // Only dead is reset; statuses, afflictions and the skeleton flag carry over into the
            // next pull.
            scout.data.dead = false; // das Spiel holt den Scout zurueck
            return line;
        }
    }
}
