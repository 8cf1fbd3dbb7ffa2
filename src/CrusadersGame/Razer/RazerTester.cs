/*
 * A Unity component for trying the lighting by hand. Inspector toggles start a sweep across the
 * keyboard or a looping glow. Every frame it advances the keyboard manager and pushes the glow's
 * current color to the mousepad, mouse, headset and Chroma Link. Start must run first, because it
 * initializes the Chroma SDK and paints the blue base and the red test keys that the frames
 * composite over.
 */
using System;
using System.Collections.Generic;
using Corale.Colore.Core;
using Corale.Colore.Razer.Keyboard;
using UnityEngine;
using Color = Corale.Colore.Core.Color;
using Key = Corale.Colore.Razer.Keyboard.Key;

namespace CrusadersGame.Razer
{
    public class RazerTester : MonoBehaviour
    {
        RazerKeyboardManager manager = new RazerKeyboardManager();
        public bool UltimateAttackGlow;
        public bool Slide;
        public UnityEngine.Color UltimateAttackColor;
        private RazerEffects.ColorEffect currentEffect;

        public RazerKeyboardManager.KeyboardLayer Layer = RazerKeyboardManager.KeyboardLayer.MidEffectLayer;

        bool utlimateAttackGlowStarted = false;

        private void Start() {
            if (!Chroma.Instance.Initialized) {
                Chroma.Instance.Initialize();
            }
            manager.Set(RazerKeyboardManager.KeyboardLayer.BaseColor, Color.Blue);
            manager.SetKeys(new List<Key> { Key.A, Key.B, Key.C, Key.Num0, Key.Enter }, RazerKeyboardManager.KeyboardLayer.MidKeyLayer, Color.Red);
        }

        float updateTime = 0;

        void UltimateAttackTest () {
            utlimateAttackGlowStarted = true;
            
            byte normalR = (byte)(UltimateAttackColor.r * 255);
            byte normalG = (byte)(UltimateAttackColor.g * 255);
            byte normalB = (byte)(UltimateAttackColor.b * 255);

            byte dimR = (byte)Math.Max((UltimateAttackColor.r * 255) - 100, 0);
            byte dimG = (byte)Math.Max((UltimateAttackColor.g * 255) - 100, 0);
            byte dimB = (byte)Math.Max((UltimateAttackColor.b * 255) - 100, 0);
            
            // The dim color lowers each channel by 100 and floors it at 0. For example, (1, 0.5,
            // 0) gives bright (255,127,0) and dim (155,27,0). Passing this method as the
            // completion callback restarts the glow after each 0.6 s run, replacing the
            // TopEffectLayer effect and currentEffect, so the glow keeps looping.
            RazerEffects.ColorEffect glowColor = RazerEffects.Breathe(new Color(dimR, dimG, dimB), new Color(normalR, normalG, normalB), 0.3f, 0.6f, UltimateAttackTest);
            manager.AddEffect(glowColor, RazerKeyboardManager.KeyboardLayer.TopEffectLayer);
            currentEffect = (RazerEffects.ColorEffect)glowColor.Clone();
        }

        private void Update() {
            if (Slide) {
                Slide = false;
                // The completion lambda reads Layer when it runs, so it clears whatever layer is
                // selected at that moment.
                manager.AddEffect(RazerEffects.KeyboardSlide (Color.White, 4, 1f, () => manager.ClearEffect(Layer)), Layer);
            }
            
            if (UltimateAttackGlow && !utlimateAttackGlowStarted) {
                UltimateAttackTest();
            }
            else if (utlimateAttackGlowStarted && !UltimateAttackGlow) {
                utlimateAttackGlowStarted = false;
                manager.ClearEffect(RazerKeyboardManager.KeyboardLayer.BaseEffectLayer);
            }

            // Time.deltaTime is the frame's length in seconds, the unit every effect counts its
            // durations in.
            manager.UpdateKeyboard(Time.deltaTime);
            if (currentEffect != null) {
                SetAllButKeyboard(currentEffect(Time.deltaTime));
            }
        }

        void SetAllButKeyboard(Color color) {
            Chroma.Instance.Mousepad.SetStatic(color);
            Chroma.Instance.Mouse.SetStatic(color, Corale.Colore.Razer.Mouse.Led.All);
            Chroma.Instance.Headset.SetStatic(color);
            Chroma.Instance.ChromaLink.SetStatic(color);
        }
    }
}
