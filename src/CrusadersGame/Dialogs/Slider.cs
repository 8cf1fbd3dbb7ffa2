/*
 * Horizontal slider that maps a knob position along a measured track to an integer between a
 * minimum and a maximum, with an optional value label to its right. Pressing the knob, the bar or
 * its filled part subscribes to global mouse move and release events, so dragging continues after
 * the pointer leaves the slider; release unsubscribes and reports OnRelease. Value changes from
 * the mouse or the gamepad stick report OnChange. Layout measures the track and Init sets the
 * range, and each ends by re-placing the knob from the current value.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class Slider : Drawable, IGamepadElement
    {
        public System.Action<int> OnRelease = null;
        System.Action<int> OnChange = null;

        private int[] increments = null;
        Drawable bar = new Drawable("SliderBarBackground");
        Drawable filledInBar = new Drawable("SliderBarFilled");
        Drawable sliderButton = new Drawable("SliderButton");

        Drawable valueText = new Drawable();

        bool showValue = true;
        /// <summary>
        /// Layout reserves room for the label only while it is shown, so a change here takes effect
        /// on the next Layout.
        /// </summary>
        public bool ShowValue {
            get { return showValue; }
            set {
                showValue = value;

                if (value) {
                    addChild(valueText);
                } else {
                    removeChild(valueText);
                }
            }
        }
        public bool Incremental { get; set; }

        string unit = string.Empty;
        public int Value { get; private set; }
        int maxValue = 100, minValue = 0;
        public Slider(bool incremental = false) :base() {
            Incremental = incremental;
            
            addChild(bar);
            addChild(filledInBar);
            addChild(sliderButton);
            addChild(valueText);

            bar.NineRect          = Drawable.DefaultNineRect;
            filledInBar.NineRect  = Drawable.DefaultNineRect;
            sliderButton.NineRect = Drawable.DefaultNineRect;

            sliderButton.Events.MouseDown += SliderButtonClicked;
            filledInBar.Events.MouseDown += FilledBarClicked;
            bar.Events.MouseDown += BarClicked;
        }

        float startSliderX, startMouseX;

        /// <summary>
        /// Jumps the knob to the clicked point, then starts a drag from there, so one press can
        /// both set and drag.
        /// </summary>
        private void BarClicked(Drawable e) {
            VectorD position = GlobalToLocal(new VectorD(Input.mousePosition.x, Input.mousePosition.y));

            SetPosition((float)position.x);

            SliderButtonClicked(e);

            if (OnChange != null) {
                OnChange(Value);
            }
        }
        
        private void FilledBarClicked(Drawable e) {
            VectorD position = GlobalToLocal(new VectorD(Input.mousePosition.x, Input.mousePosition.y));

            SetPosition((float)position.x);
            
            SliderButtonClicked(e);

            if (OnChange != null) {
                OnChange(Value);
            }
        }
        
        private void SliderButtonClicked(Drawable e) {
            MouseUpdater.Instance.MouseMove += SliderMoved;
            MouseUpdater.Instance.MouseUp   += SliderReleased;

            // The drag keeps the knob's offset from the pointer: each new position is this start X
            // plus how far the mouse has moved horizontally.
            startSliderX = sliderButton.X;
            startMouseX  = Input.mousePosition.x;
        }
        
        private void SliderReleased(Vector2 e) {
            MouseUpdater.Instance.MouseMove -= SliderMoved;
            MouseUpdater.Instance.MouseUp -= SliderReleased;

            if (OnRelease != null) {
                OnRelease(Value);
            }
        }

        private void SliderMoved(Vector2 e) {
            SetPosition(startSliderX + (e.x - startMouseX));

            if (OnChange != null) {
                OnChange(Value);
            }
        }

        /// <summary>
        /// Clamps to the range and places the knob proportionally. Example, range 0–100 on a
        /// 200-wide track: 25 puts the knob at X 50, and 150 is clamped to 100 at X 200.
        /// </summary>
        public void SetValue(int value) {
            if (value > maxValue) {
                value = maxValue;
            } else if (value < minValue) {
                value = minValue;
            }

            Value = value;

            sliderButton.X = (float)(Value - minValue) / (maxValue - minValue) * sliderWidth;

            UpdateFilledInBarAndText();
        }

        /// <summary>
        /// Clamps a pixel position to the track and turns it into a value. In free mode the knob
        /// follows the pixel and the value is truncated: X 101 of 200 over 0–100 gives 50. In
        /// incremental mode the value is rounded and the knob snaps to that value's pixel, moving
        /// only when the value changes: X 107 of 200 over 0–10 gives 5 and snaps to X 100.
        /// </summary>
        private void SetPosition(float position) {
            if (position > sliderWidth) {
                position = sliderWidth;
            } else if (position < 0) {
                position = 0;
            }

            if (!Incremental) {
                sliderButton.X = position;
                Value      = minValue + (int)(sliderButton.X / sliderWidth * (maxValue - minValue));
            } else {
                int oldValue = Value;
                Value = minValue + Mathf.RoundToInt((position / sliderWidth) * (maxValue - minValue));

                if (oldValue != Value) {
                    float percentMoved = 1f / (maxValue - minValue);
                    sliderButton.X     = percentMoved * (Value - minValue) * sliderWidth;
                }
            }
            

            UpdateFilledInBarAndText();
        }

        private void UpdateFilledInBarAndText() {
            // Below 9 pixels the filled bar keeps a width of 9 and is scaled down instead, never
            // below 0.05: a knob at X 4.5 gives scale 0.5.
            if (sliderButton.X < 9) {
                filledInBar.Width = 9;
                filledInBar.ScaleX = System.Math.Max(0.05f, sliderButton.X / 9);
            } else {
                filledInBar.Width = sliderButton.X;
                filledInBar.ScaleX = 1;
            }
            
            if (sliderButton.X == 0) {
                sliderButton.X = -1;
            }

            valueText.SetText(Value.ToString() + unit, "Tiamat12");
        }

        public void SetUnitText(string unit) {
            this.unit = unit;

            UpdateFilledInBarAndText();
        }

        /// <summary>
        /// Value is set before the range is known; the closing SetValue clamps it. Layout reruns
        /// with the last size it was given, so the track is remeasured for the new maximum's label.
        /// </summary>
        public void Init(int initialValue, int minValue, int maxValue, System.Action<int> OnChange, string unit = "") {
            this.unit = unit;
            this.Value = initialValue;

            this.minValue = minValue;
            this.maxValue = maxValue;
            this.OnChange = OnChange;

            increments = new int[maxValue - minValue];
            
            valueText.SetText(maxValue.ToString() + unit, "Tiamat12");
            Layout(lastWidth, lastHeight);

            SetValue(initialValue);
        }

        int lastWidth, lastHeight;
        int sliderWidth; // need to account for value display

        public void Layout(int width, int height) {
            lastWidth = width;
            lastHeight = height;

            // Measures the widest label, the maximum plus its unit, to reserve space, then
            // restores the text that was shown.
            string prevText = valueText.GetText();
            valueText.SetText(maxValue.ToString() + unit, "Tiamat12");

            sliderWidth = width - (showValue ? (int)valueText.TextWidth + 5 : 0);

            valueText.SetText(prevText, valueText.GetFont());

            bar.Width = sliderWidth;
            bar.Y = (sliderButton.Height - bar.Height) / 2;
            bar.X = -3;
            
            // Shrinks the knob's travel so its right edge stays on the bar. Example, width 300,
            // label 35 wide, knob 20 wide: 300 − 40 = 260 for the bar, then 260 − (20 + 3 + 2) =
            // 235 of travel, with the label at X 265.
            sliderWidth -= (int)(sliderButton.Width - bar.X + 2);
            
            valueText.X = bar.Width + 5;
            valueText.Y = (sliderButton.Height - valueText.TextHeight) / 2;

            filledInBar.X = 0;
            filledInBar.Y = bar.Y + 3;
            filledInBar.Width = 0;

            SetValue(Value);
        }

        public bool OnGamepadSelectionChanged(bool wasSelected) {
            return false;
        }
        
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode) {
            return false;
        }
        
        /// <summary>
        /// Only left-stick impulses pointing left or right are handled, stepping the value by one
        /// with SetValue's clamping; true marks the input as used, and every other input returns
        /// false.
        /// </summary>
        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
			AxisDirection direction = vector.GetDirectionFromVector();

	        if (mode == GamepadAxisMode.Impulse) {
	            if (direction == AxisDirection.Left || direction == AxisDirection.Right) {
	                if (axis == GamepadAxis.LeftStick) {
	                    SetValue(Value + (direction == AxisDirection.Left ? -1 : 1));
	                    if (OnChange != null) {
	                        OnChange(Value);
	                    }
	                    return true;
	                }
	            }
            }
            return false;
        }

    }
}
