/*
 * Puts a text title to the left of a Slider and centers the two vertically against the taller one.
 * Init forwards the range, unit and change handler to the slider; Layout sizes the slider first so
 * its height is known, then places it 6 pixels past the title text.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class TitledSlider : Drawable
	{
        Drawable title = new Drawable();

        public Slider Slider = new Slider(false);
        
		public TitledSlider() : base() {
            addChild(title);
            addChild(Slider);

            isGamepadTraversible = true;
        }
		
		public void Init(string titleText, string titleFont, int initialValue, int minValue, int maxValue, System.Action<int> OnChange, string unit = "") {
			title.SetText(titleText, titleFont);
            Slider.Init(initialValue, minValue, maxValue, OnChange, unit);
        }

        public void SetTitleTint(Color tint) {
            title.Tint = tint;
        }

		public void Layout(int width, int height) {
            Slider.Layout(width, height);

            title.X = 0;
            title.Y = 0;
            Slider.X = title.X + title.TextWidth + 6;
            Slider.Y = 0;

            float maxHeight = System.Math.Max(Slider.Height, title.Height);

            Slider.Y = (maxHeight - Slider.Height) / 2;
            title.Y = (maxHeight - title.TextHeight) / 2;
        }
        
	}
}
