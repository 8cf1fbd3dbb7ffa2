/*
 * Draws a horizontal progress bar with a fill inset 3 pixels inside the frame, tracking a fraction
 * from 0 to 1. Its centred label shows a rounded percentage or a replacement text. Resize changes
 * only the frame and text width, so the fill and label are recomputed only by the next Init.
 */
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Event
{
    public class EventProgressBar : Drawable
    {
        private Drawable background = new Drawable("UI_Event_ProgressBar");
        private Drawable fill = new Drawable("UI_Event_ProgressBar_Fill");
        private DropShadowText text = new DropShadowText();

        public int FixedWidth = 550;
        public int FixedHeight = 36;

        public EventProgressBar()
        {
            background.NineRect = Drawable.DefaultNineRect;
            fill.NineRect = Drawable.DefaultNineRect;

            background.Width = FixedWidth;
            background.Height = FixedHeight;

            text.TextAreaWidth = FixedWidth;
            
            addChild(background);
            addChild(fill);
            addChild(text);
        }

        public void Resize(int width, int height)
        {
            FixedWidth = width;
            FixedHeight = height;
            background.Width = width;
            background.Height = height;
            text.TextAreaWidth = width;
        }

        public void Init(float fillPercent, string replaceText = "")
        {
            if (fillPercent <= 0)
                removeChild(fill);
            else
            {
                // Inserting the fill right after the background keeps it under the label. With the
                // default 550 width, 0.5 fills (550 - 6) * 0.5 = 272 pixels, and 0.01 is raised to
                // 3%, giving 16 pixels.
                addChildAt(fill, getChildIndex(background) + 1);

                //MIN 3% width for visibility purposes:
                fill.Width = (int) ((FixedWidth - 6) * System.Math.Max(0.03f, fillPercent));
                // The fill height leaves 3 pixels above and 4 below.
                fill.Height = FixedHeight - 6 - 1;
                fill.X = 3;
                fill.Y = 3;
            }

            if (replaceText == string.Empty)
            {
                // 0.456 rounds to 46 and shows "46% Complete". A non-empty replacement text is
                // shown instead.
                int percent = (int)System.Math.Round(fillPercent * 100);
                text.SetText(percent + "% Complete", "Tiamat18", "center");
            }
            else
                text.SetText(replaceText, "Tiamat18", "center");

            text.X = background.X;
            // Centres the label vertically, leaving out the bottom pixel.
            text.Y = (FixedHeight - 1 - text.TextHeight) / 2;
        }
    }
}
