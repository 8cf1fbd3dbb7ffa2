/*
 * Extends ProgressBar with a border frame, a bar graphic that is visible only where progressFill
 * masks it, and a second copy of the bar used as an outline mask for the fill glow. The
 * constructor builds the draw order from back to front: bar, bar mask, glow, text shadow, text,
 * and the border on top. Layout keeps the margins between the border and the inner pieces while
 * resizing to the requested size, then gives the bar's rectangle to the base class as the fill
 * area.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class ConsoleProgressBar : ProgressBar
    {
        Drawable progressBorder = new Drawable("MainScreen_AreaBorder");
        Drawable progressBar = new Drawable("MainScreen_ProgressBar_Green");
        Drawable progressBarMask = new Drawable("MainScreen_ProgressBar_Green");

        /// <summary>
        /// Each alternate graphic name replaces the default graphic when it is non-null;
        /// alternateBG is passed straight to the base constructor.
        /// </summary>
        public ConsoleProgressBar(string alternateBG = null, string alternateProgressBar = null, string alternateBorder = null) : base(alternateBG){
            // Turns the base fill into a mask, so the green bar added below shows only over the
            // filled portion.
            this.progressFill.SetMask((int) Drawable.MaskType.ProgressBar);

            if (alternateProgressBar != null){
                this.progressBar.LoadFromGraphicName(alternateProgressBar);
                this.progressBarMask.LoadFromGraphicName(alternateProgressBar);
            }
            this.addChild(this.progressBar);
            // The same nine-slice rectangle is used on the bar, the mask and the border, so all
            // three stretch alike.
            this.progressBar.NineRect = new Rect(0.2f, 0.5f, 0.8f, 0.501f);
            this.progressBar.SetMaskedBy(this.progressFill, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            this.addChild(this.progressBarMask);
            this.progressBarMask.NineRect = new Rect(0.2f, 0.5f, 0.8f, 0.501f);
            this.progressBarMask.SetMask((int) Drawable.MaskType.ProgressBarOutline);

            // Removing and re-adding an existing child moves it above the new bar. The glow is
            // then clipped to the bar's outline.
            this.removeChild(this.progressFillGlow);
            this.addChild(this.progressFillGlow);
            this.progressFillGlow.SetMaskedBy(this.progressBarMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            this.removeChild(this.progressTextShadow);
            this.addChild(this.progressTextShadow);

            this.removeChild(this.progressText);
            this.addChild(this.progressText);

            if (alternateBorder != null) {
                this.progressBorder.LoadFromGraphicName(alternateBorder);
            }
            // Added last so the border draws over every other piece.
            this.addChild(this.progressBorder);
            this.progressBorder.NineRect = new Rect(0.2f, 0.5f, 0.8f, 0.501f);
        }

        /// <summary>
        /// The order matters here: the margin calculations read the border's old Width and Height,
        /// which are only overwritten further down. Example: a 200-wide border with a 190-wide bar
        /// has a margin of 10, so Layout(300, h) makes the bar 290 wide and the border 300. The bar
        /// stays centred because its offset is half the margin both before and after the resize.
        /// </summary>
        public override void Layout(int width, int height)
        {
            this.lastWidth = width;
            this.lastHeight = height;

            this.progressBorder.X = 0;
            this.progressBorder.Y = 0;

            this.progressBG.X = this.progressBorder.X + (this.progressBorder.Width - this.progressBG.Width) / 2;
            this.progressBG.Y = this.progressBorder.Y + (this.progressBorder.Height - this.progressBG.Height) / 2;

            this.progressBar.X = this.progressBorder.X + (this.progressBorder.Width - this.progressBar.Width) /2;
            this.progressBar.Y = this.progressBorder.Y + (this.progressBorder.Height - this.progressBar.Height) / 2;

            this.progressBar.Width = width - (this.progressBorder.Width - this.progressBar.Width);
            this.progressBar.Height = height - (this.progressBorder.Height - this.progressBar.Height);

            this.progressBG.Width = width - (this.progressBorder.Width - this.progressBG.Width);
            this.progressBG.Height = height - (this.progressBorder.Height - this.progressBG.Height);

            this.progressBorder.Width = width;
            this.progressBorder.Height = height;

            // The outline mask copies the bar's final rectangle, so the glow is clipped to the
            // same area.
            this.progressBarMask.X =  this.progressBar.X;
            this.progressBarMask.Y = this.progressBar.Y;
            this.progressBarMask.Width = this.progressBar.Width;
            this.progressBarMask.Height = this.progressBar.Height;

            this.progressFill.X = this.progressBar.X;
            this.progressFill.Y = this.progressBar.Y;

            this.progressFillGlow.X = this.progressFill.X;
            this.progressFillGlow.Y = this.progressFill.Y;

            // These are base-class calls that take the bar's area as the maximum fill and then
            // refresh the fill width and text.
            this.SetProgressBarMaxSize(new Rect(this.progressBar.X, this.progressBar.Y, this.progressBar.Width, this.progressBar.Height));
            this.SetProgressBarWidth();

            this.UpdateText();
        }
		
		/// <summary>
		/// For right, the fill grows from the bar's left edge; otherwise it is mirrored and
		/// anchored at the right edge so it grows leftward. Layout resets the fill's X to the left
		/// edge but leaves ScaleX alone, so the leftward setting must be applied again after each
		/// Layout.
		/// </summary>
		public void SetProgressDirection(bool right){
			if (right) {
                this.progressFill.ScaleX = 1;
                this.progressFill.X = this.progressBar.X;
            } else {
                this.progressFill.ScaleX = -1;
                this.progressFill.X = this.progressBar.X + this.progressBar.Width;
            }
		}
    }
}
