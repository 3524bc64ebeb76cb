/*
 * Mirrors slot machine activity across a Photon room without a PhotonView on the machine. It uses
 * one custom event code, and the first payload element selects spin, item spawn, layout or layout
 * request. Senders pack arrays of primitives and Unity types. OnEvent, registered once through
 * Register, passes each array to a handler that unpacks it by position. Item payouts go to the
 * master client, which queues them and spawns one every SpawnInterval seconds in a coroutine on
 * the plugin instance. Outside a room the local game counts as authority and spawns items itself.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SlotMachines.Machines;
using SlotMachines.Placement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SlotMachines.Net
{
    /// <summary>
    /// Photon-Spiegel der Maschinen. Kein Photon-View am Prefab noetig: Ereignisse touren per
    /// RaiseEvent im Raum durch, der Master erzeugt alle ausgezahlten Gegenstaende selbst.
    /// </summary>
    public sealed class SlotNet : IOnEventCallback
    {
        /// <summary>
        /// OnEvent drops every other event code; the Kind bytes below tell the message types apart.
        /// </summary>
        public const byte EventCode = 179;
        private const byte KindSpin = 1;
        private const byte KindSpawn = 2;
        private const byte KindLayout = 3;
        private const byte KindLayoutRequest = 4;

        private static SlotNet _instance;
        /// <summary>
        /// Filled both by local payouts and by requests from other clients; each entry carries
        /// machine id, item name and payout slot index.
        /// </summary>
        private static readonly Queue<(int machine, string item, int index)> SpawnQueue = new Queue<(int, string, int)>();
        /// <summary>
        /// True while a drain coroutine is active; new entries then only join the queue.
        /// </summary>
        private static bool _spawnRunning;
        private const float SpawnInterval = 0.45f;

        /// <summary>Wer das Spiel verwaltet: offline oder als Master in einem Raum.</summary>
        public static bool IsAuthority
        {
            get
            {
                // If a Photon query throws, the local client is treated as authority.
                try { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
                catch { return true; }
            }
        }

        private static bool InRoom
        {
            get
            {
                // The opposite default from IsAuthority: a throwing query counts as not in a room,
                // so the send methods that use it do nothing.
                try { return PhotonNetwork.InRoom; }
                catch { return false; }
            }
        }

        public static void Register()
        {
            if (_instance != null) return;
            _instance = new SlotNet();
            try
            {
                // Photon delivers events only to registered callback targets. On failure _instance
                // is cleared so a later Register call can try again.
                PhotonNetwork.AddCallbackTarget(_instance);
                SlotLog.Info("[Net] Photon-Callback registriert.");
            }
            catch (System.Exception e)
            {
                SlotLog.Error("[Net] Registrierung fehlgeschlagen: " + e.Message);
                _instance = null;
            }
        }

        // ---------------- senden ----------------

        public static void SendSpin(int machineId, SlotOutcome outcome, SlotSymbol[] symbols, string spinnerName)
        {
            if (!PhotonNetwork.InRoom) return;
            try
            {
                // Layout: 0 kind, 1 machine id, 2 outcome, 3–5 symbols, 6 spinner name; HandleSpin
                // reads the same positions. A symbols array shorter than three throws into the
                // catch, and nothing is sent.
                object[] data = { KindSpin, machineId, (byte)outcome,
                                  (byte)symbols[0], (byte)symbols[1], (byte)symbols[2], spinnerName ?? "SCOUT" };
                // Receivers Others keeps the event from reaching the sender.
                PhotonNetwork.RaiseEvent(EventCode, data,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch (System.Exception e)
            {
                SlotLog.Warning("[Net] Spin konnte nicht gesendet werden: " + e.Message);
            }
        }

        /// <summary>Bitten den Master, einen Gegenstand auszuzahlen (neu erzeugte Objekte gehoeren dem Master).</summary>
        public static void RequestItemSpawn(int machineId, string itemName, int index)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                SpawnAsMaster(machineId, itemName, index);
                return;
            }
            try
            {
                // Read by HandleSpawn in this order: kind, machine id, item name, index.
                object[] data = { KindSpawn, machineId, itemName, index };
                PhotonNetwork.RaiseEvent(EventCode, data,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch (System.Exception e)
            {
                SlotLog.Warning("[Net] Spawn-Anfrage konnte nicht gesendet werden: " + e.Message);
            }
        }

        /// <summary>
        /// Verteilt die Aufbau-Tabelle. Ohne Zielakteur also an den ganzen Raum - diejenigen, die den
        /// Aufbau schon hatten, ignorieren das Paket (Gleichheitspruefung in ApplyLayout). Mit Zielakteur
        /// antwortet nur dieser eine Client; so richtet sich ein spaet beigetretener Scout ein, ohne dass
        /// alle anderen ihren fertigen Aufbau noch einmal neu aufbauen.
        /// </summary>
        public static void SendLayout(string sceneName, IReadOnlyList<MachinePlacer.Placement> layout, int targetActor = 0)
        {
            // An empty layout is sent only to a given actor, so a late joiner still learns there
            // are no machines; a broadcast of an empty list is skipped.
            if (!InRoom || layout == null || (layout.Count == 0 && targetActor <= 0)) return;
            try
            {
                // Three header entries, then five per placement. Example: two placements give 3 +
                // 10 = 13 elements; placement k starts at index 3 + 5k.
                object[] data = new object[3 + layout.Count * 5];
                data[0] = KindLayout;
                data[1] = sceneName ?? string.Empty;
                data[2] = layout.Count;
                int n = 3;
                foreach (MachinePlacer.Placement p in layout)
                {
                    data[n++] = p.Id;
                    data[n++] = (byte)p.Tier;
                    // Vector3 and Quaternion can be put in the payload directly because PUN
                    // registers serialization for both types.
                    data[n++] = p.Point; data[n++] = p.Rotation; data[n++] = p.Anchor;
                }

                RaiseEventOptions options = targetActor > 0
                    ? new RaiseEventOptions { TargetActors = new[] { targetActor } }
                    : new RaiseEventOptions { Receivers = ReceiverGroup.Others };

                PhotonNetwork.RaiseEvent(EventCode, data, options, SendOptions.SendReliable);
                SlotLog.Debug($"[Net] Aufbau '{sceneName}' mit {layout.Count} Maschine(n) verkuendet" +
                              (targetActor > 0 ? $" (an Actor {targetActor})" : "") + ".");
            }
            catch (System.Exception e)
            {
                SlotLog.Warning("[Net] Aufbau konnte nicht verkuendet werden: " + e.Message);
            }
        }

        /// <summary>Bittet den Host, die Tabelle zu verteilen - gedacht fuer leere Raeume und Nachzuegler.</summary>
        public static void RequestLayout(string sceneName)
        {
            // Only the authority answers these requests, so it never sends one.
            if (!InRoom || IsAuthority) return;
            try
            {
                object[] data = { KindLayoutRequest, sceneName ?? string.Empty };
                PhotonNetwork.RaiseEvent(EventCode, data,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch (System.Exception e)
            {
                SlotLog.Warning("[Net] Aufbau konnte nicht angefragt werden: " + e.Message);
            }
        }

        // ---------------- empfangen ----------------

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EventCode) return;
            try
            {
                // Payloads that are not an object array are ignored without a log entry.
                if (!(photonEvent.CustomData is object[] data) || data.Length == 0) return;
                // Convert.ToByte accepts the byte as sent as well as other numeric types.
                byte kind = System.Convert.ToByte(data[0]);
                switch (kind)
                {
                    case KindSpin: HandleSpin(data, photonEvent.Sender); break;
                    case KindSpawn: HandleSpawn(data); break;
                    case KindLayout: HandleLayout(data); break;
                    case KindLayoutRequest:
                        // The reply goes only to the requesting actor; data[1] becomes null if it
                        // is not a string.
                        if (IsAuthority && data.Length >= 2)
                            MachinePlacer.SendLayoutTo(data[1] as string, photonEvent.Sender);
                        break;
                    default: SlotLog.Debug($"[Net] Unbekannte Art {kind}."); break;
                }
            }
            catch (System.Exception e)
            {
                SlotLog.Error($"[Net] Ereignis fehlerhaft: {e}");
            }
        }

        private static void HandleSpin(object[] data, int sender)
        {
            // Fewer than seven elements means an incomplete spin message, which is ignored.
            if (data.Length < 7) return;
            int machineId = System.Convert.ToInt32(data[1]);
            var outcome = (SlotOutcome)System.Convert.ToByte(data[2]);
            var symbols = new[]
            {
                (SlotSymbol)System.Convert.ToByte(data[3]),
                (SlotSymbol)System.Convert.ToByte(data[4]),
                (SlotSymbol)System.Convert.ToByte(data[5])
            };
            string spinner = data[6] as string ?? "SCOUT";

            SlotMachine machine;
            // A spin for a machine that does not exist on this client yet is dropped, not held
            // back.
            if (!SlotMachine.Registry.TryGetValue(machineId, out machine) || machine == null)
            {
                SlotLog.Warning($"[Net] Spin fuer unbekannte Maschine {machineId} (von Actor {sender}).");
                return;
            }
            SlotLog.Debug($"[Net] Spin von Actor {sender} an Maschine {machineId}: {outcome}");
            // The received outcome and symbols are passed to PlaySpin together with the sender's
            // actor number.
            machine.PlaySpin(outcome, symbols, sender, false, spinner);
        }

        private static void HandleLayout(object[] data)
        {
            if (data.Length < 3) return;
            string scene = data[1] as string;
            int count = System.Convert.ToInt32(data[2]);
            var list = new List<MachinePlacer.Placement>(count);
            // The loop stops after count entries or when fewer than five elements remain, so a
            // short payload yields a shorter list. Example: length 13, count 2: n = 3 (7 < 13), n
            // = 8 (12 < 13), then stop.
            for (int n = 3, i = 0; i < count && n + 4 < data.Length; i++)
            {
                int id = System.Convert.ToInt32(data[n++]);
                var tier = (MachineTier)System.Convert.ToByte(data[n++]);
                // A payload entry of another type makes the cast throw; OnEvent logs the error and
                // the layout is not applied.
                var point = (Vector3)data[n++];
                var rot = (Quaternion)data[n++];
                var anchor = (Vector3)data[n++];
                list.Add(new MachinePlacer.Placement(id, tier, point, rot, anchor));
            }
            MachinePlacer.ApplyLayout(scene, list);
        }

        private static void HandleSpawn(object[] data)
        {
            // Clients that are not master ignore spawn requests.
            if (!PhotonNetwork.IsMasterClient) return;
            if (data.Length < 4) return;
            int machineId = System.Convert.ToInt32(data[1]);
            string itemName = data[2] as string;
            int index = System.Convert.ToInt32(data[3]);
            SpawnAsMaster(machineId, itemName, index);
        }

        // ---------------- Item-Warteschlange (nur Master) ----------------

        private static void SpawnAsMaster(int machineId, string itemName, int index)
        {
            // Empty names are dropped before they are queued.
            if (string.IsNullOrEmpty(itemName)) return;
            SpawnQueue.Enqueue((machineId, itemName, index));
            // While a drain is running, the new entry is left for it.
            if (_spawnRunning || Plugin.Instance == null)
            {
                // Ohne MonoBehaviour (selten, mitten im Ladevorgang) sofort abarbeiten.
                if (Plugin.Instance == null) DrainNow();
                return;
            }
            _spawnRunning = true;
            Plugin.Instance.StartCoroutine(DrainSpawnQueue());
        }

        /// <summary>
        /// Spawns one entry, then waits. Entries added during the wait are handled in the same run.
        /// Example: three payouts queued at once appear at 0, 0.45 and 0.9 seconds.
        /// </summary>
        private static IEnumerator DrainSpawnQueue()
        {
            try
            {
                while (SpawnQueue.Count > 0)
                {
                    var entry = SpawnQueue.Dequeue();
                    SpawnNow(entry.machine, entry.item, entry.index);
                    yield return new WaitForSeconds(SpawnInterval);
                }
            }
            finally
            {
                // Clearing the flag lets the next SpawnAsMaster start a new coroutine after the
                // queue has run empty.
                _spawnRunning = false;
            }
        }

        private static void DrainNow()
        {
            while (SpawnQueue.Count > 0)
            {
                var entry = SpawnQueue.Dequeue();
                SpawnNow(entry.machine, entry.item, entry.index);
            }
        }

        private static void SpawnNow(int machineId, string itemName, int index)
        {
            if (string.IsNullOrEmpty(itemName)) return;
            SlotMachine machine;
            if (!SlotMachine.Registry.TryGetValue(machineId, out machine) || machine == null)
            {
                SlotLog.Warning($"[Net] Spawn fuer unbekannte Maschine {machineId}.");
                return;
            }
            try
            {
                // The position depends on the payout slot index. The rotation faces PayoutForward
                // and then turns by a random angle around its own up axis.
                Vector3 pos = machine.PayoutPoint(index);
                Quaternion rot = Quaternion.LookRotation(machine.PayoutForward, Vector3.up) *
                                 Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                GameObject obj = PhotonNetwork.InstantiateItemRoom(itemName, pos, rot, true);
                if (obj == null) { SlotLog.Warning("[Net] Item '" + itemName + "' konnte nicht erzeugt werden."); return; }

                // Kleiner Auswurf nach vorn, damit Scouts es sehen und aufheben koennen.
                PhotonView view = obj.GetComponent<PhotonView>();
                if (view != null)
                {
                    // Forward 1.6 plus up 1.4, sent to all clients with RpcTarget.All, together
                    // with a random vector of length 0.4.
                    Vector3 force = machine.PayoutForward * 1.6f + Vector3.up * 1.4f;
                    view.RPC("ApplyForceRPC", RpcTarget.All, force, Random.onUnitSphere * 0.4f);
                }
                SlotLog.Info($"[Net] Item '{itemName}' an Maschine {machineId} ausgezahlt.");
            }
            catch (System.Exception e)
            {
                SlotLog.Error($"[Net] Spawn von '{itemName}' fehlgeschlagen: {e}");
            }
        }
    }
}
