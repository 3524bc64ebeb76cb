/*
 * Paints the reel strip on first use as one texture, 64 pixels wide and nine 64 × 64 cells tall.
 * Every pixel centre of every cell is passed to Shade in cell coordinates from -1 to 1. Shade
 * builds each symbol from circles, segments, an ellipse, a rhombus and a polar star, and returns
 * null for the cream background. Its tests run in a fixed order, so an earlier part covers a later
 * one where they overlap. The finished texture is kept in a static field, so every read of
 * ReelStrip after the first returns the same instance.
 */
using UnityEngine;

namespace SlotMachines.Machines
{
    /// <summary>Walzenband - zur Laufzeit gemalt wie die Toene in <see cref="SlotAudio"/>: neun gleiche
    /// Felder uebereinander, Symbol s im Feld s von unten (Pixelzeile 0 ist unten).</summary>
    public static class SlotTextures
    {
        /// <summary>
        /// Edge of one cell in pixels, so the strip is 64 × 576.
        /// </summary>
        private const int Cell = 64;

        private static readonly Color Background = new Color(0.96f, 0.94f, 0.88f);

        private static Texture2D _reelStrip;

        /// <summary>
        /// The strip is built on the first read only; later reads return the cached texture without
        /// repainting.
        /// </summary>
        public static Texture2D ReelStrip => _reelStrip ?? (_reelStrip = BuildStrip());

        private static Texture2D BuildStrip()
        {
            // Holds one colour per pixel, row by row from the bottom, as SetPixels expects; the
            // loop casts s straight to SlotSymbol, so the count of nine must match that enum.
            var pixels = new Color[Cell * Cell * 9];
            for (int s = 0; s < 9; s++)
                for (int y = 0; y < Cell; y++)
                    for (int x = 0; x < Cell; x++)
                    {
                        // Feldkoordinaten -1..1, v zeigt nach oben.
                        float u = (x + 0.5f) / Cell * 2f - 1f;
                        float v = (y + 0.5f) / Cell * 2f - 1f;
                        // Row s*Cell + y places symbol s in rows s*64 to s*64+63; for example, the
                        // Bell (2) at y = 10, x = 5 lands at index (128+10)*64+5 = 8837.
                        pixels[(s * Cell + y) * Cell + x] = Shade((SlotSymbol)s, u, v) ?? Background;
                    }
            var tex = new Texture2D(Cell, Cell * 9) { name = "PeakSlots_ReelStrip" };
            tex.SetPixels(pixels);
            // SetPixels only changes the CPU copy; Apply uploads it so the reels show the painted
            // strip.
            tex.Apply();
            SlotLog.Debug("[Textures] Walzenband gemalt.");
            return tex;
        }

        /// <summary>Farbe des Symbols an dieser Stelle, null fuer den Hintergrund.</summary>
        private static Color? Shade(SlotSymbol symbol, float u, float v)
        {
            switch (symbol)
            {
                case SlotSymbol.Cherry: // zwei Kirschen an gruenen Stielen
                    // The fruit is tested before the stems, so where a stem enters a cherry the
                    // red colour wins.
                    if (Circle(u, v, -0.35f, -0.35f, 0.3f) || Circle(u, v, 0.3f, -0.45f, 0.3f)) return new Color(0.75f, 0f, 0.12f);
                    if (Segment(u, v, -0.35f, -0.1f, 0.1f, 0.65f, 0.06f) || Segment(u, v, 0.3f, -0.2f, 0.1f, 0.65f, 0.06f))
                        return new Color(0.15f, 0.6f, 0.1f);
                    return null;
                case SlotSymbol.Lemon:
                    return (u / 0.75f) * (u / 0.75f) + (v / 0.5f) * (v / 0.5f) < 1f ? new Color(1f, 0.92f, 0.1f) : (Color?)null;
                case SlotSymbol.Bell: // Glocke mit Rand und Kloeppel
                    // The body's half-width 0.3 + 0.4·(0.6 − v) is 0.7 at v = -0.4 and 0.3 at v =
                    // 0.6; below it sit the rim band and the clapper, and a knob sits on top.
                    if ((v > -0.4f && v < 0.6f && Mathf.Abs(u) < 0.3f + 0.4f * (0.6f - v)) || (v >= -0.55f && v <= -0.4f && Mathf.Abs(u) < 0.75f)
                        || Circle(u, v, 0f, -0.66f, 0.12f) || Circle(u, v, 0f, 0.62f, 0.1f))
                        return new Color(0.85f, 0.55f, 0.05f);
                    return null;
                case SlotSymbol.Bar: // schwarzer Balken mit weissem Streifen
                    if (Mathf.Abs(u) >= 0.8f || Mathf.Abs(v) >= 0.35f) return null;
                    return Mathf.Abs(u) < 0.6f && Mathf.Abs(v) < 0.12f ? Color.white : new Color(0.1f, 0.1f, 0.12f);
                case SlotSymbol.Seven:
                    if ((v > 0.45f && v < 0.7f && Mathf.Abs(u) < 0.6f) || Segment(u, v, 0.5f, 0.5f, -0.15f, -0.75f, 0.14f))
                        return new Color(1f, 0.2f, 0.05f);
                    return null;
                case SlotSymbol.Diamond:
                    return Mathf.Abs(u) / 0.65f + Mathf.Abs(v) / 0.85f < 1f ? new Color(0.3f, 0.85f, 1f) : (Color?)null;
                case SlotSymbol.Star: // fuenf Zacken, einer nach oben
                    // Atan2(u, v) measures the angle from the upward axis, so a = 0 points
                    // straight up.
                    float a = Mathf.Atan2(u, v);
                    float r = Mathf.Sqrt(u * u + v * v);
                    // |cos(2.5a)| peaks every 72°, which gives five tips of radius 0.85, and it
                    // drops to 0 at 36°, where the radius is 0.4; the cube sharpens the tips.
                    return r < 0.4f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Cos(2.5f * a)), 3f) ? new Color(1f, 0.75f, 0.1f) : (Color?)null;
                case SlotSymbol.Heart: // zwei Boegen und die Spitze unten
                    // The wedge's half-width (v + 0.75)/1.5 is 0.667 at v = 0.25 and 0 at the tip,
                    // v = -0.75.
                    if (Circle(u, v, -0.3f, 0.2f, 0.35f) || Circle(u, v, 0.3f, 0.2f, 0.35f) || (v <= 0.25f && Mathf.Abs(u) < (v + 0.75f) / 1.5f))
                        return new Color(1f, 0.35f, 0.65f);
                    return null;
                // BuildStrip passes only 0..8, so Skull is the only symbol that reaches this
                // branch.
                default: // Totenkopf: Schaedel, Kiefer, dunkle Augen
                    // The eyes are tested first, so they stay dark inside the skull circle drawn
                    // by the next test.
                    if (Circle(u, v, -0.22f, 0.15f, 0.15f) || Circle(u, v, 0.22f, 0.15f, 0.15f)) return new Color(0.08f, 0.08f, 0.08f);
                    if (Circle(u, v, 0f, 0.15f, 0.6f) || (Mathf.Abs(u) < 0.35f && v > -0.65f && v < -0.2f)) return new Color(0.7f, 0.7f, 0.75f);
                    return null;
            }
        }

        private static bool Circle(float u, float v, float cu, float cv, float radius) =>
            (u - cu) * (u - cu) + (v - cv) * (v - cv) < radius * radius;

        /// <summary>Liegt der Punkt naeher als <paramref name="width"/> an der Strecke a-b?</summary>
        private static bool Segment(float u, float v, float au, float av, float bu, float bv, float width)
        {
            float du = bu - au, dv = bv - av;
            // t is the point's projection onto a-b as a fraction of its length, clamped to 0..1 so
            // that the ends of the stroke are rounded; a and b must differ, because the divisor is
            // the squared length.
            float t = Mathf.Clamp01(((u - au) * du + (v - av) * dv) / (du * du + dv * dv));
            float eu = au + t * du - u, ev = av + t * dv - v;
            return eu * eu + ev * ev < width * width;
        }
    }
}
