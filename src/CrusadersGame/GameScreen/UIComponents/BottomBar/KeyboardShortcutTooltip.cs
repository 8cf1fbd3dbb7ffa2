/*
 * Draws a titled two-column text box over a nine-sliced background. Init sets the texts and
 * alignments and then Layout positions the title and columns, sizes the background to fit, and
 * re-applies the text so the title and an optionally centred left column align within their final
 * widths.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class KeyboardShortcutTooltip : Drawable
    {
        private Drawable background = new Drawable("ContainerBox2");
        private Drawable title = new Drawable();
        private Drawable leftColumnText = new Drawable();
        private Drawable rightColumnText = new Drawable();
        private string leftAlign = "left";
        private string rightAlign = "left";

        public KeyboardShortcutTooltip()
        {
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            addChild(title);
            addChild(leftColumnText);
            addChild(rightColumnText);
        }

        public void Init(string titleText, string leftSide, string rightSide, string leftColAlign="left", string rightColAlign="left")
        {
            leftAlign = leftColAlign;
            rightAlign = rightColAlign;

            title.SetText(titleText, "Tiamat16", "center", 1f);
            leftColumnText.SetText(leftSide, "Verdana14", "left", 1f);
            rightColumnText.SetText(rightSide, "Verdana14", "left", 1f);
            Layout();
        }

        /// <summary>
        /// Text sizes are measured after SetText, so Layout must run after the texts change.
        /// Example: a left column 100 wide puts the right column at 10 + 100 + 8 = 118.
        /// </summary>
        public void Layout(int columnSpacing = 8)
        {
            title.Y = 10;
            leftColumnText.X = 10;
            leftColumnText.Y = title.Y + title.TextHeight + 10;
            rightColumnText.X = leftColumnText.X + leftColumnText.TextWidth + columnSpacing;
            rightColumnText.Y = leftColumnText.Y;

            background.Width = rightColumnText.X + rightColumnText.TextWidth + 20;
            background.Height = leftColumnText.Y + leftColumnText.TextHeight + 10;

            title.TextAreaWidth = background.Width;
            // Setting the text again after widening TextAreaWidth makes the centring use the full
            // background width.
            title.SetText(title.GetText(), "Tiamat16", "center", 1f);
            // Only the left column is re-laid out, and only for "center": its area becomes the
            // space up to the right column, so each key is centred in that gap.
            if (leftAlign == "center")
            {
                leftColumnText.TextAreaWidth = rightColumnText.X - leftColumnText.X;
                leftColumnText.SetText(leftColumnText.GetText(), "Verdana14", leftAlign, 1f);
            }
        }


    }
}
