/*
 * Plays a short area-complete banner: a translucent black box sweeps in from the left, the text
 * pops in rotated and overscaled, then settles through three chained scale tweens. After one
 * second the box sweeps out to the right while the text fades, and the banner removes itself when
 * that finishes. Show starts the sequence on a given parent; Layout sets the box size and centres
 * the text holder.
 */
using CrusadersGame.GameScreen.UIComponents.TopBar;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class AreaComplete : Drawable
	{
		/// <summary>
		/// Solid box whose drawn width the tweens change each frame.
		/// </summary>
		Drawable background = new Drawable();
		Drawable areaComplete = new Drawable("AreaCompleteText");
		/// <summary>
		/// Holds the text at the centre so rotation and scaling pivot around the middle, since
		/// Layout offsets the text by half its size.
		/// </summary>
		Drawable textHolder = new Drawable();

		SimpleTween boxTween = new SimpleTween();
		SimpleTween scaleTween = new SimpleTween();
		SimpleTween rotationTween = new SimpleTween();
		SimpleTimer hideTimer = new SimpleTimer();

		Color boxColor = new Color(0f, 0f, 0f, 0.6f);

		/// <summary>
		/// Defaults used until Layout supplies the real size.
		/// </summary>
		int layoutWidth = 1000;
		int layoutHeight = 1000;

		public AreaComplete()
		{
			this.addChild(background);
			this.textHolder.addChild(this.areaComplete);
		}

		public Drawable AreaCompleteIcon
		{
			get
			{
				return this.areaComplete;
			}
		}

		public void Show(Drawable parentClip)
		{
			parentClip.addChild(this);

			// Detaching the text holder hides text left from an earlier showing until
			// StartTextTweens adds it again after 0.15 seconds.
			this.removeChild(this.textHolder);
			this.background.X = 0;
			this.areaComplete.Alpha = 1;
			// Draws a zero-width box at once so nothing shows before the first tween frame.
			this.UpdateBoxTween(0);

			this.boxTween.Init(UpdateBoxTween, SimpleTween.QuadEaseIn, 0f, 1f, 0.3f, false);
			// Clears the Hide callback that StartHide may have left on the shared box tween.
			this.boxTween.OnFinish = null;

			SimpleTimer textStart = new SimpleTimer(0.15f, StartTextTweens, false);
			this.hideTimer.Start(1f, StartHide, false);
		}

		/// <summary>
		/// Percent from 0 to 1 scales the box width; e.g. 0.5 with width 1000 draws a box 500 wide.
		/// </summary>
		public void UpdateBoxTween(float percent)
		{
			this.background.GetSprite().SetAsBox((int)(percent * this.layoutWidth), this.layoutHeight, this.boxColor, this.boxColor);
		}

		/// <summary>
		/// Scale runs 1.3 to 0.9 over 0.3 seconds, then ScaleMid runs 0.9 to 1.1 and ScaleEnd 1.1
		/// to 1, each over 0.1 seconds.
		/// </summary>
		private void StartTextTweens()
		{
			this.addChild(textHolder);
			this.textHolder.Rotation = 15;
			float overScale = 1.3f;
			this.textHolder.ScaleX = this.textHolder.ScaleY = overScale;

			this.scaleTween.Init((float s) => { textHolder.ScaleX = textHolder.ScaleY = s; }, SimpleTween.QuadEaseOut, overScale, 0.9f, 0.3f, false);
			this.scaleTween.OnFinish = ScaleMid;
			
			this.rotationTween.Init((float r) => { textHolder.Rotation = r; }, SimpleTween.QuadEaseOut, this.Rotation, 0, 0.6f, false);
		}

		public void ScaleMid()
		{
			this.scaleTween.Init((float s) => { this.textHolder.ScaleX = this.textHolder.ScaleY = s; }, SimpleTween.QuadEaseOut, 0.9f, 1.1f, 0.1f, false);
			this.scaleTween.OnFinish = ScaleEnd;
		}

		public void ScaleEnd()
		{
			this.scaleTween.Init((float s) => { this.textHolder.ScaleX = this.textHolder.ScaleY = s; }, SimpleTween.QuadEaseOut, 1.1f, 1f, 0.1f, false);
			this.scaleTween.OnFinish = null;
		}

		public void StartHide()
		{
			this.boxTween.Init(UpdateBoxTweenOut, SimpleTween.QuadEaseIn, 0f, 1f, 0.3f, false);
			this.boxTween.OnFinish = Hide;
		}

		public void UpdateBoxTweenOut(float percent)
		{
			this.areaComplete.Alpha = 1 - percent;
			// The left edge moves right while the width shrinks, so the right edge stays at
			// layoutWidth; e.g. percent 0.25 with width 1000 gives X 250 and width 750.
			this.background.X = percent * this.layoutWidth;
			this.background.GetSprite().SetAsBox((int)(this.layoutWidth - this.background.X), this.layoutHeight, this.boxColor, this.boxColor);
		}

		public void Hide()
		{
			this.RemoveFromParent();
		}

		public void Layout(int width, int height)
		{
			this.layoutWidth = width;
			this.layoutHeight = height;
			this.areaComplete.X = -this.areaComplete.Width / 2f;
			this.areaComplete.Y = -this.areaComplete.Height / 2f;
			this.textHolder.X = width / 2;
			this.textHolder.Y = height / 2;
        }
    }
}
