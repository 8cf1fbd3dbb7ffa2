/*
 * Pairs a text label with a two-state toggle button and keeps a stored selected flag in step with
 * the button's toggled look. A click on the button goes to Clicked, which flips the flag and then
 * raises OnClick; setting Selected from code changes the look without raising OnClick. Init sets
 * the label text and then lays out, and Layout places the label beside the button on the side
 * chosen at construction, centering both vertically.
 */
using CrusadersGame.Defs;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.Settings
{
	public class TitledCheckbox : Drawable
	{
        public System.Action OnClick = null;

        DrawableButton button = new DrawableButton("ResolutionCheckbox", string.Empty);
        Drawable title = new Drawable();

        bool titleLeft = true;
        bool selected = false;
        public bool Selected {
            get { return selected; }
            set {
                SetSelected(value);
            }
        }

        float xPadding = 6;
        
		public TitledCheckbox(bool titleLeft = true)
		{
            this.titleLeft = titleLeft;
            addChild(title);
            addChild(button);
            title.MouseEnabled = true;

            button.IsTwoStateToggle = true;
            button.NineRect = Drawable.DefaultNineRect;
            button.FadeTime = 0.15f;
            // Button clicks route through Clicked, which updates the stored flag together with the
            // button's toggle state.
            button.OnClick = Clicked;
            isGamepadTraversible = true;
		}

        public DrawableButton CheckBox {
            get { return button; }
        }

        public Drawable TitleText {
            get { return title; }
        }

        public float TotalWidth {
            get { return title.TextWidth + button.Width + xPadding; }
        }

        public float TotalHeight {
            get { return System.Math.Max(title.TextHeight, button.Height); }
        }
		
		public void Init(string text, string font) {
			title.SetText(text, font);
            // Measured after SetText, so the extra mouse area matches the label's rendered text
            // size.
            title.AdditionalMouseRect = new Rect(0, 0, title.TextWidth, title.TextHeight);
            Layout(-1, -1);
		}

        public void SetTextTint(Color tint) {
            title.Tint = tint;
        }

        void SetSelected(bool selected) {
            this.selected = selected;
            button.Toggled = selected;
        }

        void Clicked() {
            if (!button.Enabled) {
                return;
            }

            // State changes before OnClick runs, so a handler that reads Selected sees the new
            // value.
            SetSelected(!selected);
            if (OnClick != null) {
                OnClick();
            }
        }
        
		/// <summary>
		/// Width and height are ignored; placement comes only from the label and button sizes.
		/// Example with the title on the left: text width 80 puts the button at 80 + 6 = 86, and
		/// with text height 20 and button height 30 the label sits at Y 5 and the button at Y 0.
		/// </summary>
		public void Layout(int width, int height) {
            title.Y = 0;
            button.Y = 0;

            if (titleLeft) {
                title.X = 0;
                button.X = title.X + title.TextWidth + xPadding;
            } else {
                button.X = 0;
                title.X = button.X + button.Width + xPadding;    
            }

            float maxHeight = System.Math.Max(title.TextHeight, button.Height);

            button.Y = (maxHeight - button.Height) / 2;
            
            title.Y = (maxHeight - title.TextHeight) / 2;
		}
	}
}
