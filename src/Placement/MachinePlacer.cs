using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using SlotMachines.Machines;
using SlotMachines.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace SlotMachines.Placement
{
    public static class MachinePlacer
    {
        /// <summary>
        /// Spawned holds every built machine, including airport and dev ones. Layout only holds
        /// those built through CreateAndRecord, and only Layout is sent to other clients.
        /// </summary>
        private static readonly List<SlotMachine> Spawned = new();
        private static readonly List<Placement> Layout = new();
        private static string _scene;
        private static bool _gotLayout;
        /// <summary>
        /// Dev ids start at 10000. Airport ids are 0 to 9 and placed ids lie between 100,000 and
        /// about 900,100,000, so the ranges stay apart for the first 90,000 dev machines.
        /// </summary>
        private static int _nextDevId = 10000;

        // === Wilde Maschinen in den Biomen ===
        // Drei pro Biom; jede ersetzt einen echten Koffer der Map, ausgewaehlt nach dem Seed,
        // mit Abstand zu Lagerfeuern und zueinander.
        private const int WildPerBiome = 3;
        private const float WildMinDistanceToCampfire = 15f;
        private const float WildMinDistanceBetween = 20f;

        // Der Boden, auf den die Maschinen kommen.
        private static int GroundMask => LayerMask.GetMask("Terrain", "Map", "Default");

        // Alles, was im Weg steht: Map-Geometrie und Spielfiguren.
        private static int ClearanceMask => LayerMask.GetMask("Terrain", "Map", "Default", "Character");

        public static IReadOnlyList<SlotMachine> All => Spawned;

        // === Aufraeumen ===

        public static void ClearAll()
        {
            foreach (var machine in Spawned)
                if (machine != null) Object.Destroy(machine.gameObject);
            Spawned.Clear();
            Layout.Clear();
            SlotMachine.Registry.Clear();
        }

        // === Lagerfeuer-Walker ===

        public static IEnumerator PlaceForScene(string sceneName)
        {
            // Ids are derived from positions, so leftovers from the last scene would make the
            // ContainsKey checks skip this scene's machines.
            ClearAll();
            _scene = sceneName;
            // Reset so a non-master keeps asking until a layout for this scene arrives.
            _gotLayout = false;

            if (sceneName == "Airport")
            {
                if (Plugin.EnableAtAirport.Value) yield return PlaceAirport();
                yield break;
            }

            if (sceneName.StartsWith("Level_", System.StringComparison.Ordinal) && Plugin.EnableAtCampfires.Value)
                yield return PlaceCampfires(sceneName);
        }

        // === Seed ===
        //
        // Einfacher FNV-1a reicht voellig: wichtig ist nur, dass derselbe Text immer denselben Hash ergibt.

        private static int SeedFor(string sceneName)
        {
            var room = "solo";
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                    room = PhotonNetwork.CurrentRoom.Name ?? "solo";
            }
            catch { /* kein gueltiger PUN-Zustand - Solo reicht */ }

            // All clients in the same room, scene and ascent get the same seed.
            return Fnv(string.Format("{0}|{1}|{2}", sceneName, room, Ascents.currentAscent));
        }

        /// <summary>
        /// string.GetHashCode is not stable across processes, so a fixed hash keeps every client on
        /// the same value.
        /// </summary>
        private static int Fnv(string text)
        {
            // These are the FNV-1a offset basis and prime, applied per UTF-16 char; unchecked lets
            // the multiply wrap instead of throwing in a checked context.
            var hash = unchecked((int)2166136261);
            foreach (var c in text)
                unchecked
                {
                    hash ^= c;
                    hash *= 16777619;
                }
            return hash;
        }

        private static IEnumerator PlaceCampfires(string sceneName)
        {
            SlotLog.Info("[Placer] Beobachte Lagerfeuer in '" + sceneName + "' ...");

            var handled = new HashSet<Campfire>();
            var handledSegments = new HashSet<int>();
            var sceneSeed = SeedFor(sceneName);
            // The config value is clamped to 1..3 machines per fire.
            var perFire = Mathf.Clamp(Plugin.MachinesPerCampfire.Value, 1, 3);
            var placedTotal = 0;

            // Polls every 2 s until the active scene changes; fires and biomes that appear later
            // are handled on a later pass.
            while (SceneManager.GetActiveScene().name == sceneName)
            {
                if (Character.localCharacter != null)
                {
                    var authority = SlotNet.IsAuthority;
                    var somethingNew = false;

                    // Jeder Client merkt sich neue Lagerfeuer, nur der Master baut dort die Maschinen.
                    foreach (var campfire in Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None))
                    {
                        if (campfire == null || handled.Contains(campfire)) continue;
                        if (!campfire.gameObject.activeInHierarchy) continue;
                        if (campfire.gameObject.scene.name != sceneName) continue;

                        handled.Add(campfire);
                        somethingNew = true;

                        if (authority) placedTotal += PlaceAtCampfire(campfire, sceneSeed, perFire);
                        // Yielding one frame per new campfire spreads the building across frames.
                        yield return null;
                    }

                    // Wilde Maschinen: jedes Biom, dessen segmentParent aktiv ist, wird einmal abgearbeitet.
                    MapHandler handler = null;
                    try { handler = Singleton<MapHandler>.Instance; } catch { /* noch keine Map - naechste Runde */ }
                    if (handler != null && handler.segments != null)
                    {
                        var segs = handler.segments;
                        for (var i = 0; i < segs.Length; i++)
                        {
                            // Segments are tracked by index, so each biome is searched once per
                            // scene visit.
                            if (handledSegments.Contains(i)) continue;

                            GameObject parent = null;
                            try { parent = segs[i].segmentParent; } catch { /* nicht lesbar - ueberspringen */ }
                            if (parent == null || !parent.activeInHierarchy) continue;

                            handledSegments.Add(i);
                            somethingNew = true;

                            // Ein Biom ist nicht in einem Frame fertig aufgebaut - kurz warten,
                            // bevor dort nach Koffern gesucht wird.
                            yield return new WaitForSeconds(0.5f);

                            if (authority) placedTotal += PlaceWildInSegment(i, parent, sceneSeed);
                            yield return null;
                        }
                    }

                    // The master sends its whole Layout whenever something was added; receivers
                    // skip ids they already have.
                    if (authority)
                    {
                        if (somethingNew) SlotNet.SendLayout(sceneName, Layout);
                    }
                    else if (somethingNew || !_gotLayout)
                    {
                        // Non-masters also ask after seeing a new place, so machines built there
                        // are requested again.
                        SlotNet.RequestLayout(sceneName);
                    }
                }

                yield return new WaitForSeconds(2f);
            }

            SlotLog.Info($"[Placer] '{sceneName}' verlassen - {placedTotal} Maschinen an {handled.Count} Lagerfeuern / {handledSegments.Count} Biomen gebaut.");
        }

        private static int PlaceAtCampfire(Campfire campfire, int sceneSeed, int perFire)
        {
            var fire = campfire.transform.position;
            // The position is rounded to half units: a fire at (12.3, 4.0, -7.74) hashes
            // "25|8|-15", so the id stays stable while the fire stays within about a quarter unit.
            var campfireSeed = Fnv(string.Format("{0}|{1}|{2}",
                Mathf.RoundToInt(fire.x * 2), Mathf.RoundToInt(fire.y * 2), Mathf.RoundToInt(fire.z * 2)));
            // Kein Math.Abs: bei int.MinValue bliebe das Ergebnis negativ. Die oberen beiden Bits
            // abschneiden - dann ist der Wert garantiert nicht negativ und unter 2^30.
            var idBase = (campfireSeed & 0x3FFFFFFF) % 900_000_000 + 100_000;

            var rng = new Random(sceneSeed ^ campfireSeed);
            // Drawn before any tier roll; reordering the draws on rng changes every tier at every
            // fire.
            var spotSeed = rng.Next();
            var here = new List<Vector3>();
            var placed = 0;

            // Ring um das Feuer; jede Maschine schaut zum Feuer hin.
            var forward = campfire.transform.forward;
            var ringRadius = 3.4f;

            for (var slot = 0; slot < perFire; slot++)
            {
                // Rolled before the skip checks, so a skipped slot still uses its draw and later
                // slots keep their tiers.
                var tier = TierInfo.Roll(rng);
                var id = idBase + slot;

                if (SlotMachine.Registry.ContainsKey(id)) continue;
                // The 7919 step gives each slot its own start-angle seed.
                if (!TryFindSpotNear(fire, forward, ringRadius, spotSeed + slot * 7919, here,
                        out var point, out var pointRotation))
                {
                    SlotLog.Debug("[Placer] Kein Platz an Lagerfeuer '" + campfire.name + "' bei " + Fmt(fire) + " - uebersprungen.");
                    continue;
                }

                here.Add(point);
                // A zero anchor marks a campfire machine, and HideLuggageNear skips it.
                if (CreateAndRecord(id, tier, point, pointRotation, Vector3.zero)) placed++;
            }

            SlotLog.Info($"[Placer] Lagerfeuer '{campfire.name}' bei {Fmt(fire)}: {placed} Maschine(n).");
            return placed;
        }

        // === Wilde Maschinen: ein Koffer wird zur Maschine, und der echte Koffer verschwindet ===
        //
        // Gesucht wird unter allen Koffern des Bioms, egal ob schon gepluendert oder nicht.

        private static int PlaceWildInSegment(int segmentIndex, GameObject segmentParent, int sceneSeed)
        {
            var luggages = new List<Transform>();

            // Erst alle Luggage-Komponenten, die unter diesem Biom haengen.
            foreach (var luggage in Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None))
            {
                // Only active luggage under this biome is taken; duplicates are dropped in both
                // passes.
                if (luggage == null || !luggage.gameObject.activeInHierarchy) continue;
                if (!luggage.transform.IsChildOf(segmentParent.transform)) continue;
                if (!luggages.Contains(luggage.transform)) luggages.Add(luggage.transform);
            }

            // ...dazu noch nach Namen, als Auffangnetz fuer Koffer ohne Komponente am gefundenen Objekt.
            var allInSegment = segmentParent.GetComponentsInChildren<Transform>();
            for (var i = 0; i < allInSegment.Length; i++)
            {
                var t = allInSegment[i];
                if (t == null || !t.name.StartsWith("Luggage", System.StringComparison.Ordinal)) continue;
                if (t.parent != null && t.parent.name.StartsWith("Luggage", System.StringComparison.Ordinal)) continue; // Teil eines Koffers, nicht der Koffer selbst
                if (!luggages.Contains(t)) luggages.Add(t);
            }

            if (luggages.Count == 0)
            {
                SlotLog.Info($"[Placer] Biom {segmentIndex} ('{segmentParent.name}'): keine Koffer, keine wilden Maschinen.");
                return 0;
            }

            // Nicht in der Naehe eines Lagerfeuers - dort stehen schon die Lagerfeuer-Maschinen.
            var campfirePositions = new List<Vector3>();
            foreach (var fire in Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None))
                if (fire != null && fire.gameObject.activeInHierarchy)
                    campfirePositions.Add(fire.transform.position);

            var candidates = new List<Transform>();
            foreach (var luggage in luggages)
            {
                var nearFire = false;
                foreach (var fire in campfirePositions)
                    if (Vector3.Distance(luggage.position, fire) < WildMinDistanceToCampfire) { nearFire = true; break; }
                if (!nearFire) candidates.Add(luggage);
            }

            // Vor jeder Zufallsauswahl feste Reihenfolge herstellen: die Reihenfolge der Transforms haengt
            // von Unity ab, nicht vom Seed. Sortiert nach Hoehe, bei Gleichstand nach Name und Position.
            candidates.Sort((x, y) =>
            {
                var heightOrder = x.position.y.CompareTo(y.position.y);
                return heightOrder != 0 ? heightOrder : string.CompareOrdinal(AnchorKey(x), AnchorKey(y));
            });

            // Per-biome seed. Every draw from rng, the zone shuffles first and the tier rolls
            // after, happens in a fixed order, so the same seed gives the same result.
            var rng = new Random(sceneSeed ^ (segmentIndex * 7919 + 17));
            var chosen = new List<Transform>();

            // Aufgeteilt in WildPerBiome gleich grosse Zonen, aus jeder ein Kandidat in gemischter
            // Reihenfolge - sonst landen dicht beieinanderliegende Koffer alle in einer Zone.
            if (candidates.Count > 0)
            {
                var picks = Mathf.Min(WildPerBiome, candidates.Count);
                for (var zone = 0; zone < picks; zone++)
                {
                    // Zone bounds come from integer division: 7 candidates in 3 zones give index
                    // ranges [0,2), [2,4) and [4,7).
                    var from = zone * candidates.Count / picks;
                    var to = (zone + 1) * candidates.Count / picks;
                    var indices = new List<int>();
                    for (var i = from; i < to; i++) indices.Add(i);
                    for (var i = indices.Count - 1; i > 0; i--)
                    {
                        var other = rng.Next(i + 1);
                        (indices[i], indices[other]) = (indices[other], indices[i]);
                    }

                    // The first shuffled candidate that passes both checks wins. A zone may yield
                    // nothing, so a biome can end up with fewer than three machines.
                    foreach (var idx in indices)
                    {
                        var candidate = candidates[idx];

                        // Zu nah an einer schon gewaehlten aus einer frueheren Zone? Naechsten versuchen.
                        var tooClose = false;
                        foreach (var earlier in chosen)
                            if (Vector3.Distance(earlier.position, candidate.position) < WildMinDistanceBetween) { tooClose = true; break; }
                        if (tooClose) continue;

                        // Nicht jeder Koffer bietet einen sauberen, ebenen und freien Stand - solche ueberspringen.
                        if (!TryStandingSpot(candidate.position, Quaternion.Euler(0f, candidate.eulerAngles.y, 0f), candidate, out _, out _))
                        {
                            SlotLog.Debug("[Placer]   Koffer '" + candidate.name + "' bei " + Fmt(candidate.position) + " ungeeignet (kein sauberer Stand).");
                            continue;
                        }

                        chosen.Add(candidate);
                        break;
                    }
                }
            }
        
            var created = 0;
            foreach (var source in chosen)
            {
                var basePoint = source.position;
                var baseRotation = Quaternion.Euler(0f, source.eulerAngles.y, 0f);

                // Die Maschine wird an der Bodenneigung unter dem Koffer ausgerichtet.
                if (!TryStandingSpot(basePoint, baseRotation, source, out var point, out var normal)) continue;

                var rotation = Quaternion.FromToRotation(Vector3.up, normal) * baseRotation;
                // Hashed from the snapped ground point with a "wild" prefix, giving the same
                // 100,000 to 900,099,999 range as campfire ids.
                var id = (Fnv(string.Format("wild|{0}|{1}|{2}",
                    Mathf.RoundToInt(point.x * 2), Mathf.RoundToInt(point.y * 2), Mathf.RoundToInt(point.z * 2))) & 0x3FFFFFFF) % 900_000_000 + 100_000;
                if (SlotMachine.Registry.ContainsKey(id)) continue;

                // Only machines that reach this point roll a tier, so a skip above shifts the
                // tiers of later ones.
                var tier = TierInfo.Roll(rng);
                if (!CreateAndRecord(id, tier, point, rotation, source.position)) continue;

                // Hidden only after the machine was built; other clients hide it themselves
                // through HideLuggageNear.
                source.gameObject.SetActive(false);
                created++;
                SlotLog.Debug($"[Placer]   Koffer '{source.name}' bei {Fmt(point)} durch {tier} ersetzt");
            }

            SlotLog.Info($"[Placer] Biom {segmentIndex} ('{segmentParent.name}'): {created} wilde Maschine(n), {candidates.Count} Koffer an der Route.");
            return created;
        }

        // Vier Punkte um die Mitte, etwa die Standflaeche der Maschine. Jeder muss auf der Ebene
        // der Mitte liegen, mit hoechstens dieser Hoehenabweichung.
        private static readonly Vector3[] SlopeRingOffsets =
        {
            new Vector3(0.36f, 0f, 0.26f),
            new Vector3(-0.36f, 0f, 0.26f),
            new Vector3(0.36f, 0f, -0.26f),
            new Vector3(-0.36f, 0f, -0.26f)
        };
        /// <summary>
        /// The corner offsets span 0.72 by 0.52, and each ring hit may sit at most 0.35 off the
        /// plane through the centre.
        /// </summary>
        private const float SlopeHeightTolerance = 0.35f;

        // Sucht den Boden unter dieser Stelle und prueft den Stand: flach genug, Ring auf derselben
        // Ebene wie die Mitte, und oberhalb nichts im Weg. Kein sauberer Stand ergibt "false".
        private static bool TryStandingSpot(Vector3 around, Quaternion rotation, Transform ignore,
            out Vector3 point, out Vector3 normal)
        {
            point = around;
            normal = Vector3.up;

            // Boden unter der Stelle finden; der Koffer selbst zaehlt dabei nicht.
            if (!GroundBelow(around + Vector3.up * 1f, 40f, ignore, out var center)) return false;
            // A normal.y of 0.9 allows slopes up to about 26 degrees.
            if (center.normal.y < 0.9f) return false; // zu steil

            var centerPoint = center.point;
            var normalSum = center.normal;
            var samples = 1;
            foreach (var corner in SlopeRingOffsets)
            {
                var offsetPoint = centerPoint + rotation * corner;
                // The ray only reaches 2 down from 1 above the corner, so a drop of more than
                // about 1 under any corner rejects the spot.
                if (!GroundBelow(offsetPoint + Vector3.up * 1f, 2f, ignore, out var ringHit)) return false;

                // Soll-Hoehe: die Ebene durch die Mitte mit der Normale der Mitte, an dieser Stelle.
                var expectedY = centerPoint.y - (center.normal.x * (offsetPoint.x - centerPoint.x)
                                               + center.normal.z * (offsetPoint.z - centerPoint.z)) / center.normal.y;
                if (Mathf.Abs(ringHit.point.y - expectedY) > SlopeHeightTolerance) return false;

                normalSum += ringHit.normal;
                samples++;
            }

            // This is the mean of the centre normal and the four ring normals; the machine is
            // tilted to it.
            normal = (normalSum / samples).normalized;
            if (normal.y < 0.9f) return false;

            // Nichts darf ueber der Stelle im Weg sein: erst senkrecht nach oben, dann eine Box in der
            // Neigung, in der die Maschine tatsaechlich stehen wird.
            foreach (var hit in Physics.RaycastAll(centerPoint + Vector3.up * 0.3f, Vector3.up, 2.3f, ClearanceMask, QueryTriggerInteraction.Ignore))
                if (!IsPartOf(hit.collider, ignore)) return false;

            // Box half-extents 0.4, 0.95, 0.3 centred 1.2 along the normal, covering 0.25 to 2.15
            // above the ground in the tilt.
            var tipClearance = Physics.OverlapBox(
                centerPoint + normal * 1.2f,
                new Vector3(0.4f, 0.95f, 0.3f),
                Quaternion.FromToRotation(Vector3.up, normal) * rotation,
                ClearanceMask, QueryTriggerInteraction.Ignore);
            foreach (var col in tipClearance)
                if (!IsPartOf(col, ignore)) return false;

            point = centerPoint;
            return true;
        }

        // Naechster Bodentreffer nach unten, Treffer auf dem ignorierten Objekt ausgenommen.
        private static bool GroundBelow(Vector3 origin, float maxDistance, Transform ignore, out RaycastHit best)
        {
            best = default;
            var found = false;
            // RaycastAll returns hits in no guaranteed order, so the nearest hit is picked by
            // distance.
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, maxDistance, GroundMask, QueryTriggerInteraction.Ignore))
            {
                if (IsPartOf(hit.collider, ignore)) continue;
                if (!found || hit.distance < best.distance)
                {
                    best = hit;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// A null root ignores nothing.
        /// </summary>
        private static bool IsPartOf(Collider col, Transform root) =>
            root != null && col != null && (col.transform == root || col.transform.IsChildOf(root));

        private static string AnchorKey(Transform t)
        {
            var p = t.position;
            // Invariant culture and half-unit rounding keep the key identical on every machine.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
                t.name, Mathf.RoundToInt(p.x * 2), Mathf.RoundToInt(p.y * 2), Mathf.RoundToInt(p.z * 2));
        }

        // === Platzfinder ===

        // Im Ring um das Feuer suchen, ab einer zufaelligen Startrichtung pro Maschine,
        // damit mehrere Maschinen nicht auf derselben Seite stehen.

        private static bool TryFindSpotNear(Vector3 center, Vector3 forward, float distance, int seed,
            List<Vector3> used, out Vector3 point, out Quaternion rotation)
        {
            point = default;
            rotation = Quaternion.identity;

            var flatForward = new Vector3(forward.x, 0f, forward.z);
            if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;
            flatForward.Normalize();

            var startAngle = new Random(seed).Next(0, 360);
            // Alternates sides around the start angle, widening until it reaches the opposite
            // side.
            int[] attempts = { 0, 60, -60, 120, -120, 180, 30, -30, 90, -90, 150, -150 };
            Vector3? fallback = null;
            var fallbackRotation = Quaternion.identity;
            for (var attempt = 0; attempt < attempts.Length; attempt++)
            {
                var direction = Quaternion.Euler(0f, startAngle + attempts[attempt], 0f) * flatForward;

                // In jeder Richtung ein paar Abstaende nach aussen probieren, jeweils von oben auf den Boden.
                for (float offset = distance; offset <= distance + 1.6f; offset += 0.8f)
                {
                    // Cast from 3 above for 9, so ground between 3 above and 6 below the sample
                    // point counts.
                    if (!Physics.Raycast(center + direction * offset + Vector3.up * 3f, Vector3.down,
                            out var hit, 9f, GroundMask, QueryTriggerInteraction.Ignore)) continue;

                    // Zu steil ist nichts, worauf man vernuenftig stehen koennte.
                    if (hit.normal.y < 0.75f) continue;
                    if (Mathf.Abs(hit.point.y - center.y) > 2.5f) continue;

                    var tooClose = false;
                    foreach (var existing in used)
                        if (Vector3.Distance(existing, hit.point) < 1.4f) { tooClose = true; break; }
                    if (tooClose) continue;

                    // This points from the spot to the fire, so the machine faces the fire; if the
                    // spot sits on the fire's axis, the reversed sample direction is used instead.
                    var outward = center - hit.point;
                    outward.y = 0f;
                    if (outward.sqrMagnitude < 0.01f) outward = -direction;

                    var wanted = Quaternion.LookRotation(outward.normalized, Vector3.up);

                    // Erster brauchbarer Boden als Ersatz, falls nirgends genug Platz frei ist.
                    if (fallback == null)
                    {
                        fallback = hit.point;
                        fallbackRotation = wanted;
                    }

                    if (Physics.CheckBox(
                            hit.point + Vector3.up * 1.15f,
                            new Vector3(0.42f, 0.95f, 0.32f),
                            wanted,
                            ClearanceMask, QueryTriggerInteraction.Ignore)) continue;

                    point = hit.point;
                    rotation = wanted;
                    return true;
                }
            }

            if (fallback.HasValue)
            {
                point = fallback.Value;
                rotation = fallbackRotation;
                return true;
            }

            return false;
        }

        // === Flughafen ===
        //
        // Im Flughafen stehen die Maschinen an festen Plaetzen, nur auf den Boden gesetzt.

        private static IEnumerator PlaceAirport()
        {
            yield return null;
            yield return null; // Map ein paar Frames Zeit geben, sich aufzubauen

            // Airport machines are built on every client with ids 0 to 9 in array order and never
            // enter Layout; network events name machines by id, so every client must use the same
            // AirportLayout order.
            var id = 0;
            foreach (var s in AirportLayout)
            {
                // Die festen Hoehen sind eine Naeherung - einmal von oben auf den Boden suchen.
                var point = SnapToGround(new Vector3(s.X, s.Y, s.Z));
                Create(id, s.Tier, point, Quaternion.Euler(0f, s.Yaw, 0f), true);
                id++;
            }

            SlotLog.Info($"[Placer] {id} Maschinen im Flughafen (fester Aufbau).");
        }

        private static Vector3 SnapToGround(Vector3 pos)
        {
            // Searches from 2 above down 8; with no ground hit, the fixed height is kept.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 8f, GroundMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return pos;
        }

        // === Antwort auf eine Anfrage ===
        //
        // Der Master schickt seinen Aufbau nur an den, der gefragt hat - und nur, wenn die Anfrage
        // zur Szene passt, in der er gerade ist.

        public static void SendLayoutTo(string sceneName, int actor)
        {
            if (sceneName != _scene)
            {
                SlotLog.Debug($"[Placer] Anfrage fuer '{sceneName}', hier laeuft '{_scene}' - ignoriert.");
                return;
            }

            SlotNet.SendLayout(_scene, Layout, actor);
        }

        // === Aufbau vom Master ankommen ===

        public static void ApplyLayout(string sceneName, IReadOnlyList<Placement> layout)
        {
            if (layout == null) return;
            // A layout for another scene is dropped without setting the received flag, so the
            // client keeps asking.
            if (sceneName != _scene)
            {
                SlotLog.Debug($"[Placer] Aufbau fuer '{sceneName}' erhalten, hier laeuft '{_scene}' - verworfen.");
                return;
            }

            // Set even for an empty layout, which ends the requests.
            _gotLayout = true;

            var added = 0;
            foreach (var p in layout)
            {
                // Broadcasts repeat the full layout, so known ids are skipped.
                if (SlotMachine.Registry.ContainsKey(p.Id)) continue;

                // The luggage is hidden before the build, so it stays hidden even if the build
                // fails.
                HideLuggageNear(p.Anchor);
                if (CreateAndRecord(p.Id, p.Tier, p.Point, p.Rotation, p.Anchor)) added++;
            }

            if (added > 0)
                SlotLog.Info($"[Placer] Aufbau vom Master: {added} Maschine(n) dazu ({Layout.Count} insgesamt).");
        }

        // === Lagerungskoffer unter einer Maschine ausblenden ===
        //
        // Jeder Client blendet den ersetzten Koffer selbst aus, ohne Netzwerk-Nachricht.

        private static void HideLuggageNear(Vector3 anchor)
        {
            if (anchor.sqrMagnitude < 0.01f) return; // Lagerfeuer-Maschine - kein Koffer ersetzt

            // Der naechstgelegene Koffer, nicht der erste Treffer - so blenden alle Clients denselben aus.
            Transform best = null;
            var bestDist = float.MaxValue;
            // Triggers and all layers count, since the luggage may have any collider within 3.
            foreach (var col in Physics.OverlapSphere(anchor, 3f, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                var root = LuggageRoot(col != null ? col.transform : null);
                if (root == null || !root.gameObject.activeInHierarchy) continue;

                // The nearest root is chosen by squared distance, so every client picks the same
                // one for the same world.
                var dist = (root.position - anchor).sqrMagnitude;
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = root;
            }

            if (best == null)
            {
                SlotLog.Debug("[Placer] Kein Koffer bei " + Fmt(anchor) + " - nichts ausgeblendet.");
                return;
            }

            best.gameObject.SetActive(false);
        }

        // Sucht bis zu vier Ebenen nach oben nach einem Koffer (Luggage-Komponente oder Name "Luggage...")
        // und geht von dort zum obersten Elternobjekt, das noch "Luggage..." heisst.
        private static Transform LuggageRoot(Transform t)
        {
            // Checks t and up to three ancestors, then climbs to the topmost ancestor still named
            // "Luggage".
            for (var up = 0; t != null && up < 4; up++, t = t.parent)
            {
                if (t.GetComponent<Luggage>() == null && !t.name.StartsWith("Luggage", System.StringComparison.Ordinal)) continue;
                var root = t;
                while (root.parent != null && root.parent.name.StartsWith("Luggage", System.StringComparison.Ordinal)) root = root.parent;
                return root;
            }
            return null;
        }

        // === Erstellen + merken ===

        private static bool CreateAndRecord(int id, MachineTier tier, Vector3 point, Quaternion rotation, Vector3 anchor)
        {
            var spawned = Create(id, tier, point, rotation, false);
            if (spawned == null) return false;
            // Recorded only after a successful build, so Layout never lists a machine that failed
            // here.
            Layout.Add(new Placement(id, tier, point, rotation, anchor));
            return true;
        }

        private static SlotMachine Create(int id, MachineTier tier, Vector3 point, Quaternion rotation, bool airport)
        {
            // A build exception is logged and returns null, so one failing machine does not stop
            // the rest.
            try
            {
                var machine = SlotMachineBuilder.Build(id, tier, point, rotation, airport);
                Spawned.Add(machine);
                SlotLog.Debug($"[Placer] #{id} {tier} bei {Fmt(point)} yaw {rotation.eulerAngles.y:F0}{(airport ? " (Flughafen)" : "")}");
                return machine;
            }
            catch (System.Exception e)
            {
                SlotLog.Error($"[Placer] Maschine #{id} konnte nicht gebaut werden: {e}");
                return null;
            }
        }

        // === Fuer Entwickler-Befehle ===

        public static SlotMachine CreateAdHoc(MachineTier tier, Vector3 point, Quaternion rotation, bool airport) =>
            Create(_nextDevId++, tier, point, rotation, airport);

        // === Feste Positionen im Flughafen ===
        //
        // Bewusst per Hand gesetzt: zwei Reihen zu je fuenf Maschinen, einander gegenueber.

        private static readonly AirportSpot[] AirportLayout =
        {
            new AirportSpot(-4.34f, 0.55f, 106.93f, 180f, MachineTier.Diamond),
            new AirportSpot(-3.39f, 0.55f, 106.93f, 180f, MachineTier.Gold),
            new AirportSpot(-2.44f, 0.55f, 106.93f, 180f, MachineTier.Silver),
            new AirportSpot(-1.49f, 0.55f, 106.93f, 180f, MachineTier.Bronze),
            new AirportSpot(-0.54f, 0.55f, 106.93f, 180f, MachineTier.Rusty),
            new AirportSpot(-4.34f, 0.55f, 99.35f, 0f, MachineTier.Rusty),
            new AirportSpot(-3.39f, 0.55f, 99.35f, 0f, MachineTier.Bronze),
            new AirportSpot(-2.44f, 0.55f, 99.35f, 0f, MachineTier.Silver),
            new AirportSpot(-1.49f, 0.55f, 99.35f, 0f, MachineTier.Gold),
            new AirportSpot(-0.54f, 0.55f, 99.35f, 0f, MachineTier.Diamond)
        };

        /// <summary>
        /// Invariant culture keeps dots as decimal separators regardless of locale.
        /// </summary>
        public static string Fmt(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z);

        public readonly struct Placement
        {
            public readonly int Id;
            public readonly MachineTier Tier;
            public readonly Vector3 Point;
            public readonly Quaternion Rotation;
            public readonly Vector3 Anchor;

            public Placement(int id, MachineTier tier, Vector3 point, Quaternion rotation, Vector3 anchor)
            {
                Id = id;
                Tier = tier;
                Point = point;
                Rotation = rotation;
                Anchor = anchor;
            }
        }

        private readonly struct AirportSpot
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;
            public readonly float Yaw;
            public readonly MachineTier Tier;

            public AirportSpot(float x, float y, float z, float yaw, MachineTier tier)
            {
                X = x;
                Y = y;
                Z = z;
                Yaw = yaw;
                Tier = tier;
            }
        }
    }
}
