/*
 * Shows a short yellow caption inside a nine-sliced box with an arrow beneath it, and calls an
 * optional callback when the box is clicked. Init stores the callback and text, then lays the box
 * out at the requested size or the 95 by 49 default, enlarging it as needed to fit the text.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{

    class StarBoxIndicator : Drawable
    {
        private Drawable background = new Drawable("UIStarBox");
        private Drawable point = new Drawable("UI_Tooltip_Arrow");
        private Drawable textClip = new Drawable();
        public System.Action OnClick;
        private int defaultWidth = 95;
        private int defaultHeight = 49;

        public StarBoxIndicator()
        {
            addChild(background);
            addChild(point);
            addChild(textClip);
            background.NineRect = new Rect(0.4f, 0.75f, 0.6f, 0.79f);
            background.Events.MouseClick += MouseClick;
            background.MouseChildren = false;

            // Flipping the arrow vertically makes it point down from beneath the box.
            point.ScaleY = -1;
            textClip.Tint = Color.yellow;
        }

        public void Init(string text, System.Action OnClick = null, int? width = null, int? height = null)
        {
            this.OnClick = OnClick;
            SetIndicatorText(text);
            Layout(width ?? defaultWidth, height ?? defaultHeight);
        }

        private void SetIndicatorText(string text)
        {
            textClip.SetText(text, "Tiamat12", "left");
        }

        private void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            // The box grows to keep at least 20 pixels on each side of the text; with text 70 wide
            // the default 95 becomes 110 and the text sits at X = 20.
            if (background.Width < textClip.TextWidth + 40)
                background.Width = textClip.TextWidth + 40;

            if (background.Height < textClip.TextHeight + 5)
                background.Height = textClip.TextHeight + 5;

            textClip.X = (background.Width - textClip.TextWidth) / 2;
            textClip.Y = (background.Height - textClip.TextHeight) / 2;
            // The arrow is centered under the box, moved 10 pixels right, and placed 4 pixels
            // below the box's bottom edge.
            point.X = 10 + (background.Width - point.Width) / 2;
            point.Y = background.Height + 4;
        }

        public void MouseClick(Drawable d)
        {
            if (OnClick != null)
                OnClick();
        }
    }
}
