/*
 * Sweeps a rotated bright line through an additive mask in a loop. Start waits half a random
 * delay, a tween moves the line from top to bottom, and its finish waits the full delay before
 * calling Start again. Stop breaks the loop and resets the line.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Loot
{
	public class HighTierCardShine : Drawable
	{
		private static int maskLayer = 15;

		public int ShineRotation = 18;
		public int ShineHeight = 44;

		public float ShineDuration = 0.5f;
		public float ShineDelay = 1;

		private Drawable shineMask = new Drawable("CardFront_ShineMask");
		private Drawable brightLine = new Drawable("CardShine_Line");

		private Color shineColor = new Color(1, 1, 1, 0.62f);

		private int top = -30;
		private int bottom = 100;

		private SimpleTween movementTween = new SimpleTween();

		SimpleTimer delayTimer = new SimpleTimer();

		public HighTierCardShine()
		{
			addChild(shineMask);
			addChild(brightLine);

			shineMask.Additive = true;

			// Instances cycle through mask layers 16 to 20, then 15, so the first instance gets 16
			// and the sixth gets 15.
			maskLayer++;
			if (maskLayer > 20)
				maskLayer = 15;

			shineMask.SetMask(maskLayer);
			brightLine.SetMaskedBy(shineMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

			Layout();
		}

		public void Start()
		{
			brightLine.Y = top;
			movementTween.Stop();
			delayTimer.Stop();
			// The delay is between 1 and 2 seconds; for example, 1.4 waits 0.7 s before the sweep
			// and 1.4 s after it.
			ShineDelay = 1 + (float)Utils.RandomDouble();
			delayTimer.Start(ShineDelay / 2, StartShine);
		}

		private void StartShine()
		{
			movementTween.Init(Shine, SimpleTween.EaseLinear, 0, 1, ShineDuration);
			movementTween.OnFinish = delegate { delayTimer.Start(ShineDelay, Start); };
		}

		public void Shine(float percent)
		{
			brightLine.Y = top + (bottom - top) * percent;
		}

		public void Stop()
		{
			brightLine.Y = top;
			delayTimer.Stop();
			movementTween.Stop();
		}

		public void Layout()
		{
			brightLine.X = shineMask.Width / 2;
			brightLine.Rotation = ShineRotation;
			// With the default 44, the line runs from 44 above the mask to 88 past its height,
			// clearing it at both ends.
			bottom = (int)(shineMask.Height + ShineHeight * 2);
			top = -ShineHeight;
		}
	}
}
