/*
 * Draws one row of the drop-down list as a black box with white text. While the pointer is over
 * it, the row switches to a red box with black text. When clicked, it passes its value to OnClick.
 * Only the background receives mouse events; the text ignores them.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using UnityGameEngine;
namespace CrusadersGame.Dialogs.TermsOfService
{
    public class SelectBoxOption : Drawable
    {
        private Drawable background = new Drawable();

        public Drawable valueText = new Drawable();
        private int textSpacing = 3;
        private string value;
        private string font;

        public Action<string> OnClick;

        private int width, height;

        public SelectBoxOption()
        {
            valueText.MouseEnabled = false;
            background.Events.MouseClick += ValueClicked;
            background.Events.MouseEnter += Highlight;
            background.Events.MouseExit += UnHightlight;
            addChild(background);
            addChild(valueText);
        }

        public void Init(string value, string font, int width)
        {
            this.value = value;
            valueText.SetText(value, font, "left", 1);
            // Row height is the text height plus 5 pixels.
            Layout(width, (int)valueText.TextHeight + 5);
        }
        public void Highlight(Drawable irrelevant)
        {
            valueText.Tint = Color.black;
            // Reuses the size stored by Layout, so the box is redrawn at the same size.
            background.GetSprite().SetAsBox(width, height, Color.red, Color.red);
        }

        public void UnHightlight(Drawable irrelevant)
        {
            valueText.Tint = Color.white;
            background.GetSprite().SetAsBox(width, height, Color.black, Color.black);
        }

        public void ValueClicked(Drawable irrelevant)
        {
            // A click does nothing until an OnClick handler is set.
            if (OnClick != null)
                OnClick(value);
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;

            background.GetSprite().SetAsBox(width, height, Color.black, Color.black);
            background.X = 0;

            valueText.X = textSpacing;
            // The text sits 3 pixels from the left edge, centred vertically.
            valueText.Y = (height - valueText.TextHeight) / 2f;
        }
    }
}
