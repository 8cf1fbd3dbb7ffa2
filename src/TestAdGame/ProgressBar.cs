 /*
  * Horizontal bar made of a background box and a fill inset by one pixel, whose width SetProgress
  * rescales.
  */
 using UnityEngine;
 using UnityGameEngine.Display;

 namespace TestAdGame {
	 public class ProgressBar : Drawable {
		 private Color barColor;
		 private int width;
		 private int height;
		 private Drawable background = new Drawable();
		 private Drawable bar = new Drawable();

		 public ProgressBar(int width, int height, Color barColor, Color bgColor) {
			 this.width = width;
			 this.height = height;
			 this.barColor = barColor;
			 this.addChild(background);
			 this.addChild(bar);
			 background.GetSprite().SetAsBox(width, height, bgColor, bgColor);
			 bar.GetSprite().SetAsBox(width-2, height-2, barColor, barColor);
			 bar.X = 1;
			 bar.Y = 1;
		 }

		 public void SetProgress(float percent) {
			 if(percent <= 0) {
				 percent = 0;
			 }

			 if(percent > 1) {
				 percent = 1;
			 }

			// percent is clamped to 0..1 and the width is truncated; at width 160 and 0.5, the
			// fill is 158 * 0.5 = 79 pixels.
			bar.GetSprite().SetAsBox((int)((width-2) * percent), height-2, barColor, barColor);
		 }
	 }
 }
