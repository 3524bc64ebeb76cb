using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using SlotMachines.Localization;
using SlotMachines.Net;
using TMPro;
using UnityEngine;
using Zorro.Core;

namespace SlotMachines.Machines
{
    /// <summary>
    /// Ein Spielautomat. Der Hebel wird mit einer kurzen gehaltenen Interaktion gezogen. Der Dreh
    /// läuft lokal und wird an alle anderen Spieler gespiegelt. Nur der Ziehende rechnet die
    /// Belohnung oder den Fluch ab.
    /// </summary>
    public class SlotMachine : MonoBehaviour, IInteractibleConstant
    {
        /// <summary>Registry der Automaten auf diesem Client, nach Id.</summary>
        public static readonly Dictionary<int, SlotMachine> Registry = new Dictionary<int, SlotMachine>();

        public enum MachineState { Idle, Spinning, Cooldown }

        public const float LeverIdleAngle = -12f;
        public const float LeverPulledAngle = 72f;
        private const float CastSeconds = 0.7f;
        private const float CooldownSeconds = 2.5f;
        private const float MessageHoldSeconds = 7f;

        /// <summary>Farbe, zu der der Scheinwerfer beim Fluch flackert.</summary>
        private static readonly Color CurseLight = new Color(0.6f, 0.15f, 0.9f);

        public int Id;
        public MachineTier Tier;
        public bool IsAirport;

        public Transform[] Reels;
        public Transform LeverPivot;
        public Renderer[] Lights;
        public Material LightOff;
        public Material LightOn;
        public Material LightBright;
        public TMP_Text TitleText;
        public TMP_Text MessageText;
        public TMP_Text PriceText;
        public AudioSource Audio;
        public AudioSource LoopAudio;
        public AudioSource AmbientAudio;   // Lockmelodie — zeitverschoben

        private const float AmbientVolume = 0.1f;  // unter den Dreh-Schleifen
        private const float SpinVolume = 0.3f;     // weit unter den Effekten

        // Grundlautstärke der Einzel-Effekte; der Lautstärkeregler skaliert sie zusätzlich.
        private const float OneShotVolume = 0.5f;

        private bool _audioRouted;

        public Renderer[] HoverRenderers;
        public Color HoverGlow;

        public ParticleSystem FxCoins;       // Goldmünzen — Treffer
        public ParticleSystem FxSparkle;     // glitzernde Sterne — Heilung/Buff
        public ParticleSystem FxCurse;       // lila Rauch + Funken — Fluch
        public ParticleSystem FxCoinRain;    // Goldmünzen-REGEN — Jackpot (eigener, breiter Partikel)
        public ParticleSystem FxConfetti;    // Konfetti — Jackpot / großer Gewinn
        public ParticleSystem FxRays;        // strahlende Lichtstrahlen — Jackpot
        public ParticleSystem FxLose;        // traurige Wolke/Farbtupfer — Niete
        public ParticleSystem FxLeverSpark; // Funken am Hebel beim Ziehen
        public ParticleSystem[] FxReelStop;  // Rauch + Zischen beim Anhalten je Walze

        public Light MarqueeLight;           // Scheinwerfer der Schriftzeile

        /// <summary>Grundhelligkeit des Scheinwerfers; das Lichtmuster skaliert diesen Wert.</summary>
        private float _marqueeLightBase = 1.5f;
        /// <summary>Ziel-Hebelstellung aktuell.</summary>
        private float _leverTarget = LeverIdleAngle;

        private float _leverAngle = LeverIdleAngle;
        private readonly float[] _reelAngles = new float[3];
        private Color _marqueeLightColor = Color.white;   // Grundfarbe des Scheinwerfers

        // ------------------------------------------------------------------

        public MachineState State { get; private set; } = MachineState.Idle;

        public bool holdOnFinish => false;

        private float _cooldownUntil;
        private float _messageUntil;
        private float _lightClock;
        private int _lightMode;
        private MaterialPropertyBlock _hoverBlock;
        private bool _hovered;
        private Coroutine _spin;

        // ------------------------------------------------------------------
        // Aufbau
        // ------------------------------------------------------------------

        /// <summary>Wird vom Aufbau nach dem Anhängen aufgerufen.</summary>
        public void Initialize()
        {
            // A second machine with the same Id replaces the first entry.
            Registry[Id] = this;
            _hoverBlock = new MaterialPropertyBlock();

            // Walzen zufällig im Bereitschaftszustand einrasten lassen.
            for (int i = 0; i < 3; i++)
            {
                // The integer Random.Range excludes its upper bound, giving symbols 0 to 8, which
                // matches the nine slots in AngleForSymbol.
                _reelAngles[i] = AngleForSymbol((SlotSymbol)UnityEngine.Random.Range(0, 9));
                ApplyReelAngle(i);
            }

            RefreshTexts();
            // Unsubscribed in OnDestroy, so destroyed machines do not receive language changes.
            Loc.LanguageChanged += RefreshTexts;

            // Lockmelodie läuft stets, zeitversetzt je Maschine und leise. Beim Ziehen weicht sie
            // dem Dreh-Geräusch.
            if (AmbientAudio != null)
            {
                try
                {
                    AmbientAudio.clip = SlotAudio.Attract;
                    // A random start offset keeps machines from playing the tune in unison.
                    AmbientAudio.time = UnityEngine.Random.Range(0f, 5.9f);
                    AmbientAudio.Play();
                }
                catch (Exception ex) { SlotLog.Debug("[Audio] Lockmelodie: " + ex.Message); }
            }

            if (MarqueeLight != null)
            {
                // Take the base from the scene's light so the pattern scales the configured
                // intensity and colour, not the defaults.
                _marqueeLightBase = MarqueeLight.intensity;
                _marqueeLightColor = MarqueeLight.color;
            }
        }

        /// <summary>Sparkle-Farbe setzen (verschiedene Farben für Heilung/Stamina/Speed/Levitation) und abspielen.</summary>
        private void PlaySparkle(Color a, Color b)
        {
            if (FxSparkle == null) return;
            try
            {
                var main = FxSparkle.main;
                // startColor is set through the main module. Failures are only logged, and the
                // effect plays with its previous colours.
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            }
            catch (Exception ex) { SlotLog.Debug("[Fx] Sparkle-Farbe: " + ex.Message); }
            PlayFx(FxSparkle);
        }

        /// <summary>Spielt ein Partikelsystem samt Unter-Systemen ab.</summary>
        private void PlayFx(ParticleSystem fx)
        {
            if (fx == null) return;
            try { fx.Play(true); }
            catch (Exception ex) { SlotLog.Debug("[Fx] " + fx.name + ": " + ex.Message); }
        }

        /// <summary>Spielt zum Ergebnis passende Partikeleffekte (richtiger Effekt zum Ergebnis).</summary>
        private void PlayOutcomeFx(SlotOutcome outcome)
        {
            switch (outcome)
            {
                case SlotOutcome.Jackpot:
                    PlayFx(FxCoins); PlayFx(FxCoinRain); PlayFx(FxConfetti); PlayFx(FxRays);
                    PlaySparkle(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.7f, 0.2f));
                    break;
                case SlotOutcome.BigWin:
                    PlayFx(FxCoins); PlayFx(FxConfetti); break;
                case SlotOutcome.Win:
                case SlotOutcome.SmallWin:
                    PlayFx(FxCoins); break;
                case SlotOutcome.Blank:
                    PlayFx(FxLose); break;   // traurige Wolke

                case SlotOutcome.Heal:
                    PlaySparkle(new Color(0.5f, 1f, 0.5f), new Color(0.2f, 0.9f, 0.4f)); break;
                case SlotOutcome.BuffStamina:
                case SlotOutcome.BuffBonusStamina:
                    PlaySparkle(new Color(1f, 0.95f, 0.5f), new Color(1f, 0.75f, 0.2f)); break;
                case SlotOutcome.BuffSpeed:
                    PlaySparkle(new Color(0.6f, 0.95f, 1f), new Color(0.2f, 0.7f, 1f)); break;
                case SlotOutcome.BuffLowGravity:
                    PlaySparkle(new Color(0.9f, 0.7f, 1f), new Color(0.7f, 0.4f, 1f)); break;

                case SlotOutcome.Curse:
                case SlotOutcome.BigCurse:
                case SlotOutcome.Poison:
                case SlotOutcome.Drowsy:
                case SlotOutcome.Blind:
                case SlotOutcome.Chaos:
                case SlotOutcome.Skeleton:
                case SlotOutcome.Death:
                    PlayFx(FxCurse); break;
            }
        }

        private void OnDestroy()
        {
            // Without this the static event would keep calling RefreshTexts on a destroyed object.
            Loc.LanguageChanged -= RefreshTexts;
            // Remove the entry only if it still points to this machine, so a newer machine with
            // the same Id stays registered.
            if (Registry.TryGetValue(Id, out var m) && m == this)
            {
                Registry.Remove(Id);
            }
        }

        /// <summary>Texte nach Sprache setzen.</summary>
        public void RefreshTexts()
        {
            if (TitleText != null) TitleText.text = Loc.T(TierInfo.NameKey(Tier));
            int pct = TierInfo.PricePercent(Tier);
            if (PriceText != null)
                PriceText.text = IsAirport ? Loc.T("screen.price.airport", pct) : Loc.T("screen.price", pct);
            // Do not overwrite a result or spinning message that is still within its hold time.
            if (State == MachineState.Idle && Time.time >= _messageUntil && MessageText != null)
                MessageText.text = Loc.T("screen.idle");
        }

        // ------------------------------------------------------------------
        // Laufzeit
        // ------------------------------------------------------------------

        private void Update()
        {
            // This is an exponential approach to the target. Lerp clamps t, so at frame times
            // above 1/12 s the lever jumps straight to the target.
            _leverAngle = Mathf.Lerp(_leverAngle, _leverTarget, Time.deltaTime * 12f);
            if (LeverPivot != null)
            {
                LeverPivot.localRotation = Quaternion.Euler(_leverAngle, 0f, 0f);
            }

            UpdateLights();

            // Lautstärkeregler wirken auf alle Geräusche dieser Maschine.
            if (!_audioRouted && SlotAudio.SfxGroup != null)
            {
                SlotAudio.Route(Audio);
                SlotAudio.Route(LoopAudio);
                SlotAudio.Route(AmbientAudio);
                _audioRouted = true;
            }
            if (AmbientAudio != null)
            {
                // The ambient tune is audible only when idle and no result message is pending.
                // _messageUntil goes back to 0 only when the hold expires. Fading at 0.5 per
                // second takes the tune from 0.1 to 0 in 0.2 s.
                float target = (State == MachineState.Idle && _messageUntil <= 0)
                    ? AmbientVolume * SlotAudio.AttractVolume
                    : 0f;                                       // während des Ziehens weicht sie dem Reel-Loop
                AmbientAudio.volume = Mathf.MoveTowards(AmbientAudio.volume, target, Time.deltaTime * 0.5f);
            }

            if (State == MachineState.Cooldown && Time.time >= _cooldownUntil)
            {
                State = MachineState.Idle;
            }
            // Ergebnisnachricht endet nach der Zeit und kehrt zum Standard zurück.
            if (State == MachineState.Idle && _messageUntil > 0 && Time.time >= _messageUntil)
            {
                _messageUntil = 0;
                _lightMode = 0;
                if (MessageText != null) MessageText.text = Loc.T("screen.idle");
            }
        }

        /// <summary>Lichtrhythmus der Schriftzeile je Zustand: Standard, Spielen, Knaller, Fluch.</summary>
        private void UpdateLights()
        {
            if (Lights == null || Lights.Length == 0) return;
            _lightClock += Time.deltaTime;

            // Helligkeitsmuster.
            float light;
            switch (_lightMode)
            {
                case 1:  // Knaller: schnelles blendendes Blinken
                    light = 1.6f + 0.8f * Mathf.Abs(Mathf.Sin(_lightClock * 12f));
                    break;
                case 2:  // Fluch: unruhiges Flackern
                    light = 0.6f + 0.5f * Mathf.PerlinNoise(_lightClock * 9f, 0.3f);
                    break;
                case 3:  // Niete: gedimmt
                    light = 0.2f;
                    break;
                default: // Standard
                    light = 1f + 0.08f * Mathf.Sin(_lightClock * 3f);
                    break;
            }

            // Der Scheinwerfer folgt dem Helligkeitsmuster; bei Knaller/Fluch wechselt er zusätzlich die Farbe.
            if (MarqueeLight != null)
            {
                MarqueeLight.intensity = _marqueeLightBase * light;
                MarqueeLight.color = _lightMode == 1
                    ? Color.Lerp(_marqueeLightColor, Color.white, 0.5f + 0.5f * Mathf.Sin(_lightClock * 12f))
                    : (_lightMode == 2
                        ? Color.Lerp(_marqueeLightColor, CurseLight, 0.6f + 0.4f * Mathf.PerlinNoise(_lightClock * 7f, 0.7f))
                        : _marqueeLightColor);
            }

            switch (_lightMode)
            {
                case 1: // Knaller: harsches Aufblitzen aller Lampen
                    // The toggle happens 8 times per second, which gives 4 flashes per second.
                    bool flash = (Mathf.FloorToInt(_lightClock * 8f) % 2) == 0;
                    foreach (var r in Lights) r.sharedMaterial = flash ? LightBright : LightOff;
                    break;

                case 2: // Fluch: hektisches Blinken
                    int fc = Mathf.FloorToInt(_lightClock * 14f);
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        // fc is never negative, so the remainder is in 0..6. About 3 of 7 steps
                        // are lit per lamp, with a different phase for each lamp index.
                        bool on = ((fc * 31 + i * 17) % 7) < 3;
                        Lights[i].sharedMaterial = on ? LightOn : LightOff;
                    }
                    break;

                case 3: // Niete: alles aus
                    foreach (var r in Lights) r.sharedMaterial = LightOff;
                    break;

                default: // Standard / Spielen: Lauflicht
                    float speed = State == MachineState.Spinning ? 18f : 5f;
                    int c = Mathf.FloorToInt(_lightClock * speed);
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        // Every third lamp is lit and the pattern shifts by one lamp per step: 18
                        // steps per second while spinning, 5 otherwise.
                        bool on = ((i + c) % 3) == 0;
                        Lights[i].sharedMaterial = on ? LightOn : LightOff;
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Walzen
        // ------------------------------------------------------------------

        /// <summary>Rotationswinkel einer Walze, die dieses Symbol zeigt.</summary>
        private static float AngleForSymbol(SlotSymbol symbol)
        {
            float step = 360f / 9f;
            // Nine equal slots of 40 degrees each; the angle aims at the middle of the slot.
            // Symbol 0 gives a = 340 and 90 - 340 = -250, which wraps to 110. Symbol 1 gives 150,
            // and symbol 8 gives 70. Each higher symbol adds 40 degrees.
            float a = 360f - ((byte)symbol + 0.5f) * step;   // Mitte des Slots zeigen
            return Mathf.Repeat(90f - a, 360f);
        }

        private void ApplyReelAngle(int i)
        {
            if (Reels == null || Reels[i] == null) return;
            Reels[i].localRotation = Quaternion.Euler(_reelAngles[i], 0f, 0f);
        }

        // ------------------------------------------------------------------
        // Ziehen
        // ------------------------------------------------------------------

        /// <summary>Lokales Ziehen: Ergebnis ziehen, an alle senden und selbst abspielen.</summary>
        private void BeginLocalSpin(Character interactor)
        {
            // Ergebnis lokal ziehen, dann an alle übertragen. Eigener RNG für jeden Zug.
            var rng = new System.Random(Environment.TickCount * 397 ^ Id ^ (int)(Time.realtimeSinceStartup * 1000f));
            SlotOutcome outcome = OutcomeTable.Roll(Tier, rng);
            SlotSymbol[] symbols = OutcomeTable.SymbolsFor(outcome, rng);

            // -1 when there is no local player.
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            string name = SafeLocalName();
            SlotLog.Info($"[Spin] Maschine {Id} ({Tier}): {outcome} [{symbols[0]}, {symbols[1]}, {symbols[2]}] von {name}");

            // Other clients get the finished result and only replay it. The roll happens here, on
            // the puller's client.
            SlotNet.SendSpin(Id, outcome, symbols, name);

            // Szene lokal abspielen; dieser Client rechnet ab.
            PlaySpin(outcome, symbols, actor, localSpinner: true, spinnerName: name);
        }

        /// <summary>Spielername fehlersicher holen.</summary>
        private static string SafeLocalName()
        {
            try
            {
                string name = PhotonNetwork.LocalPlayer?.NickName;
                // Names are cut to 16 characters. An empty or failing lookup falls back to the
                // default name.
                if (!string.IsNullOrWhiteSpace(name)) return name.Length > 16 ? name.Substring(0, 16) : name;
            }
            catch { }
            return "SCOUT";
        }

        /// <summary>
        /// Spielt einen Dreh ab. Bei <paramref name="localSpinner"/> rechnet der Aufrufer die
        /// Belohnung aus; spiegelnde Clients zeigen nur die Szene.
        /// </summary>
        public void PlaySpin(SlotOutcome outcome, SlotSymbol[] symbols, int actorNumber, bool localSpinner, string spinnerName)
        {
            // SpinRoutine reads symbols 0 to 2, so shorter arrays are ignored.
            if (symbols == null || symbols.Length < 3) return;

            // The replaced routine never reaches its end. Its price is already paid, but its
            // outcome is never applied. State stays Spinning, and the new spin starts from the
            // reels' current, mid-turn angles.
            if (State == MachineState.Spinning)
            {
                // Ein neuer Dreh verdrängt die laufende Animation; deren Ergebnis wird nicht mehr angewendet.
                if (_spin != null) StopCoroutine(_spin);
                SlotLog.Debug($"[Spin] Maschine {Id}: laufender Dreh wurde durch einen neuen ersetzt.");
            }

            _spin = StartCoroutine(SpinRoutine(outcome, symbols, localSpinner, spinnerName));
        }

        private IEnumerator SpinRoutine(SlotOutcome outcome, SlotSymbol[] symbols, bool localSpinner, string spinnerName)
        {
            State = MachineState.Spinning;
            _lightMode = 0;
            // MaxValue blocks the idle text in RefreshTexts and keeps the ambient tune muted until
            // the result's hold time has run out.
            _messageUntil = float.MaxValue;
            if (MessageText != null) MessageText.text = Loc.T("screen.spinning", spinnerName.ToUpperInvariant());

            // Abbuchung sofort (der Zug ist gültig) — egal wie die Maschine ausgeht.
            if (localSpinner)
            {
                // Only the pulling client pays. A failure is logged and the spin animation still
                // runs.
                try { RewardService.PayPrice(this); }
                catch (Exception ex) { SlotLog.Error($"[Spin] Preis konnte nicht abgebucht werden: {ex}"); }
            }

            // Hebel ziehen und zurückschnellen.
            _leverTarget = LeverPulledAngle;
            Play(SlotAudio.Lever, 1.0f);
            PlayFx(FxLeverSpark);
            // The lever stays pulled for 0.35 s before it springs back.
            yield return new WaitForSeconds(0.35f);
            _leverTarget = LeverIdleAngle;

            if (LoopAudio != null)
            {
                LoopAudio.clip = SlotAudio.Spin;
                // The loop volume is set directly here and is not reduced by OneShotVolume.
                LoopAudio.volume = SpinVolume * SlotAudio.Volume;   // unter den Klong-Effekten
                LoopAudio.Play();
            }

            // Alle Walzen drehen gleichzeitig und rasten von links nach rechts nacheinander ein.
            float[] start = new float[3], total = new float[3], duration = new float[3];
            for (int i = 0; i < 3; i++)
            {
                start[i] = _reelAngles[i];
                // delta is the forward distance from the current angle to the target, in [0, 360).
                // The extra turns are whole multiples of 360, so the reel still ends on the target
                // symbol. Reels get 4, 6 and 8 extra turns and last 1.6 s, 2.3 s and 3.0 s, so
                // they stop left to right.
                float delta = Mathf.Repeat(AngleForSymbol(symbols[i]) - start[i], 360f);
                total[i] = delta + 360f * (4 + i * 2); // mehrere volle Drehungen
                duration[i] = 1.6f + i * 0.7f;
            }
            bool[] stopped = new bool[3];

            float t = 0f;
            // The loop runs until the slowest reel is done. The first two reels stay clamped at lt
            // = 1 and stay on their symbol.
            while (t < duration[2])
            {
                t += Time.deltaTime;
                for (int i = 0; i < 3; i++)
                {
                    float lt = Mathf.Clamp01(t / duration[i]);
                    // Cubic ease-out: fast at first, slowing to zero speed at lt = 1, where eased
                    // is exactly 1.
                    float eased = 1f - Mathf.Pow(1f - lt, 3f);   // verzögert auslaufen
                    float wobble = lt < 1f ? Mathf.Sin(lt * Mathf.PI) * 0f : 0f;
                    _reelAngles[i] = Mathf.Repeat(start[i] + total[i] * eased + wobble, 360f);
                    ApplyReelAngle(i);

                    // The stopped flag makes the stop sound and effect fire once per reel, not on
                    // every later frame.
                    if (!stopped[i] && lt >= 1f)
                    {
                        stopped[i] = true;
                        Play(SlotAudio.Stop, 0.9f);
                        // Einrast-Effekt: Rauch/Zischen an der eingerasteten Walze.
                        if (FxReelStop != null && i < FxReelStop.Length) PlayFx(FxReelStop[i]);
                        // Dreh-Schleife mit dem letzten Stopp beenden, vorher tiefer stimmen.
                        if (LoopAudio != null && i == 2) LoopAudio.Stop();
                        else if (LoopAudio != null) LoopAudio.pitch = 1f - 0.12f * (i + 1);
                    }
                }
                yield return null;
            }
            // Snap to the exact target angle to remove any rounding drift from the eased sum.
            for (int i = 0; i < 3; i++)
            {
                _reelAngles[i] = AngleForSymbol(symbols[i]);
                ApplyReelAngle(i);
            }
            if (LoopAudio != null)
            {
                LoopAudio.Stop();
                // Reset the pitch so the next spin's loop starts at normal pitch.
                LoopAudio.pitch = 1f;
            }

            // Short pause between the last reel stopping and the result appearing.
            yield return new WaitForSeconds(0.35f);

            // Ergebnis zeigen.
            if (MessageText != null) MessageText.text = Loc.T(OutcomeTable.MessageKey(outcome));
            PlayResultSound(outcome);
            PlayOutcomeFx(outcome);

            // Licht: Knaller bei Gutem, Fluch bei Schlechtem, sonst Standard.
            _lightMode = OutcomeTable.IsGood(outcome) ? 1 : OutcomeTable.IsBad(outcome) ? 2 : 0;
            // Jackpot always gets the bright flash pattern, whatever IsGood and IsBad return.
            if (outcome == SlotOutcome.Jackpot) _lightMode = 1;

            // Belohnung/Fluch — lokal, weil der Ziehende selbst der Getroffene ist.
            if (localSpinner)
            {
                // Mirroring clients skip this, so the reward or curse is applied once, on the
                // puller's client.
                try { RewardService.ApplyOutcome(this, outcome); }
                catch (Exception ex) { SlotLog.Error($"[Spin] Ergebnis konnte nicht angewendet werden: {ex}"); }
            }

            // The machine can be pulled again after 2.5 s, but the result text and lights stay
            // until the 7 s hold ends.
            State = MachineState.Cooldown;
            _cooldownUntil = Time.time + CooldownSeconds;
            _messageUntil = Time.time + MessageHoldSeconds;
            _spin = null;
        }

        private void PlayResultSound(SlotOutcome outcome)
        {
            switch (outcome)
            {
                case SlotOutcome.Jackpot: Play(SlotAudio.Jackpot); break;
                case SlotOutcome.Win:
                case SlotOutcome.BigWin:
                    Play(SlotAudio.Win); Play(SlotAudio.Coin, 0.8f); break;
                case SlotOutcome.SmallWin:
                    Play(SlotAudio.Coin, 1.0f); break;
                case SlotOutcome.Heal:
                case SlotOutcome.BuffStamina:
                case SlotOutcome.BuffSpeed:
                case SlotOutcome.BuffLowGravity:
                case SlotOutcome.BuffBonusStamina:
                    Play(SlotAudio.Win, 0.8f); break;
                case SlotOutcome.Death: Play(SlotAudio.Death); break;
                case SlotOutcome.Curse:
                case SlotOutcome.BigCurse:
                case SlotOutcome.Poison:
                case SlotOutcome.Drowsy:
                case SlotOutcome.Blind:
                case SlotOutcome.Chaos:
                case SlotOutcome.Skeleton:
                    Play(SlotAudio.Curse); break;
                default:
                    Play(SlotAudio.Lose); break;
            }
        }

        private void Play(AudioClip clip, float volume = 1f)
        {
            if (Audio == null || clip == null) return;
            // Final volume is, for example, 0.9 * 0.5 * SlotAudio.Volume for a reel stop.
            Audio.PlayOneShot(clip, volume * OneShotVolume * SlotAudio.Volume);
        }

        // ------------------------------------------------------------------
        // Punkte für Belohnungen
        // ------------------------------------------------------------------

        /// <summary>Wohin Belohnungen fallen: vor der Maschine, je Index leicht versetzt.</summary>
        public Vector3 PayoutPoint(int index = 0)
        {
            // Abwechselnd links/rechts versetzt und etwas höher gestapelt.
            Vector3 off = new Vector3((index % 2 == 0 ? -1 : 1) * 0.16f * ((index + 1) / 2), 0.03f * index, 0f);
            return transform.TransformPoint(new Vector3(0f, 1.15f, 0.55f) + off);
        }

        /// <summary>Blickrichtung nach außen (für aufspringende Gegenstände).</summary>
        public Vector3 PayoutForward => transform.forward;

        // ------------------------------------------------------------------
        // Interaktion
        // ------------------------------------------------------------------

        public bool IsInteractible(Character interactor)
        {
            // Only the local character can pull, and only while the machine is idle.
            if (interactor == null || !interactor.IsLocal) return false;
            if (State != MachineState.Idle) return false;
            if (interactor.data == null || interactor.data.dead || interactor.data.fullyPassedOut) return false;
            return true;
        }

        /// <summary>
        /// The spin starts in Interact_CastFinished, not here.
        /// </summary>
        public void Interact(Character interactor) { }

        public void HoverEnter() { SetHover(true); }
        public void HoverExit() { SetHover(false); }

        private void SetHover(bool on)
        {
            // Skip when the hover state is unchanged, so the property block is not set again every
            // frame. Null renderers are skipped below.
            if (_hovered == on || HoverRenderers == null) return;
            _hovered = on;
            if (_hoverBlock == null) _hoverBlock = new MaterialPropertyBlock();
            // Glühen beim Anvisieren.
            _hoverBlock.SetColor("_EmissionColor", on ? HoverGlow * 0.35f : Color.black);
            _hoverBlock.SetFloat("_Interactable", on ? 1f : 0f);
            foreach (var r in HoverRenderers)
            {
                if (r != null) r.SetPropertyBlock(_hoverBlock);
            }
        }

        // ----- IInteractible / IInteractibleConstant -----

        public Vector3 Center() => transform.TransformPoint(new Vector3(0f, 1.3f, 0.2f));
        public Transform GetTransform() => transform;

        public string GetInteractionText()
        {
            if (State == MachineState.Spinning) return Loc.T("interact.busy");
            if (State == MachineState.Cooldown) return Loc.T("interact.cooldown");
            int pct = TierInfo.PricePercent(Tier);
            return IsAirport
                ? Loc.T("interact.spin.airport", pct)
                : Loc.T("interact.spin", pct);
        }

        public string GetName() => Loc.T(TierInfo.NameKey(Tier));

        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);

        public float GetInteractTime(Character interactor) => CastSeconds;   // kurzer Zug-Moment; das Ergebnis bleibt ein Überraschungsmoment

        public void Interact_CastFinished(Character interactor)
        {
            // Checked again because the state can change during the 0.7 s hold, for example when a
            // mirrored spin arrives.
            if (interactor == null || !interactor.IsLocal) return;
            if (State != MachineState.Idle) return;
            BeginLocalSpin(interactor);   // Ergebnis ziehen und ausspielen
        }

        public void CancelCast(Character interactor) { /* nichts zu tun */ }
        public void ReleaseInteract(Character interactor) { }
    }
}
