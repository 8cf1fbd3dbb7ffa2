/*
 * Draws a framed box with flair pieces on its top corners and a chain on each side; the right
 * chain and flair are mirrored by a negative X scale. Both chains are masked by a box that runs
 * from the left chain's X to the right chain's X, with the background height minus 8, which clips
 * them to that region. The constructor calls Layout with its defaults of -1, so that first layout
 * uses -1 for both sizes.
 */
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Display.DrawableProperties;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class BottomBarTopPiece : Drawable
	{
		private Drawable background = new Drawable("BottomBar_AbilityBG");
		private Drawable leftChain = new Drawable("BottomBar_AbilitiyBGChain");
		private Drawable rightChain = new Drawable("BottomBar_AbilitiyBGChain");
		private Drawable topLeftFlair = new Drawable("BorderFlair_4");
		private Drawable topRightFlair = new Drawable("BorderFlair_4");

		private Drawable chainMask = new Drawable();

		public BottomBarTopPiece()
		{
			background.NineRect = Drawable.DefaultNineRect;
			background.MouseEnabled = false;
			rightChain.ScaleX = -1;
			topRightFlair.ScaleX = -1;

			chainMask.SetMask(MaskableID.BASE);
			leftChain.SetMaskedBy(chainMask,
					Masked.MaskType.Mask);
			rightChain.SetMaskedBy(chainMask,
					Masked.MaskType.Mask);

			addChild(chainMask);
			addChild(leftChain);
			addChild(rightChain);
			addChild(background);
			addChild(topLeftFlair);
			addChild(topRightFlair);

			Layout();
		}

		public virtual void Layout(int width = -1, int height = -1)
		{
			background.Width = width;
			background.Height = height;

			topLeftFlair.X = -6;
			topLeftFlair.Y = -7;
			topRightFlair.X = background.Width + 4;
			topRightFlair.Y = topLeftFlair.Y;

			leftChain.X = background.X - leftChain.Width + 6;
			leftChain.Y = background.Height - leftChain.Height - 2;
			// The mirrored chain is placed by adding its absolute width past the right edge, less
			// 9, because it is flipped.
			rightChain.X = background.X + background.Width + Mathf.Abs(rightChain.Width) - 9;
			rightChain.Y = leftChain.Y;

			chainMask.X = leftChain.X;
			chainMask.Y = background.Y;
			// The mask is rebuilt on every Layout, so it tracks the chain positions computed just
			// above.
			chainMask.GetSprite().SetAsBox((int)(rightChain.X - leftChain.X), (int)(background.Height - 8), Color.white, Color.white);
		}
	}
}
