/*
 * Creates a slot machine GameObject in one of two ways: by instantiating and restyling a prefab
 * from the asset bundle, or, if that is switched off, unavailable or throws, by assembling one
 * from Unity primitives. Both paths collect the same parts: three reel transforms, a lever pivot,
 * lamp renderers with off/on/bright materials, and the renderers that glow on hover. Both then
 * hand these to Attach, which adds text, collider, audio sources and the SlotMachine component.
 * Each path calls Initialize on the result only after every field is set. Shader, reel mesh, reel
 * material and font are looked up or built once and cached in static fields.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SlotMachines.Machines;

public static class SlotMachineBuilder
{
    /// <summary>
    /// ReelRadius and ReelSegments shape the procedural reel mesh: a ring of 72 quads at radius
    /// 0.13.
    /// </summary>
    private const float ReelRadius = 0.13f;
    private const float ReelWidth = 0.16f;
    private const int ReelSegments = 72;

    /// <summary>
    /// Lazily filled caches shared by every machine built through this class; the procedural reel
    /// mesh and material are shared, not copied, per machine.
    /// </summary>
    private static Mesh _reelMesh;
    private static Material _reelMaterial;
    private static TMP_FontAsset _font;
    private static bool _fontSearched;
    private static Shader _litShader;

    public static SlotMachine Build(int id, MachineTier tier, Vector3 position, Quaternion rotation, bool airport)
    {
        // A missing setting (null) counts as true, so the bundle model is tried by default.
        if (Plugin.UseBundleModel == null || Plugin.UseBundleModel.Value)
        {
            var prefab = BundleAssets.MachinePrefab;
            if (prefab != null)
            {
                // BuildFromPrefab assigns its out parameter right after instantiating, so an
                // exception thrown later still leaves the half-built object here for cleanup.
                GameObject halfBuilt = null;
                try
                {
                    return BuildFromPrefab(prefab, id, tier, position, rotation, airport, out halfBuilt);
                }
                catch (Exception ex)
                {
                    SlotLog.Error($"[Builder] Bundle-Modell fehlgeschlagen, Fallback auf Primitive: {ex}");
                    // Das halb gebaute Modell bleibt nicht neben dem Fallback an derselben Stelle stehen.
                    if (halfBuilt != null) UnityEngine.Object.Destroy(halfBuilt);
                }
            }
        }
        // Reached when the bundle model is disabled, the prefab is null, or the prefab build
        // threw.
        return BuildProcedural(id, tier, position, rotation, airport);
    }

    // --- Bundle-Modell ------------------------------------------------

    private static SlotMachine BuildFromPrefab(GameObject prefab, int id, MachineTier tier, Vector3 position,
        Quaternion rotation, bool airport, out GameObject root)
    {
        root = UnityEngine.Object.Instantiate(prefab, position, rotation);
        root.name = $"PeakSlots_Machine_{id}_{tier}";
        // Moves the whole prefab hierarchy, including inactive children, onto the Default layer.
        SetLayerRecursive(root.transform, LayerMask.NameToLayer("Default"));

        Color glow = TierInfo.GlowColor(tier);
        // Styled replacement materials are created lazily on first match, so all renderers of one
        // machine that use a given source material share one copy.
        Material styledBody = null, styledTrim = null, lampProto = null, reelProto = null, marquee = null;
        var hoverRenderers = new List<Renderer>();
        var lampRenderer = new List<Renderer>();
        Renderer logoCheckerRenderer = null;

        // The true argument includes inactive children; particle renderers are skipped so their
        // materials are never swapped.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer)
            {
                continue;
            }
            // sharedMaterials returns a copy of the array, so edits to mats only take effect when
            // it is assigned back below, which happens only if something changed.
            var mats = r.sharedMaterials;
            bool edit = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null)
                {
                    continue;
                }
                switch (m.name)
                {
                    case "M_Body":
                        // Trim uses the same smoothness but 0.1 more metallic than the body,
                        // capped at 1; for example metallic 0.95 becomes 1, not 1.05.
                        if (styledBody == null)
                            styledBody = PeakStyle.Styled($"Body_{tier}", m, TierInfo.BodyColor(tier),
                                TierInfo.Smoothness(tier), TierInfo.Metallic(tier));
                        mats[i] = styledBody;
                        hoverRenderers.Add(r);
                        edit = true;
                        break;
                    case "M_Trim":
                        if (styledTrim == null)
                            styledTrim = PeakStyle.Styled($"Trim_{tier}", m, TierInfo.TrimColor(tier),
                                TierInfo.Smoothness(tier), Mathf.Min(1f, TierInfo.Metallic(tier) + 0.1f));
                        mats[i] = styledTrim;
                        hoverRenderers.Add(r);
                        edit = true;
                        break;
                    // M_Lamp renderers named with the ordinal prefix "Lamp_" become animated
                    // lamps; any other renderer with this material is the logo checker, and if
                    // there are several, only the last one found is kept.
                    case "M_Lamp":
                        lampProto = m;
                        if (r.name.StartsWith("Lamp_", StringComparison.Ordinal))
                        {
                            lampRenderer.Add(r);
                        }
                        else
                        {
                            logoCheckerRenderer = r;
                        }
                        break;
                    // The reel material is only recorded here; the reels get their material by
                    // name lookup further down.
                    case "M_Reel":
                        reelProto = m;
                        break;
                    case "M_Marquee":
                        if (marquee == null)
                            marquee = Emissive(m, glow, glow);
                        mats[i] = marquee;
                        edit = true;
                        break;
                }
            }
            if (edit)
            {
                r.sharedMaterials = mats;
            }
        }

        // Without an M_Lamp prototype, a generated lit material stands in so the three lamp states
        // still exist.
        Material baseLampMaterial = lampProto != null ? lampProto : Lit(glow, 0.2f, 0.9f, glow);
        var lampOff  = Emissive(baseLampMaterial, glow * 0.35f, glow * 0.15f);
        var lampOn   = Emissive(baseLampMaterial, glow, glow * 1.6f);
        // The three lamp states scale the same glow: off is 0.35 colour with 0.15 emission, on is
        // full colour with 1.6 emission, bright is white with 4x emission.
        var lampBright = Emissive(baseLampMaterial, Color.white, glow * 4f);
        foreach (var r in lampRenderer) { r.sharedMaterial = lampOff; }
        if (logoCheckerRenderer != null) { logoCheckerRenderer.sharedMaterial = lampOn; }

        // The prototype is copied so setting the strip texture does not change the prefab's own
        // material asset.
        Material reelMat = reelProto != null ? new Material(reelProto) : Lit(Color.white, 0f, 0.35f);
        // The strip texture is set under the URP name, the built-in name and mainTexture, so it
        // shows whichever shader the material uses.
        reelMat.SetTexture("_BaseMap", SlotTextures.ReelStrip);
        reelMat.SetTexture("_MainTex", SlotTextures.ReelStrip);
        reelMat.mainTexture = SlotTextures.ReelStrip;

        var reels = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            // Transform.Find without a path searches only direct children, so Reel0 to Reel2 must
            // sit directly under the root; a missing reel throws, which makes Build fall back to
            // the procedural model.
            reels[i] = root.transform.Find($"Reel{i}");
            if (reels[i] == null)
            {
                throw new Exception($"Reel{i} fehlt im Prefab");
            }
            reels[i].GetComponent<Renderer>().sharedMaterial = reelMat;
        }

        Transform pivot = root.transform.Find("LeverPivot");
        if (pivot == null)
        {
            throw new Exception("LeverPivot fehlt im Prefab");
        }

        // Takes the first Light anywhere in the hierarchy, inactive ones included; a prefab
        // without one leaves MarqueeLight null.
        Light marqueeLight = root.GetComponentInChildren<Light>(true);
        if (marqueeLight != null)
        {
            marqueeLight.color = glow;
        }

        var machine = Attach(root, id, tier, airport, reels, pivot, lampRenderer.ToArray(), lampOff, lampOn, lampBright,
            hoverRenderers.ToArray(), glow);
        machine.MarqueeLight = marqueeLight;
        // Effects are optional: each name is looked up among direct children only, and a missing
        // one yields a null field.
        machine.FxCoins = FindFx(root, "FX_Coins");
        machine.FxSparkle = FindFx(root, "FX_Sparkle");
        machine.FxCurse = FindFx(root, "FX_Curse");
        machine.FxCoinRain = FindFx(root, "FX_CoinRain");
        machine.FxConfetti = FindFx(root, "FX_Confetti");
        machine.FxRays = FindFx(root, "FX_Rays");
        machine.FxLose = FindFx(root, "FX_Lose");
        machine.FxLeverSpark = FindFx(root, "FX_LeverSpark");
        machine.FxReelStop = new ParticleSystem[] { FindFx(root, "FX_ReelStop0"), FindFx(root, "FX_ReelStop1"), FindFx(root, "FX_ReelStop2") };
        // Initialize runs last, after the prefab-only fields are assigned, unlike the procedural
        // path, which has no effects to set.
        machine.Initialize();
        return machine;
    }

    private static ParticleSystem FindFx(GameObject root, string name)
    {
        var t = root.transform.Find(name);
        return t != null ? t.GetComponent<ParticleSystem>() : null;
    }

    private static Material Emissive(Material proto, Color color, Color emission)
    {
        // Always returns a new material; the prototype itself is never modified.
        var m = new Material(proto);
        // Both colour property names are set so the result works with URP and built-in shaders
        // alike.
        m.SetColor("_BaseColor", color);
        m.SetColor("_Color", color);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", emission);
        return m;
    }

    private static void SetLayerRecursive(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
        {
            SetLayerRecursive(t.GetChild(i), layer);
        }
    }

    private static SlotMachine Attach(GameObject root, int id, MachineTier tier, bool airport, Transform[] reels,
        Transform pivot, Renderer[] lamps, Material lightOff, Material lightOn, Material lightBright,
        Renderer[] hover, Color glow)
    {
        // Text blocks are placed just in front of the marquee, display and belly panel in
        // machine-local metres; the numbers after the position are box width, height, min and max
        // font size.
        var title = Text(root, "TitleText", new Vector3(0f, 1.86f, 0.198f), 70f, 20f, 40f, 120f, glow);
        var message = Text(root, "MessageText", new Vector3(0f, 1.645f, 0.226f), 56f, 8f, 20f, 60f, new Color(1f, 0.85f, 0.4f));
        var price = Text(root, "PriceText", new Vector3(0f, 0.55f, 0.272f), 42f, 9.5f, 12f, 40f, new Color(1f, 0.95f, 0.85f));

        // One box collider on the root covers the whole cabinet; centred at y 1.05 with height
        // 2.14 it spans about y -0.02 to 2.12.
        var box = root.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.05f, 0.02f);
        box.size = new Vector3(0.92f, 2.14f, 0.72f);

        // The root source is fully 3D and silent until played, with linear falloff from 2 m to 28
        // m and no Doppler pitch shift.
        var audio = root.AddComponent<AudioSource>();
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 2f;
        audio.maxDistance = 28f;
        audio.playOnAwake = false;
        audio.dopplerLevel = 0f;

        // A child source for looping sound, positioned at reel height and starting at volume 0.
        var loopGo = new GameObject("LoopAudio");
        loopGo.transform.SetParent(root.transform, false);
        loopGo.transform.localPosition = new Vector3(0f, 1.3f, 0.2f);
        var loop = loopGo.AddComponent<AudioSource>();
        loop.spatialBlend = 1f;
        loop.rolloffMode = AudioRolloffMode.Linear;
        loop.minDistance = 1.5f;
        loop.maxDistance = 18f;
        loop.playOnAwake = false;
        loop.loop = true;
        loop.volume = 0f;
        loop.dopplerLevel = 0f;

        // A second looping child source near the marquee, also starting silent, with a custom
        // rolloff instead of linear.
        var ambientGo = new GameObject("AmbientAudio");
        ambientGo.transform.SetParent(root.transform, false);
        ambientGo.transform.localPosition = new Vector3(0f, 1.9f, 0.2f);
        var ambient = ambientGo.AddComponent<AudioSource>();
        ambient.spatialBlend = 1f;
        ambient.rolloffMode = AudioRolloffMode.Custom;
        ambient.minDistance = 1f;
        ambient.maxDistance = 18f;
        // The curve's x axis is distance as a fraction of maxDistance, so at 0.12 x 18 m, about
        // 2.2 m, volume is 0.6, at 7.2 m it is 0.22, and at 18 m it reaches 0.
        ambient.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
            new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.12f, 0.6f),
                new Keyframe(0.4f, 0.22f),
                new Keyframe(0.75f, 0.06f),
                new Keyframe(1f, 0f)));
        ambient.playOnAwake = false;
        ambient.loop = true;
        ambient.volume = 0f;
        ambient.dopplerLevel = 0f;
        ambient.spread = 20f;
        SlotAudio.Route(audio);
        SlotAudio.Route(loop);
        SlotAudio.Route(ambient);

        // Title, message and price may be null here, because Text returns null when creating the
        // TextMeshPro fails.
        var machine = root.AddComponent<SlotMachine>();
        machine.Id = id;
        machine.Tier = tier;
        machine.IsAirport = airport;
        machine.Reels = reels;
        machine.LeverPivot = pivot;
        machine.Lights = lamps;
        machine.LightOff = lightOff;
        machine.LightOn = lightOn;
        machine.LightBright = lightBright;
        machine.TitleText = title;
        machine.MessageText = message;
        machine.PriceText = price;
        machine.Audio = audio;
        machine.LoopAudio = loop;
        machine.AmbientAudio = ambient;
        machine.HoverRenderers = hover;
        machine.HoverGlow = glow;
        return machine;
    }

    // --- Prozedurales Fallback-Modell ---------------------------------------

    private static SlotMachine BuildProcedural(int id, MachineTier tier, Vector3 position, Quaternion rotation,
        bool airport)
    {
        var root = new GameObject($"PeakSlots_Machine_{id}_{tier}");
        root.transform.SetPositionAndRotation(position, rotation);
        // Child primitives copy this layer in Place, so the whole procedural machine ends up on
        // Default.
        root.layer = LayerMask.NameToLayer("Default");

        // Argument order is colour, metallic, smoothness, emission; passing black emission turns
        // the emission keyword on with no visible glow.
        var body = Lit(TierInfo.BodyColor(tier), TierInfo.Metallic(tier), TierInfo.Smoothness(tier), Color.black);
        var trim = Lit(TierInfo.TrimColor(tier), Mathf.Min(1f, TierInfo.Metallic(tier) + 0.1f), TierInfo.Smoothness(tier), Color.black);
        var panel = Lit(TierInfo.PanelColor(tier), 0.1f, 0.6f);
        var glow = TierInfo.GlowColor(tier);
        // Lamp states use the same glow factors as the prefab path: 0.35/0.15, 1.0/1.6 and
        // white/4.0.
        var lampOff = Lit(glow * 0.35f, 0.2f, 0.9f, glow * 0.15f);
        var lampOn = Lit(glow, 0.2f, 0.9f, glow * 1.6f);
        var lampBright = Lit(Color.white, 0.2f, 0.9f, glow * 4f);
        var red = Lit(new Color(0.9f, 0.1f, 0.1f), 0.2f, 0.7f, new Color(0.6f, 0.05f, 0.05f));
        var ivory = Lit(new Color(0.85f, 0.87f, 0.9f), 1f, 0.95f);
        var dark = Lit(new Color(0.05f, 0.05f, 0.06f), 0.1f, 0.4f);

        var hoverRenderers = new List<Renderer>();

        // Sockel und Kabinett
        hoverRenderers.Add(Box(root, "Plinth", new Vector3(0f, 0.05f, 0f), new Vector3(0.82f, 0.1f, 0.62f), trim));
        // Only body and trim shells are added to hoverRenderers; panels, tray, buttons and dark
        // parts never light up on hover.
        hoverRenderers.Add(Box(root, "Cabinet", new Vector3(0f, 0.55f, 0f), new Vector3(0.7f, 0.9f, 0.52f), body));
        Box(root, "BellyPanel", new Vector3(0f, 0.5f, 0.262f), new Vector3(0.58f, 0.52f, 0.012f), panel);
        hoverRenderers.Add(Box(root, "TrimLeft", new Vector3(-0.34f, 0.55f, 0.26f), new Vector3(0.04f, 0.9f, 0.03f), trim));
        hoverRenderers.Add(Box(root, "TrimRight", new Vector3(0.34f, 0.55f, 0.26f), new Vector3(0.04f, 0.9f, 0.03f), trim));

        // Ablageschale
        Box(root, "Tray", new Vector3(0f, 0.9f, 0.33f), new Vector3(0.52f, 0.05f, 0.18f), trim);
        Box(root, "TrayLip", new Vector3(0f, 0.945f, 0.415f), new Vector3(0.52f, 0.09f, 0.02f), trim);
        Box(root, "TrayLeft", new Vector3(-0.25f, 0.945f, 0.33f), new Vector3(0.02f, 0.09f, 0.18f), trim);
        Box(root, "TrayRight", new Vector3(0.25f, 0.945f, 0.33f), new Vector3(0.02f, 0.09f, 0.18f), trim);

        // Schalterpult
        hoverRenderers.Add(Box(root, "Deck", new Vector3(0f, 1.02f, 0.29f), new Vector3(0.7f, 0.06f, 0.16f), body));
        Cylinder(root, "ButtonRing", new Vector3(0.2f, 1.055f, 0.29f), Quaternion.identity, new Vector3(0.12f, 0.006f, 0.12f), ivory);
        Cylinder(root, "Button", new Vector3(0.2f, 1.065f, 0.29f), Quaternion.identity, new Vector3(0.09f, 0.012f, 0.09f), red);
        Box(root, "CoinSlot", new Vector3(-0.18f, 1.055f, 0.29f), new Vector3(0.1f, 0.012f, 0.03f), dark);

        // Oberes Kabinett mit Walzenfenster
        hoverRenderers.Add(Box(root, "UpperCabinet", new Vector3(0f, 1.3f, -0.02f), new Vector3(0.72f, 0.6f, 0.48f), body));
        Box(root, "ReelBackdrop", new Vector3(0f, 1.3f, 0.222f), new Vector3(0.62f, 0.36f, 0.006f), panel);
        hoverRenderers.Add(Box(root, "FrameTop", new Vector3(0f, 1.505f, 0.25f), new Vector3(0.66f, 0.05f, 0.06f), trim));
        hoverRenderers.Add(Box(root, "FrameBottom", new Vector3(0f, 1.095f, 0.25f), new Vector3(0.66f, 0.05f, 0.06f), trim));
        hoverRenderers.Add(Box(root, "FrameLeft", new Vector3(-0.32f, 1.3f, 0.25f), new Vector3(0.04f, 0.46f, 0.06f), trim));
        hoverRenderers.Add(Box(root, "FrameRight", new Vector3(0.32f, 1.3f, 0.25f), new Vector3(0.04f, 0.46f, 0.06f), trim));
        // The dividers at x -0.095 and 0.095 sit halfway between the reel centres at -0.19, 0 and
        // 0.19.
        Box(root, "DividerLeft", new Vector3(-0.095f, 1.3f, 0.24f), new Vector3(0.012f, 0.32f, 0.03f), dark);
        Box(root, "DividerRight", new Vector3(0.095f, 1.3f, 0.24f), new Vector3(0.012f, 0.32f, 0.03f), dark);

        // Walzen
        var reels = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            var reel = new GameObject($"Reel{i}");
            reel.transform.SetParent(root.transform, false);
            // Reels are spaced 0.19 apart; with a mesh half-width of 0.08, each is 0.16 wide,
            // leaving 0.03 gaps where the dividers sit.
            reel.transform.localPosition = new Vector3(-0.19f + i * 0.19f, 1.3f, 0.115f);
            reel.AddComponent<MeshFilter>().sharedMesh = ReelMesh;
            var mr = reel.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ReelMaterial;
            // Shadows are off for the reels and the payline, so those parts cast none on the
            // backdrop.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            reels[i] = reel.transform;
        }
        // The payline at z 0.252 lies just in front of the reel surfaces, whose front reaches
        // 0.115 + 0.13 = 0.245.
        Box(root, "Payline", new Vector3(0f, 1.3f, 0.252f), new Vector3(0.6f, 0.006f, 0.004f), red).shadowCastingMode =
            ShadowCastingMode.Off;

        // Anzeige
        Box(root, "DisplayHousing", new Vector3(0f, 1.645f, 0.19f), new Vector3(0.64f, 0.12f, 0.06f), trim);
        Box(root, "DisplayPanel", new Vector3(0f, 1.645f, 0.222f), new Vector3(0.58f, 0.09f, 0.004f), dark);

        // Marquee und Lampen
        hoverRenderers.Add(Box(root, "Marquee", new Vector3(0f, 1.86f, -0.02f), new Vector3(0.84f, 0.3f, 0.42f), trim));
        Box(root, "MarqueePanel", new Vector3(0f, 1.86f, 0.192f), new Vector3(0.74f, 0.22f, 0.006f), panel);
        Box(root, "MarqueeCap", new Vector3(0f, 2.02f, -0.02f), new Vector3(0.88f, 0.04f, 0.46f), body);

        var lamps = new List<Renderer>();
        // Lamp order matters for animations that walk the Lights array: the top row runs left to
        // right (x -0.36 to 0.36 in steps of 0.144), then the bottom row right to left, then the
        // left and right side lamps, 14 in all.
        for (int i = 0; i < 6; i++)
        {
            float x = -0.36f + i * 0.144f;
            lamps.Add(Sphere(root, $"LampTop{i}", new Vector3(x, 1.985f, 0.2f), 0.045f, lampOff));
        }
        for (int i = 0; i < 6; i++)
        {
            float x = 0.36f - i * 0.144f;
            lamps.Add(Sphere(root, $"LampBottom{i}", new Vector3(x, 1.735f, 0.2f), 0.045f, lampOff));
        }
        lamps.Add(Sphere(root, "LampLeft", new Vector3(-0.4f, 1.86f, 0.2f), 0.045f, lampOff));
        lamps.Add(Sphere(root, "LampRight", new Vector3(0.4f, 1.86f, 0.2f), 0.045f, lampOff));

        // Hebel
        Cylinder(root, "LeverHousing", new Vector3(0.39f, 1.35f, 0f), Quaternion.Euler(0f, 0f, 90f),
            new Vector3(0.07f, 0.035f, 0.07f), ivory);
        // An empty pivot at the housing; the arm and knob are its children, so rotating the pivot
        // swings the whole lever.
        var leverGo = new GameObject("LeverPivot");
        leverGo.transform.SetParent(root.transform, false);
        leverGo.transform.localPosition = new Vector3(0.445f, 1.35f, 0f);
        // Starts at the idle angle the SlotMachine class defines, so the lever is at rest before
        // any animation runs.
        leverGo.transform.localRotation = Quaternion.Euler(SlotMachine.LeverIdleAngle, 0f, 0f);
        // Unity's cylinder is 2 units tall, so scale y 0.17 makes the arm 0.34 long, centred at
        // 0.17 so it runs from the pivot up to 0.34, just below the knob at 0.36.
        Cylinder(leverGo, "LeverArm", new Vector3(0f, 0.17f, 0f), Quaternion.identity, new Vector3(0.024f, 0.17f, 0.024f), ivory);
        Sphere(leverGo, "LeverKnob", new Vector3(0f, 0.36f, 0f), 0.1f, red);

        var machine = Attach(root, id, tier, airport, reels, leverGo.transform, lamps.ToArray(), lampOff, lampOn, lampBright,
            hoverRenderers.ToArray(), glow);
        machine.Initialize();
        return machine;
    }

    // --- Primitive ----------

    private static Renderer Box(GameObject parent, string name, Vector3 localPos, Vector3 size, Material material) =>
        Place(GameObject.CreatePrimitive(PrimitiveType.Cube), parent, name, localPos, Quaternion.identity, size, material);

    private static Renderer Cylinder(GameObject parent, string name, Vector3 localPos, Quaternion localRot, Vector3 scale, Material material) =>
        Place(GameObject.CreatePrimitive(PrimitiveType.Cylinder), parent, name, localPos, localRot, scale, material);

    private static Renderer Sphere(GameObject parent, string name, Vector3 localPos, float diameter, Material material) =>
        Place(GameObject.CreatePrimitive(PrimitiveType.Sphere), parent, name, localPos, Quaternion.identity, Vector3.one * diameter, material);

    /// <summary>
    /// Shared helper for all primitive shapes: it positions the object under the parent and returns
    /// its renderer with the given material.
    /// </summary>
    private static Renderer Place(GameObject go, GameObject parent, string name, Vector3 localPos, Quaternion localRot, Vector3 scale, Material material)
    {
        // The primitive's own collider is removed, leaving the single box collider added in Attach
        // as the machine's only one.
        var col = go.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.Destroy(col);
        }
        go.name = name;
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = localRot;
        go.transform.localScale = scale;
        var renderer = go.GetComponent<Renderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    // --- Text ----------

    private static TMP_Text Text(GameObject parent, string name, Vector3 localPos, float widthCm, float heightCm,
        float minSize, float maxSize, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        // Turns the text half a turn around y so it reads from the machine's front side, the +z
        // direction that the panels face.
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // At scale 0.01 one text unit is one centimetre, so a sizeDelta of 70 x 20 gives a box of
        // 0.7 m x 0.2 m.
        go.transform.localScale = Vector3.one * 0.01f;

        try
        {
            var text = go.AddComponent<TextMeshPro>();
            var font = GetFont();
            if (font != null)
            {
                text.font = font;
            }
            text.rectTransform.sizeDelta = new Vector2(widthCm, heightCm);
            text.alignment = TextAlignmentOptions.Center;
            // Auto-sizing shrinks the text from maxSize down to minSize to fit the box; longer
            // text is then truncated.
            text.enableAutoSizing = true;
            text.fontSizeMin = minSize;
            text.fontSizeMax = maxSize;
            text.fontSize = maxSize;
            text.color = color;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Truncate;
            text.characterSpacing = 2f;
            text.text = "";
            return text;
        }
        catch (Exception e)
        {
            SlotLog.Warning($"[Builder] Text '{name}' konnte nicht angelegt werden: {e.Message}");
            // On failure the empty object is removed and callers get null instead of an exception.
            UnityEngine.Object.Destroy(go);
            return null;
        }
    }

    // --- Material ---------

    private static Shader LitShader
    {
        get
        {
            if (_litShader != null)
            {
                return _litShader;
            }
            // Tries URP Lit, then Simple Lit, then Unlit, then built-in Standard, and caches the
            // first shader found; a null result is not cached, so the search runs again on the
            // next access.
            _litShader = Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Standard");
            SlotLog.Debug($"[Builder] Shader: {(_litShader != null ? _litShader.name : "keiner")}");
            return _litShader;
        }
    }

    /// <summary>
    /// Erzeugt ein Lit-Material mit Farbe, Metallic und Glaette; optional mit Emission.
    /// </summary>
    public static Material Lit(Color color, float metallic, float smoothness, Color? emission = null)
    {
        // Colour and smoothness are each written under both URP and built-in property names, so
        // the material looks the same whichever shader LitShader found.
        var m = new Material(LitShader);
        m.SetColor("_BaseColor", color);
        m.SetColor("_Color", color);
        m.SetFloat("_Metallic", metallic);
        m.SetFloat("_Smoothness", smoothness);
        m.SetFloat("_Glossiness", smoothness);
        if (emission != null)
        {
            m.EnableKeyword("_EMISSION");
            // Emission is marked as realtime emissive for global illumination only when an
            // emission colour is passed.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            m.SetColor("_EmissionColor", emission.Value);
        }
        return m;
    }

    private static Material ReelMaterial
    {
        get
        {
            if (_reelMaterial != null)
            {
                return _reelMaterial;
            }
            // Built once and shared by every procedural reel, so changing this material changes
            // all of them.
            _reelMaterial = Lit(Color.white, 0f, 0.35f);
            // _Cull 0 disables face culling, making the reel surface visible from both sides.
            _reelMaterial.SetInt("_Cull", 0);
            _reelMaterial.SetTexture("_BaseMap", SlotTextures.ReelStrip);
            _reelMaterial.SetTexture("_MainTex", SlotTextures.ReelStrip);
            _reelMaterial.mainTexture = SlotTextures.ReelStrip;
            return _reelMaterial;
        }
    }

    /// <summary>
    /// Walzenzylinder um die x-Achse; die UV-Koordinate v laeuft einmal um den Umfang.
    /// </summary>
    private static Mesh ReelMesh
    {
        get
        {
            if (_reelMesh != null)
            {
                return _reelMesh;
            }
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // Half-width along x: the mesh spans -0.08 to 0.08, 0.16 in total.
            float width = 0.08f;
            // The loop runs 73 times, not 72: the last ring repeats the first position so the seam
            // gets separate UVs (v 0 and 1) instead of wrapping. That makes 146 vertices and 144
            // triangles.
            for (int i = 0; i <= ReelSegments; i++)
            {
                float v = i / (float)ReelSegments;
                float a = v * Mathf.PI * 2f;
                // The normal points outward from the x axis; for i = 18, a is 90 degrees, so the
                // vertex sits at (±0.08, 0, 0.13) facing +z, with v = 0.75.
                var n = new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a));
                verts.Add(new Vector3(-width, n.y * ReelRadius, n.z * ReelRadius));
                verts.Add(new Vector3(width, n.y * ReelRadius, n.z * ReelRadius));
                normals.Add(n);
                normals.Add(n);
                // u is 1 on the -x edge and 0 on the +x edge; v counts down from 1 as the angle
                // grows, so the strip texture wraps once around the reel.
                uv.Add(new Vector2(1f, 1f - v));
                uv.Add(new Vector2(0f, 1f - v));
                if (i < ReelSegments)
                {
                    int b = i * 2;
                    // Each segment joins ring i (vertices b, b+1) to ring i+1 (b+2, b+3) with two
                    // triangles.
                    tris.Add(b + 0); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                }
            }
            var mesh = new Mesh();
            mesh.name = "PeakSlots_Reel";
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            _reelMesh = mesh;
            return mesh;
        }
    }

    public static TMP_FontAsset GetFont()
    {
        // A failed search leaves _fontSearched false, so the next call searches again; only a
        // found font ends the searching.
        if (_font != null || _fontSearched)
        {
            return _font;
        }
        try
        {
            // Searches every TMP font asset Unity has loaded, including ones not used in the
            // scene.
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            TMP_FontAsset fallback = null;
            foreach (var f in fonts)
            {
                if (f == null)
                {
                    continue;
                }
                var name = f.name.ToLowerInvariant();
                // A name containing "daruma" is taken at once; otherwise the first font whose name
                // has no "icon", "emoji" or "sprite" is kept as fallback.
                if (name.Contains("daruma"))
                {
                    _font = f;
                    break;
                }
                if (fallback == null && !name.Contains("icon") && !name.Contains("emoji") && !name.Contains("sprite"))
                {
                    fallback = f;
                }
            }
            if (_font == null)
            {
                _font = fallback;
            }
            if (_font != null)
            {
                _fontSearched = true;
                SlotLog.Debug($"[Builder] Font: {_font.name}");
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged and swallowed, so callers get null or a previously found font
            // rather than an error.
            SlotLog.Warning($"[Builder] Font-Suche fehlgeschlagen: {e.Message}");
        }
        return _font;
    }
}
