/*
 * Drives color effects across all devices. A base effect runs by default, and a top effect
 * replaces it while one is set. Each Update sends the active effect's color to the peripherals, to
 * the Chroma Link manager and to a static keyboard layer, TopLayer or BaseLayer. The keyboard
 * shows that color only once the keyboard manager's UpdateKeyboard runs.
 */
using System.Linq;
using Corale.Colore.Core;
using Color = Corale.Colore.Core.Color;
using Corale.Colore.Razer.Keyboard;
using Utils = UnityGameEngine.Utilities.Utils;
using CrusadersGame.Razer;

public class EffectManager {

    RazerEffects.ColorEffect topEffect = null;
    RazerEffects.ColorEffect baseEffect;
    RazerKeyboardManager keyboardManager;
    ChromaLinkManager chromaLinkManager = new ChromaLinkManager();

    public EffectManager(RazerKeyboardManager keyboardManager, RazerEffects.ColorEffect baseEffect) {
        this.keyboardManager = keyboardManager;
        this.baseEffect = baseEffect;
    }

    /// <summary>
    /// Chroma Link is left out here because Update hands the same color to chromaLinkManager.
    /// </summary>
    public void SetAllButKeyboard (Color color) {
        Chroma.Instance.Mousepad.SetStatic(color);
        Chroma.Instance.Mouse.SetStatic(color, Corale.Colore.Razer.Mouse.Led.All);
        Chroma.Instance.Headset.SetStatic(color);
    }

    public void SetTopEffect (RazerEffects.ColorEffect colorEffect) {
        topEffect = colorEffect;
    }

    public void ClearTopEffect() {
        topEffect = null;
        keyboardManager.Clear(RazerKeyboardManager.KeyboardLayer.TopLayer);
    }

    public void ClearEffects() {
        keyboardManager.ClearAll();
        this.StopChromaCycling();
        topEffect = null;
    }

    /// <summary>
    /// The cycling mode is picked first, then the color is passed on; the color may be null.
    /// </summary>
    public void AddChromaLinkCycling(float timePerLED, bool singleLED, Color? color, bool loop) {
        if (singleLED) {
            chromaLinkManager.SetSingleLEDCycling(timePerLED, loop);
        }
        else {
            chromaLinkManager.SetMultipleLEDCycling(timePerLED, loop);
        }
        chromaLinkManager.SetCyclingColor(color);
    }

    public void StopChromaCycling () {
        chromaLinkManager.EndEffects();
    }

    public void AddKeyboardEffect (RazerEffects.KeyboardEffect effect, RazerKeyboardManager.KeyboardLayer layer) {
        keyboardManager.AddEffect(effect, layer);
    }

    public void ClearKeyboardEffect(RazerKeyboardManager.KeyboardLayer layer) {
        keyboardManager.Clear(layer);
    }

    public void Update (float timeElapsed) {
        if (topEffect != null) {
            Color color = topEffect(timeElapsed);
            SetAllButKeyboard(color);
            chromaLinkManager.Update(timeElapsed, color);
            // Calling topEffect may run a completion callback that clears it. Checking again keeps
            // a cleared top effect from repainting TopLayer.
            if (topEffect != null) {
                keyboardManager.Set(RazerKeyboardManager.KeyboardLayer.TopLayer, color);
            }
        }
        // Because this test comes after the top effect's call, the base effect takes over in the
        // same frame the top one ends.
        if (baseEffect != null && topEffect == null) {
            Color color = baseEffect(timeElapsed);
            SetAllButKeyboard(color);
            chromaLinkManager.Update(timeElapsed, color);
            keyboardManager.Set (RazerKeyboardManager.KeyboardLayer.BaseLayer, color);
        }
    }
}
