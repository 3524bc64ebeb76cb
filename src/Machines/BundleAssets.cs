/*
 * Loads the slot machine prefab once from an asset bundle embedded in the executing assembly, then
 * points its materials at shaders of the same name that the running game has loaded. The
 * MachinePrefab getter makes a single load attempt, guarded by _tried. Load reads the resource
 * into memory, opens the bundle, takes the asset named "SlotMachine" and passes it to
 * RebindShaders. A missing resource, a null bundle, a missing prefab or an exception each leave
 * the prefab null with a log entry, so callers must handle null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SlotMachines.Machines
{
    /// <summary>
    /// Die Maschine wird als AssetBundle aus einer eingebetteten Ressource der eigenen DLL geladen.
    /// Die Materialien werden danach an die gleichnamigen Shader des Spiels gebunden.
    ///
    /// Die Prozedur bleibt als Fallback (nicht eingebundenes Bundle).
    /// </summary>
    public static class BundleAssets
    {
        private const string ResourceName = "SlotMachines.Assets.peakslots.bundle";

        /// <summary>
        /// Held in a static field and not unloaded anywhere in this class.
        /// </summary>
        private static AssetBundle _bundle;
        private static GameObject _machinePrefab;
        /// <summary>
        /// Set before the first attempt, so a failed load is never retried and every later read
        /// returns the stored result, possibly null.
        /// </summary>
        private static bool _tried;

        public static GameObject MachinePrefab
        {
            get
            {
                // Fast path: a prefab already exists, or a load was already attempted.
                if (_machinePrefab != null || _tried) return _machinePrefab;
                _tried = true;
                // An exception anywhere in Load, even after LoadAsset has succeeded, is logged and
                // leaves the prefab reset to null.
                try { Load(); }
                catch (Exception e) { SlotLog.Error($"[Bundle] Laden fehlgeschlagen: {e}"); _machinePrefab = null; }
                return _machinePrefab;
            }
        }

        private static void Load()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    SlotLog.Warning("[Bundle] Kein eingebettetes Bundle - prozedurales Modell wird benutzt.");
                    return;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    // The manifest stream is copied into a MemoryStream because LoadFromMemory
                    // needs the whole bundle as one byte array.
                    stream.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    _bundle = AssetBundle.LoadFromMemory(data);
                    if (_bundle == null)
                    {
                        SlotLog.Warning($"[Bundle] AssetBundle.LoadFromMemory lieferte null ({data.Length} Bytes).");
                        return;
                    }
                    // If no asset has this exact name, every asset name in the bundle is logged so
                    // the name can be matched.
                    _machinePrefab = _bundle.LoadAsset<GameObject>("SlotMachine");
                    if (_machinePrefab == null)
                    {
                        string names = string.Join(", ", _bundle.GetAllAssetNames());
                        SlotLog.Warning("[Bundle] Prefab 'SlotMachine' nicht im Bundle. Inhalt: " + names);
                        return;
                    }
                    // The prefab's shared materials are changed, so instances created from the
                    // prefab later pick up the local shaders.
                    RebindShaders(_machinePrefab);
                    SlotLog.Info($"[Bundle] Geladen: {data.Length / 1024} KB, Prefab mit " +
                                 $"{_machinePrefab.GetComponentsInChildren<Renderer>(true).Length} Renderern.");
                }
            }
        }

        /// <summary>Haengt die Materialien des Bundles an den gleichnamigen Shader dieses Spiels.</summary>
        private static void RebindShaders(GameObject prefab)
        {
            // Several renderers can share one material, so this set makes sure each material is
            // checked and counted only once.
            var seen = new HashSet<Material>();
            int rebound = 0;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !seen.Add(m) || m.shader == null) continue;
                    // Shader.Find looks up a loaded shader by name. If it returns null or the
                    // bundle's own shader object, the material keeps its shader; only a different
                    // local shader is assigned and counted.
                    Shader local = Shader.Find(m.shader.name);
                    if (local != null && local != m.shader)
                    {
                        m.shader = local;
                        rebound++;
                    }
                }
            }
            SlotLog.Debug($"[Bundle] {seen.Count} Materialien, {rebound} Shader neu gebunden.");
        }
    }
}
