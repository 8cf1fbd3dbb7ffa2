/*
 * A small panel shown while saving fails, with a message, an elapsed-time counter and a retry
 * button. Show resets the counter and registers Update with EnterFrameManager, and Hide
 * unregisters it. Update accumulates frame time and redraws the counter only when the whole-second
 * count changes. Retry disables the button for 60 seconds and asks UserData to force a save; only
 * a successful save shows a message box.
 */
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ConnectionFailedIndicator : Drawable
    {
        private const int FixedWidth = 200;

        /// <summary>
        /// Elapsed seconds as a float, plus the last whole second drawn. Comparing the two limits
        /// text updates to about one per second.
        /// </summary>
        private float secondsShown;
        private int lastSecondsShown;

        private Drawable background = new Drawable("BGThin");
        private DrawableButton retry = new DrawableButton("Button_SimpleBlue", "Retry");
        private Drawable saveText = new Drawable();
        private Drawable timerText = new Drawable();
        private SimpleTimer retryTimer = new SimpleTimer();

        public ConnectionFailedIndicator()
        {
            this.background.NineRect = Drawable.DefaultNineRect;
            this.background.Height = 100;
            this.background.Width = FixedWidth;

            this.saveText.TextAreaWidth = FixedWidth;
            this.saveText.SetText("Unable to save progress", "Tiamat14", "center");
            this.timerText.TextAreaWidth = FixedWidth;
            this.timerText.SetText("00:00:00", "Tiamat14", "center");

            this.saveText.X = 3;
            this.saveText.Y = 10;
            this.timerText.X = 0;
            // The timer and the retry button stack under the message with 5 px gaps.
            this.timerText.Y = this.saveText.Y + this.saveText.TextHeight+5;
            this.retry.OnClick += this.RetryClicked;
            // Centered horizontally within the 200 px background.
            this.retry.X = (this.background.Width - this.retry.Width)/2;
            this.retry.Y = this.timerText.Y + this.timerText.TextHeight+5;

            this.addChild(this.background);
            this.addChild(this.saveText);
            this.addChild(this.timerText);
            this.addChild(this.retry);
        }

        private void RetryClicked()
        {
            this.retry.Enabled = false;

            // Don't let them spam the retry button
            this.retryTimer.Start(60.0f, this.RenableRetry);

            CrusadersGame.User.UserData.Instance.ForceSave(this.Saved);
        }

        private void RenableRetry()
        {
            this.retry.Enabled = true;
        }

        private void Saved(bool success)
        {
            // A failed save shows nothing; the button stays disabled until the timer fires.
            if (success)
            {
                GameDialogs.Instance.ShowPrettyMessageBox("Reconnected!", "Ok!", string.Empty, null, null, false);
            }
        }

        public void Show()
        {
            this.retry.Enabled = true;
            this.secondsShown = 0;
            this.timerText.SetText(Utils.FormatFixedSizeCountdown(this.secondsShown), "Tiamat14", "center");
            EnterFrameManager.Instance.Add(this, Update);
        }

        public void Hide()
        {
            EnterFrameManager.Instance.Remove(this);
        }

        protected void Update(float timeElapsed)
        {
            this.secondsShown += timeElapsed;

            // For example, when secondsShown goes from 0.98 to 1.02, the whole second changes from
            // 0 to 1 and the text is redrawn.
            if (this.lastSecondsShown != (int)this.secondsShown)
            {
                this.timerText.SetText(Utils.FormatFixedSizeCountdown(this.secondsShown), "Tiamat14", "center");
                this.lastSecondsShown = (int)this.secondsShown;
            }
        }
    }
}
