/*
 * Drives Razer Chroma lighting for the game through the Colore SDK: hotkey colours, per-hero
 * ultimate cooldown keys, and short flashes tied to game events. The constructor and the
 * RazerSupportChanged callback bring up the SDK and an EffectManager lazily. Init supplies the
 * controller, after which InternalInit subscribes once, guarded by eventsAdded, to campaign, user
 * and option events. Each frame, Update repaints hotkeys into the RazerKeyboardManager layers,
 * then advances the EffectManager and the keyboard. Event handlers put temporary effects on the
 * top layer and clear them from completion callbacks, while DeInit undoes the subscriptions and
 * blanks the devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corale.Colore.Core;
using Corale.Colore.Razer.Keyboard;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Utilities;
using Color = Corale.Colore.Core.Color;
using Key = Corale.Colore.Razer.Keyboard.Key;
using Math = System.Math;

// ReSharper disable AccessToStaticMemberViaDerivedType
// ReSharper disable CheckNamespace

// ReSharper disable RedundantDelegateCreation

namespace CrusadersGame.Razer
{
    public class RazerManager
    {
        /// <summary>
        /// Static, so it is shared across instances; it is set when the SDK is missing or
        /// initialization throws, after which every entry point returns early and
        /// ShowInSettingsPanel reports false.
        /// </summary>
        private static bool neverRun = false;
        /// <summary>
        /// Also static; it becomes true as soon as any instance is constructed, so the settings
        /// option shows whenever SDK startup did not fail.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Keeps the handlers from being subscribed twice when support is toggled off and on
        /// repeatedly.
        /// </summary>
        private bool eventsAdded = false;
        private CrusadersGameController controller;
        /// <summary>
        /// Both update flags are set true only by InternalInit after the SDK and effectManager
        /// exist, so Update can use effectManager whenever shouldUpdateEffects is true; DeInit and
        /// GameReset turn them off.
        /// </summary>
        private bool shouldUpdateEffects;
        private bool shouldUpdateHotkeys;
        private EffectManager effectManager;
        private bool chromaAndEffectsInitialized;
        /// <summary>
        /// Remembers the ultimate whose effect is showing, so AttackEnded clears effects only for
        /// that same attack.
        /// </summary>
        private AttackDef currentAttack;

        /// <summary>
        /// Painted blue on the base layer once per InternalInit, not every frame.
        /// </summary>
        private readonly List<Key> hotKeys = new List<Key> {
            Key.Escape, Key.J, Key.I, Key.M, Key.S, Key.A, Key.C, Key.O, Key.H, Key.B, Key.R,
            Key.Left, Key.Right,
        };

        private readonly List<Key> upgradeKeys = new List<Key> { Key.LeftAlt, Key.RightAlt, Key.LeftControl, Key.RightControl, Key.LeftShift, Key.RightShift };
        private RazerKeyboardManager keyboardManager = new RazerKeyboardManager();

        /// <summary>
        /// The support-changed callback is installed before the support check, so enabling support
        /// later still reaches InternalInit even though the SDK was never started here.
        /// </summary>
        public RazerManager()
        {
            started = true;
            GameSettings.RazerSupportChanged = () => {
                if(GameSettings.RazerSupport)
                    InternalInit();
                else
                    DeInit();
            };
            if (!GameSettings.RazerSupport)
                return;

            InitializeChromaAndEffects();
        }

        public static bool ShowInSettingsPanel { get { return !neverRun && started; } }

        /// <summary>
        /// Sets neverRun, which disables the manager for good, only when the SDK is unavailable or
        /// startup throws; if Initialize just leaves Initialized false, it returns without setting
        /// either flag, so a later InternalInit tries again.
        /// </summary>
        private void InitializeChromaAndEffects()
        {
            try
            {
                if (!Corale.Colore.Core.Chroma.SdkAvailable)
                {
                    neverRun = true;
                    return;
                }
                Corale.Colore.Core.Chroma.Instance.Initialize();
                if (!Corale.Colore.Core.Chroma.Instance.Initialized)
                    return;
            }
            catch (Exception)
            {
                neverRun = true;
                return;
            }
            // initialize effects
            var breatheEffect = RazerEffects.Breathe(new Color(.2f, 0, 0), new Color(1f, 0, 0), 2, float.MaxValue, null);
            effectManager = new EffectManager(keyboardManager, breatheEffect);

            // Set last, so a failed attempt leaves effectManager null and this flag false.
            chromaAndEffectsInitialized = true;
        }

        public void Init(CrusadersGameController controller)
        {
            this.controller = controller;
            InternalInit();
        }

        /// <summary>
        /// Reached from Init and from the support-changed callback. Before Init the controller is
        /// null, so only the flags and hotkey colours are set, and subscription waits for a later
        /// call that has a controller.
        /// </summary>
        private void InternalInit()
        {
            if (neverRun || !GameSettings.RazerSupport)
                return;
            // Covers support having been off at construction, when the SDK was never initialized.
            if (!chromaAndEffectsInitialized)
            {
                InitializeChromaAndEffects();
                if (!chromaAndEffectsInitialized)
                    return;
            }
            shouldUpdateHotkeys = true;
            shouldUpdateEffects = true;

            if (controller != null && !eventsAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.AreaFailed += AreaFailed;
                controller.ActiveCampaignData.EventDispatcher.HeroTransitionOffComplete += HeroTransitionOff;
                controller.ActiveCampaignData.EventDispatcher.AreaQuestUpdated += AreaQuestUpdated;
                controller.UserData.EventDispatcher.GameReset += GameReset;
                controller.ActiveCampaignData.EventDispatcher.ResetScreenClosed += ResetScreenClosed;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackStarted += AttackStarted;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackEnded += AttackEnded;
                UserOptions.OnAutoProgressChanged += AutoProgressToggled;
                eventsAdded = true;
            }

            AddHotkeys(keyboardManager);
        }

        /// <summary>
        /// Unlike InternalInit, it checks chromaAndEffectsInitialized, so nothing happens if the
        /// SDK never came up. Clearing the flags first stops Update from repainting the devices
        /// once they are blanked.
        /// </summary>
        private void DeInit()
        {
            if (neverRun || !chromaAndEffectsInitialized)
                return;

            shouldUpdateHotkeys = false;
            shouldUpdateEffects = false;

            if (controller != null && eventsAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.AreaFailed -= AreaFailed;
                controller.ActiveCampaignData.EventDispatcher.HeroTransitionOffComplete -= HeroTransitionOff;
                controller.ActiveCampaignData.EventDispatcher.AreaQuestUpdated -= AreaQuestUpdated;
                controller.UserData.EventDispatcher.GameReset -= GameReset;
                controller.ActiveCampaignData.EventDispatcher.ResetScreenClosed -= ResetScreenClosed;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackStarted -= AttackStarted;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackEnded -= AttackEnded;
                UserOptions.OnAutoProgressChanged -= AutoProgressToggled;
                eventsAdded = false;
            }
            // Any SDK exception while blanking is swallowed, so it does not escape the settings
            // callback.
            try {
                Chroma.Instance.SetAll(Color.Black);
            } catch {
            }
        }

        /// <summary>
        /// Hotkey colours are written into the keyboard manager's layers before the effects advance
        /// and UpdateKeyboard runs for the frame.
        /// </summary>
        public void Update(float timeElapsed)
        {
            if (neverRun || !GameSettings.RazerSupport)
                return;
            // Update hotkeys
            if (controller != null && shouldUpdateHotkeys)
                UpdateHotkeys();

            if (!shouldUpdateEffects)
                return;
            effectManager.Update(timeElapsed);
            keyboardManager.UpdateKeyboard(timeElapsed);
        }

        private void UpdateHotkeys()
        {
            UpdateUltimateKeys(keyboardManager);
            UpdateFormationSaves(keyboardManager);
        }

        private void UpdateUltimateKeys(RazerKeyboardManager manager)
        {
            if (controller == null)
                return;
            // Only slots holding a hero of type Hero with an ultimate count, and ordering by seat
            // ID ties each ultimate to the same key from frame to frame.
            List<Hero> ultimates = controller.Formation.Slots
                .Where(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().UltimateAttack != null)
                .Select(slot => slot.GetHero()).OrderBy(h => h.Def.SeatID).ToList();

            int len = ultimates.Count;
            int i = 0;
            // Hero i lights the key whose enum value is Key.D1 plus i, shading from red at
            // CooldownPercent 0 to green at 1; a dead hero's key turns dark grey instead.
            for (; i < len; ++i)
            {
                Color keyColor = RazerUtils.LerpColoreColor(UnityEngine.Color.red, UnityEngine.Color.green, ultimates[i].UltimateAttack.CooldownPercent);
                if (!ultimates[i].Alive)
                    keyColor = new Color(20, 20, 20);
                manager.SetKey((Key)((int)Key.D1 + i), RazerKeyboardManager.KeyboardLayer.MidKeyLayer, keyColor);
            }
            // the rest are ignored - 10 is max :-\
            for (; i < 10; ++i)
            {
                // Continuing from the last used index, the keys up to index 9 are reset to
                // IgnoreColor; with three ultimates, indices 0 to 2 are coloured and 3 to 9 reset,
                // which clears keys left lit by heroes no longer in the formation.
                manager.SetKey((Key)((int)Key.D1 + i), RazerKeyboardManager.KeyboardLayer.MidKeyLayer, RazerKeyboardManager.IgnoreColor);
            }
        }

        private void AddHotkeys(RazerKeyboardManager manager)
        {
            hotKeys.ForEach(key => manager.SetKey(key, RazerKeyboardManager.KeyboardLayer.BaseKeyLayer, Color.Blue));
            upgradeKeys.ForEach(key => manager.SetKey(key, RazerKeyboardManager.KeyboardLayer.BaseKeyLayer, Color.Blue));
        }

        private void UpdateFormationSaves(RazerKeyboardManager manager)
        {
            // Formation save slots 0, 1 and 2 map to Q, W and E, yellow when the slot holds data
            // and IgnoreColor otherwise; controller is read without a null check, as UpdateHotkeys
            // runs only when controller is set.
            manager.SetKey(Key.Q, RazerKeyboardManager.KeyboardLayer.BaseKeyLayer, controller.UserData.FormationSaveHandler.HasFormationData(0) ? Color.Yellow : RazerKeyboardManager.IgnoreColor);
            manager.SetKey(Key.W, RazerKeyboardManager.KeyboardLayer.BaseKeyLayer, controller.UserData.FormationSaveHandler.HasFormationData(1) ? Color.Yellow : RazerKeyboardManager.IgnoreColor);
            manager.SetKey(Key.E, RazerKeyboardManager.KeyboardLayer.BaseKeyLayer, controller.UserData.FormationSaveHandler.HasFormationData(2) ? Color.Yellow : RazerKeyboardManager.IgnoreColor);
        }

        /// <summary>
        /// Takes progress from 0 to 1 and writes straight to the SDK rather than the keyboard
        /// manager, colouring every device from red toward green.
        /// </summary>
        public void LoadingScreenUpdate(float progress)
        {
            if (!GameSettings.RazerSupport || neverRun || !chromaAndEffectsInitialized)
                return;
            Color progressColor = RazerUtils.ToCoraleColor(UnityEngine.Color.Lerp(UnityEngine.Color.red, UnityEngine.Color.green, progress));
            Chroma.Instance.Headset.SetAll(progressColor);
            Chroma.Instance.Mousepad.SetAll(progressColor);
            Chroma.Instance.Mouse.SetAll(progressColor);
            Chroma.Instance.Keyboard.SetAll(progressColor);

            // ChromaLink indices 1 to 4 form a bar, mirrored into ChromaLinkTester LEDs 0 to 3,
            // and index 0 is never touched. The lit count is Math.Round(5 * progress) minus one,
            // never below zero, and Math.Round rounds halves to even: progress 0.5 gives 2.5,
            // which rounds to 2, lighting only index 1 and blacking 2 to 4, while progress 1
            // lights 1 to 4.
            int i = 1;
            for (; i < Math.Round(5 * progress); ++i)
            {
                Chroma.Instance.ChromaLink[i] = progressColor;
                ChromaLinkTester.Instance.LEDs[i - 1] = RazerUtils.ToUnityEngineColor(progressColor);
            }

            for (; i < 5; ++i)
            {
                Chroma.Instance.ChromaLink[i] = Color.Black;
                ChromaLinkTester.Instance.LEDs[i - 1] = RazerUtils.ToUnityEngineColor(Color.Black);
            }
        }

        // Event Handling
        private void HeroTransitionOff(ActiveCampaignData activeCampaignData)
        {
            // A black slide runs on the top effect layer while ChromaLink cycles at a quarter of
            // the same time value; the slide's completion callback clears that layer and stops the
            // cycling, so both end together.
            const float time = 1.5f;
            RazerEffects.KeyboardEffect effect = RazerEffects.KeyboardSlide(Color.Black, 20, time, () =>
            {
                effectManager.ClearKeyboardEffect(RazerKeyboardManager.KeyboardLayer.TopEffectLayer);
                effectManager.StopChromaCycling();
            });
            effectManager.AddKeyboardEffect(effect, RazerKeyboardManager.KeyboardLayer.TopEffectLayer);
            effectManager.AddChromaLinkCycling(time / 4, true, Color.Black, false);
        }

        private void AreaFailed(ActiveCampaignData activeCampaignData, AreaLevel data)
        {
            // A short black-to-red breathe replaces the top effect and clears itself through its
            // completion callback.
            RazerEffects.ColorEffect effect = RazerEffects.Breathe(Color.Black, Color.Red, .2f, 1.2f, delegate
            {
                effectManager.ClearTopEffect();
            });
            effectManager.SetTopEffect(effect);
        }

        private void GameReset(UserData e)
        {
            // Hotkey repainting stays off after a reset until InternalInit runs again, since
            // nothing else here sets it back to true. All effects are cleared first, and the
            // orange breathe has an empty callback, so it lasts until ResetScreenClosed clears it.
            shouldUpdateHotkeys = false;
            effectManager.ClearEffects();
            RazerEffects.ColorEffect effect = RazerEffects.Breathe(new Color(100, 25, 0), new Color(255, 100, 0), 2, float.MaxValue, delegate { });
            effectManager.SetTopEffect(effect);
        }

        private void ResetScreenClosed(ActiveCampaignData activeCampaignData)
        {
            effectManager.ClearTopEffect();
        }

        private void AttackStarted(ActiveCampaignData activeCampaignData, Hero hero, HeroAttackInstance attack)
        {
            // Only ultimate attacks get an effect.
            if (!attack.AttackDef.IsUltimate)
                return;
            currentAttack = attack.AttackDef;
            // The hero definition may supply an ultimate_color RGB list; otherwise red is used.
            // The dim end subtracts 100 from each channel, clamped at zero, so 255,0,0 breathes
            // between 155,0,0 and 255,0,0.
            List<int> ultimateColor = hero.Def.Properties.ContainsKey("ultimate_color") ? SafeRead.ListInt(hero.Def.Properties, "ultimate_color", null, true) : new List<int> { 255, 0, 0 };
            byte dimR = (byte)Math.Max(ultimateColor[0] - 100, 0);
            byte dimG = (byte)Math.Max(ultimateColor[1] - 100, 0);
            byte dimB = (byte)Math.Max(ultimateColor[2] - 100, 0);
            byte r = (byte)ultimateColor[0];
            byte g = (byte)ultimateColor[1];
            byte b = (byte)ultimateColor[2];
            var dimColor = new Color(dimR, dimG, dimB);
            var fullColor = new Color(r, g, b);
            // The empty callback means this effect never clears itself; AttackEnded removes it
            // together with the ChromaLink cycling.
            RazerEffects.ColorEffect effect = RazerEffects.Breathe(dimColor, fullColor, .3f, 10, delegate
            {
            });
            effectManager.SetTopEffect(effect);
            effectManager.AddChromaLinkCycling(.2f, false, null, true);
        }

        private void AttackEnded(ActiveCampaignData activeCampaignData, Hero hero, HeroAttackInstance attack)
        {
            // Matching against currentAttack stops the end of a non-ultimate attack, or of a
            // different ultimate, from cutting the effect short.
            if (currentAttack != null && currentAttack == attack.AttackDef)
            {
                currentAttack = null;
                effectManager.ClearTopEffect();
                effectManager.StopChromaCycling();
            }
        }

        private void AreaQuestUpdated(ActiveCampaignData e, AreaLevel data)
        {
            // Only completed quests flash yellow, and the flash clears itself like the failure
            // flash.
            if (!data.IsComplete)
                return;
            RazerEffects.ColorEffect effect = RazerEffects.Breathe(Color.Black, Color.Yellow, .2f, 1.2f, delegate
            {
                effectManager.ClearTopEffect();
            } );
            effectManager.SetTopEffect(effect);
        }

        private void AutoProgressToggled(bool autoProgressing)
        {
            // G shows green on the mid layer while auto-progress is on and reverts to IgnoreColor
            // when it is off.
            keyboardManager.SetKey(Key.G, RazerKeyboardManager.KeyboardLayer.MidKeyLayer, autoProgressing ? Color.Green : RazerKeyboardManager.IgnoreColor);
        }
    }
}
