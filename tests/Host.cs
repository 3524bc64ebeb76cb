using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakHost;
using Photon.Pun;
using Photon.Realtime;
using SlotMachines;
using SlotMachines.Machines;
using SlotMachines.Placement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakSlots.Tests
{
    /// <summary>Der Wirt fuer die Tests: die Welt des Beispiels, einmal gebaut, und ein frisches Plug-in je Test.</summary>
    internal static class Host
    {
        /// <summary>
        /// The world is built once per process and shared by every test. Only the plug-in and the
        /// character are renewed, which is why test parallelization is turned off.
        /// </summary>
        private static bool _built;
        private static Plugin _plugin;
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

        /// <summary>Offline-Raum als Master, neue Figur, Englisch, Plug-in neu geladen (Config ohne Datei).</summary>
        public static void Fresh(string config = null)
        {
            if (!_built) { World.Build(); _built = true; }
            World.Run(2f); // ausstehende Auszahlungen abschliessen
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            PhotonNetwork.CurrentRoom = new Room { Name = "offline", PlayerCount = 1 };
            // Sent() filters this list, so clearing it here keeps messages from earlier tests out
            // of each test's assertions.
            PhotonNetwork.Sent.Clear();
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
            // The old character is destroyed before the new one is added, so Scout always returns
            // the newly added character.
            if (Character.localCharacter != null) Object.Destroy(Character.localCharacter.gameObject);
            new GameObject("Scout").AddComponent<Character>();
            if (_plugin != null) Object.Destroy(_plugin.gameObject);
            // The config file exists only while the plug-in loads. The finally block deletes it
            // even if loading throws, so later Fresh calls without a config bind defaults.
            if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
            try { _plugin = World.AddPlugin(); }
            finally { if (config != null) File.Delete(ConfigPath); }
        }

        public static Character Scout => Character.localCharacter;

        public static float Status(CharacterAfflictions.STATUSTYPE type) => Scout.refs.afflictions.GetCurrentStatus(type);

        /// <summary>Laedt eine Szene und laesst die Maschinen aufstellen.</summary>
        public static IReadOnlyList<SlotMachine> Load(string scene)
        {
            World.Load(scene);
            World.Run(4f);
            return MachinePlacer.All.ToArray();
        }

        public static void UntilIdle(SlotMachine machine)
        {
            // This stops after 400 frames. A machine that is still busy then fails the assertion
            // below instead of hanging the test.
            for (int i = 0; i < 400 && machine.State != SlotMachine.MachineState.Idle; i++) Time.AdvanceFrame(World.Frame);
            Assert.Equal(SlotMachine.MachineState.Idle, machine.State);
        }

        /// <summary>Die Items, die waehrend <paramref name="act"/> erzeugt werden.</summary>
        public static List<PhotonView> NewItems(Action act)
        {
            // Any PhotonView that exists after the action but not in this snapshot counts as a new
            // item.
            var before = new HashSet<PhotonView>(Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None));
            act();
            return Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => !before.Contains(v)).ToList();
        }

        /// <summary>Spielt ein bestimmtes Ergebnis als ziehender Spieler bis zum Ende ab.</summary>
        public static List<PhotonView> Spin(SlotMachine machine, SlotOutcome outcome) => NewItems(() =>
        {
            // A fixed seed makes the reel symbols for the outcome the same on every run.
            machine.PlaySpin(outcome, OutcomeTable.SymbolsFor(outcome, new System.Random(1)), 1, true, "Scout");
            UntilIdle(machine);
        });

        /// <summary>Was der Mod waehrend <paramref name="act"/> ins Log schreibt.</summary>
        public static string Log(Action act)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            // Console.Out is swapped out for the action only. The finally block restores it even
            // when the action throws.
            Console.SetOut(sw);
            try { act(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>Die gesendeten Nachrichten des Mods einer Art (Spin 1, Spawn 2, Aufbau 3, Anfrage 4).</summary>
        public static List<RaisedEvent> Sent(byte kind) =>
            PhotonNetwork.Sent.Where(e => e.Content is object[] d && Convert.ToByte(d[0]) == kind).ToList();

        /// <summary>
        /// This delivers the content as if it had been sent by actor number sender.
        /// </summary>
        public static void Deliver(object content, int sender) =>
            PhotonNetwork.Deliver(new ExitGames.Client.Photon.EventData { Code = 179, CustomData = content, Sender = sender });
    }
}
