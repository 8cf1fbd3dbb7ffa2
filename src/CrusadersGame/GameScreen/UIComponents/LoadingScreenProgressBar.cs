/*
 * Draws a horizontal progress bar: a nine-sliced background, an inner fill scaled horizontally by
 * the completed fraction, and an optional centred text label. Both UpdateBar overloads clamp the
 * fraction at 1, set the fill's ScaleX and call Layout to reposition the fill and text. The
 * constructor calls UpdateBar(0), so the bar starts empty.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class LoadingScreenProgressBar : Drawable
    {
        private Drawable achievementCompletionBackground = new Drawable("LoadingScreenProgressBarBG");
        private Drawable achievementProgressFill = new Drawable("LoadingScreenProgressBarBGInner");
        private Drawable progressText = new Drawable();

        public LoadingScreenProgressBar(int barWidth = 126)
        {
            addChild(achievementCompletionBackground);

            addChild(achievementProgressFill);
            achievementProgressFill.NineRect = Drawable.DefaultNineRect;
            // The fill is 90% of barWidth and the background is 10 wider; with the default 126 the
            // fill is 113.4 and the background 123.4.
            achievementProgressFill.Width = barWidth - barWidth * 0.1f;

            achievementCompletionBackground.NineRect = Drawable.DefaultNineRect;
            achievementCompletionBackground.Width = achievementProgressFill.Width + 10;
            addChild(progressText);

            UpdateBar(0);
        }

        public void UpdateBar(double percent)
        {
            // Only values above 1 are clamped; anything lower goes straight to ScaleX.
            if (percent > 1)
            {
                percent = 1;
            }

            var col = new Color(0.170f, 0.650f, 0.020f);
            achievementProgressFill.ScaleX = (float)percent;

            Layout();
        }

        public void UpdateBar(double progress, double progressRequired)
        {
            // For example, 250 of 1000 gives 0.25: a quarter-filled bar labelled with both
            // formatted numbers. At 1000 or more the fraction clamps to 1 and the label reads
            // "Completed". A zero progressRequired with positive progress gives infinity, which
            // also clamps to 1.
            var percent = progress / progressRequired;
            var col = new Color(0.170f, 0.650f, 0.020f);

            if (percent > 1)
            {
                percent = 1;
            }

            achievementProgressFill.ScaleX = (float)percent;

            progressText.SetText(percent >= 1 ? "Completed" : Utils.FormatBigNumber(progress, false) + " / " + Utils.FormatBigNumber(progressRequired, false), "Verdana9", "left", 1);

            Layout();
        }

        public void Layout()
        {
            achievementProgressFill.Y = 5;
            achievementProgressFill.X = 5;
            // The fill sits 5 in from the background's top-left corner and is 11 shorter than the
            // background.
            achievementProgressFill.Height = achievementCompletionBackground.Height - 11;

            // The label is centred on the background, not on the fill, so it stays put as the fill
            // grows.
            progressText.X = (achievementCompletionBackground.Width - progressText.TextWidth) / 2;
            progressText.Y = (achievementCompletionBackground.Height - progressText.TextHeight) / 2 - 1;
        }
    }
}
