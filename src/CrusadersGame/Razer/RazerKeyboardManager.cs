/*
 * Composites layered keyboard lighting into one frame for a Razer keyboard through the Colore
 * Chroma SDK. Each KeyboardLayer owns a key grid filled at first with IgnoreColor, which acts as
 * transparent. Setters paint these static grids, but the layers in EffectLayers take their frame
 * from an attached KeyboardEffect instead. UpdateKeyboard advances those effects by the elapsed
 * time and stacks all layers in enum order, so later layers cover earlier ones. It then sends the
 * result to the device, so painted changes appear only when it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corale.Colore.Core;
using UnityGameEngine.Utilities;
using Corale.Colore.Razer.Keyboard;
using Corale.Colore.Razer.Keyboard.Effects;
using UnityEngine;
using Color = Corale.Colore.Core.Color;
using Key = Corale.Colore.Razer.Keyboard.Key;

namespace CrusadersGame.Razer
{
    public class RazerKeyboardManager

    {
        /// <summary>
        /// White is the transparent marker. Any layer cell equal to (255,255,255) is skipped when
        /// compositing, so pure white reaches the keyboard only through BaseColor, which seeds the
        /// result.
        /// </summary>
        public static readonly Color IgnoreColor = new Color(255, 255, 255);
        /// <summary>
        /// This is static and rebuilt by every constructor, so all instances share the most
        /// recently made one.
        /// </summary>
        public static Custom IgnoreCustom;
        Dictionary<KeyboardLayer, Custom> layersToCustoms = new Dictionary<KeyboardLayer, Custom>();
        Dictionary<KeyboardLayer, RazerEffects.KeyboardEffect> layerToEffect = new Dictionary<KeyboardLayer, RazerEffects.KeyboardEffect>();

        public enum KeyboardLayer
        {
            BaseColor,
            BaseLayer,
            BaseEffectLayer,
            BaseKeyLayer,
            MidEffectLayer,
            MidKeyLayer,
            TopEffectLayer,
            TopKeyLayer,
            TopLayer
        };

        /// <summary>
        /// Layers listed here ignore their static grid during UpdateKeyboard and show only an
        /// attached effect. AddEffect accepts no other layer.
        /// </summary>
        public IList<KeyboardLayer> EffectLayers = new List<KeyboardLayer>() {
            KeyboardLayer.BaseEffectLayer,
            KeyboardLayer.MidEffectLayer,
            KeyboardLayer.TopEffectLayer
        };

        public RazerKeyboardManager() {
            IgnoreCustom = new Custom(IgnoreColor);
            IgnoreCustom.Set(IgnoreColor);
            foreach (KeyboardLayer layer in Enum.GetValues(typeof(KeyboardLayer))) {
                layersToCustoms.Add(layer, new Custom(IgnoreColor));
                layersToCustoms[layer].Set(IgnoreColor);
            }
        }

        public Color this[int row, int col, KeyboardLayer layer] {
            get { return layersToCustoms[layer][row, col]; }
        }

        public Color this[Key key, KeyboardLayer layer] {
            get { return layersToCustoms[layer][key]; }
        }

        public void Set(int row, int col, KeyboardLayer layer, Color color) {
            Custom custom = layersToCustoms[layer];
            custom[row, col] = color;
            layersToCustoms[layer] = custom;
        }

        /// <summary>
        /// Each point's x is used as the row and its y as the column, truncated to int.
        /// </summary>
        public void Set(IList<Vector2> points, KeyboardLayer layer, Color color) {
            Custom custom = layersToCustoms[layer];
            foreach (Vector2 point in points) {
                int x = (int)point.x; int y = (int)point.y;
                custom[x, y] = color;
            }
            layersToCustoms[layer] = custom;
        }

        public void SetKey(Key key, KeyboardLayer layer, Color color) {
            Custom custom = layersToCustoms[layer];
            custom[key] = color;
            layersToCustoms[layer] = custom;
        }

        public void SetKeys (IList<Key> keys, KeyboardLayer layer, Color color) {
            Custom custom = layersToCustoms[layer];
            foreach (Key key in keys) {
                custom[key] = color;
            }
            layersToCustoms[layer] = custom;
        }

        public void Set(KeyboardLayer layer, Color color) {
            Custom custom = layersToCustoms[layer];
            custom.Set(color);
            layersToCustoms[layer] = custom;
        }

        public void Clear (KeyboardLayer layer) {
            Set(layer, IgnoreColor);
        }

        public void ClearAll() {
            foreach (KeyboardLayer layer in Enum.GetValues(typeof(KeyboardLayer)).OfType<KeyboardLayer>()) {
                this.Clear(layer);
                ClearEffect(layer);
            }
        }

        public void AddEffect(RazerEffects.KeyboardEffect effect, KeyboardLayer layer) {

            if (!EffectLayers.Contains(layer)) {
                Debug.LogError(String.Format("Trying to set effect onto non effect layer: {0}", Enum.GetName(typeof(KeyboardLayer), layer)));
                return;
            }
            // Removing first lets a new effect replace an existing one, because Dictionary.Add
            // alone would throw on a duplicate key.
            layerToEffect.Remove(layer);
            layerToEffect.Add(layer, effect);
        }

        public void AddEffect(RazerEffects.ColorEffect colorEffect, KeyboardLayer layer) {
            AddEffect(RazerEffects.GetKeyboardEffectFromColorEffect(colorEffect), layer);
        }

        public void ClearEffect (KeyboardLayer layer) {
            layerToEffect.Remove(layer);
        }

        /// <summary>
        /// Each call invokes every attached effect once with timeElapsed, so effects advance by
        /// that much per call. The default of 0 redraws without advancing time-based effects.
        /// </summary>
        public void UpdateKeyboard (float timeElapsed = 0) {
            // Starting from a clone keeps the stored BaseColor grid unchanged by the layers drawn
            // over it.
            Custom custom = layersToCustoms[KeyboardLayer.BaseColor].Clone();
            foreach (KeyboardLayer layer in Enum.GetValues(typeof(KeyboardLayer))) {
                Custom layerCustom = layersToCustoms[layer];
                if (EffectLayers.Contains(layer)) {
                    // An effect layer with no effect is skipped entirely, even if its static grid
                    // was painted.
                    if (!layerToEffect.ContainsKey(layer)) {
                        continue;
                    }
                    layerCustom = layerToEffect[layer](timeElapsed);
                }
                // Each of the 132 cells is checked by index first. If that cell is transparent,
                // the same number cast to a Key is read instead, and a value that isn't
                // transparent there is written by key.
                for (int i = 0; i < 132; i++) {
                    Color layerColor = layerCustom[i];
                    if (layerColor != IgnoreColor) {
                        custom[i] = layerColor;
                    }
                    else {
                        layerColor = layerCustom[(Key)i];
                        if (layerColor != IgnoreColor) {
                            custom[(Key)i] = layerColor;
                        }
                    }
                }
            }
            Chroma.Instance.Keyboard.SetCustom(custom);
        }
    }
}
