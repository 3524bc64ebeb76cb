/*
 * Builds flat-colored materials for the machine surfaces by cloning a loaded game material that
 * uses the W/Peak_Standard shader, or else by copying a supplied URP material. Template scans all
 * loaded materials once and keeps the result even if it is null. Styled clones that template per
 * key, clears its texture, sets color, smoothness, metallic and the triplanar flags, and stores
 * the material in Cache. Repeated calls with the same key return the stored material and ignore
 * any new color or surface values. The config flag behind Enabled can switch the template path
 * off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlotMachines.Machines
{
    /// <summary>
    /// Materialvorlage aus dem Spiel: klont ein bestehendes PEAK-eigenes Material mit dem Shader
    /// <c>W/Peak_Standard</c>, setzt es auf eine reine Flaechenfarbe und erzeugt daraus die Varianten.
    /// </summary>
    public static class PeakStyle
    {
        private const string ShaderName = "W/Peak_Standard";

        /// <summary>
        /// Bevorzugte Namensteile fuer die Vorlage. Wird keiner gefunden, greift der erste Treffer.
        /// </summary>
        private static readonly string[] PreferredNames = { "Kiosk", "Counter", "Desk", "Table", "Chair", "Bench", "Crate", "Box", "Wood" };

        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        private static Material _template;
        /// <summary>
        /// The search runs only once; a null result is not searched again, even if matching
        /// materials are loaded later.
        /// </summary>
        private static bool _searched;

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        public static bool Enabled => Plugin.PeakShader == null || Plugin.PeakShader.Value;

        public static Material Template
        {
            get
            {
                if (_template != null || _searched) return _template;
                _searched = true;
                try
                {
                    Material fallback = null;
                    // FindObjectsOfTypeAll returns every loaded material, including assets that
                    // are not used in the open scene.
                    foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    {
                        if (m == null || m.shader == null) continue;
                        if (m.shader.name != ShaderName) continue;
                        // Instanzkopien und transparente Materialien ueberspringen.
                        if (m.name.Contains("(Instance)") || m.GetFloat("_UseAlpha") > 0.5f) continue;
                        // The first eligible material is remembered, so a template is still found
                        // when no name contains a preferred part.
                        if (fallback == null) fallback = m;

                        // Bevorzugt ein Material mit einem der gewuenschten Namensteile.
                        foreach (string want in PreferredNames)
                            if (m.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                _template = m;
                                break;
                            }
                        // The inner break only leaves the name loop; this check ends the scan. The
                        // first material in scan order whose name contains any listed part wins,
                        // so the order of PreferredNames does not rank materials.
                        if (_template != null) break;
                    }
                    // No preferred name matched, so the first eligible material is used, or null
                    // if there was none.
                    if (_template == null) _template = fallback;

                    SlotLog.Info(_template != null
                        ? $"[Style] PEAK-Vorlage: '{_template.name}'"
                        : "[Style] Kein Material mit W/Peak_Standard geladen - URP-Fallback.");
                }
                catch (Exception e)
                {
                    SlotLog.Warning("[Style] Vorlagensuche fehlgeschlagen: " + e.Message);
                }
                return _template;
            }
        }

        /// <summary>
        /// Variante zu einer Stufen-Oberflaeche. Liefert das geklonte PEAK-Material oder im Fehlerfall
        /// das mitgebrachte URP-Material als Rueckfall.
        /// </summary>
        public static Material Styled(string key, Material urpFallback, Color color, float smoothness, float metallic)
        {
            // A cached material that has been destroyed compares equal to null in Unity and is
            // built again.
            if (Cache.TryGetValue(key, out Material hit) && hit != null) return hit;

            Material mat = null;
            // Enabled is checked first, so the template search never runs while the feature is
            // off.
            Material src = Enabled ? Template : null;
            if (src != null)
            {
                try
                {
                    // The copy takes the template's shader and properties; the game's own material
                    // stays unchanged.
                    mat = new Material(src) { name = "PeakSlots_" + key };

                    // Grundtextur weg, sonst malt sie ueber die Flaechenfarbe.
                    mat.SetTexture("_BaseTexture", null);
                    mat.SetFloat("_BaseTexAmount", 0f);
                    mat.SetFloat("_UseUV2", 0f);
                    mat.DisableKeyword("_USEUV2_ON");

                    mat.SetColor("_BaseColor", color);
                    mat.SetColor("_Tint", Color.white);
                    mat.SetFloat("_BaseSmooth", smoothness);
                    mat.SetFloat("_BaseMetallic", metallic);

                    mat.SetFloat("_Triplanar1On", 1f);
                    mat.SetFloat("_Triplanar2On", 1f);
                    mat.SetFloat("_Triplanar3On", 1f);

                    mat.SetFloat("_VertexColorAmount", 0f);

                    mat.SetFloat("_Interactable", 0f);
                    mat.EnableKeyword("_INTERACTABLE_ON");
                }
                catch (Exception e)
                {
                    SlotLog.Warning("[Style] Klonen fehlgeschlagen: " + e.Message);
                    // On any failure during cloning, the URP branch below builds the material
                    // instead.
                    mat = null;
                }
            }

            if (mat == null)
            {
                // Uses the URP property names _Smoothness and _Metallic instead of the template's
                // _BaseSmooth and _BaseMetallic. Emission is switched on with black, so it adds no
                // glow until another emission color is set.
                mat = new Material(urpFallback) { name = "PeakSlots_" + key + "_URP" };
                mat.SetColor("_BaseColor", color);
                mat.SetFloat("_Smoothness", smoothness);
                mat.SetFloat("_Metallic", metallic);
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", Color.black);
            }

            // Both branches store their result under the key, so the fallback is cached as well.
            Cache[key] = mat;
            return mat;
        }
    }
}
