/*
 * Draws a tinted screen overlay with an opening around a point. Four copies of one corner sprite,
 * mirrored into place and scaled together, frame the opening. Four rectangular strips cover the
 * rest of the screen above, left of, below and right of it. Layout positions all of this and can
 * be called again; any strip with no area is detached.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial
{
	public class TutorialHighlight : Drawable
	{
		public TutorialHighlight()
		{
			this.SetGameObjectName( "TutorialHighlight" );
			highlight.SetGameObjectName( "TutorialHighlight.highlight" );

			// The overlay ignores the mouse so clicks reach whatever lies under it.
			this.MouseEnabled = false;
			this.MouseChildren = false;

			// Unscaled corner width, read before any scaling is applied; Layout divides by it.
			baseSize = cornerTL.Width;
			highlight.addChild( cornerTL );
			highlight.addChild( cornerTR );
			highlight.addChild( cornerBL );
			highlight.addChild( cornerBR );
			// Negative scales mirror the single corner image into the other three corners.
			cornerTR.ScaleX = -1f;
			cornerBL.ScaleY = -1f;
			cornerBR.ScaleX = -1f;
			cornerBR.ScaleY = -1f;

			this.addChild( highlight );
			this.addChild( this.borderT );
			this.addChild( this.borderR );
			this.addChild( this.borderB );
			this.addChild( this.borderL );
		}

		/// <summary>
		/// Strips reach this far past each screen edge.
		/// </summary>
		private static readonly int BorderPad = 10;
		private float baseSize;
		private Drawable highlight = new Drawable();
		private Drawable cornerTL = new Drawable( "TutorialHighlightCorner" );
		private Drawable cornerTR = new Drawable( "TutorialHighlightCorner" );
		private Drawable cornerBL = new Drawable( "TutorialHighlightCorner" );
		private Drawable cornerBR = new Drawable( "TutorialHighlightCorner" );
		private Drawable borderT = new Drawable();
		private Drawable borderR = new Drawable();
		private Drawable borderB = new Drawable();
		private Drawable borderL = new Drawable();

		public void Layout( int x, int y, int radius, Color? color = null, float alpha = 0.2f )
		{
			// Default to black, but make sure we have the Alpha value set to 1;
			if ( color == null ) color = Color.black;
			// The tint's own alpha is forced to 1 so that transparency comes only from the alpha
			// argument.
			Color colorWithAlpha = new Color( color.Value.r, color.Value.g, color.Value.b, 1 );
			this.highlight.X = x;
			this.highlight.Y = y;
			// Scales the corner group so each corner spans radius; for example, a 50-wide corner
			// with radius 100 gets scale 2.
			this.highlight.ScaleX = radius / baseSize;
			this.highlight.ScaleY = radius / baseSize;

			cornerTL.Tint = colorWithAlpha;
			cornerTL.Alpha = alpha;
			cornerTR.Tint = colorWithAlpha;
			cornerTR.Alpha = alpha;
			cornerBL.Tint = colorWithAlpha;
			cornerBL.Alpha = alpha;
			cornerBR.Tint = colorWithAlpha;
			cornerBR.Alpha = alpha;

			var screenMinGlobal = GlobalToLocal( new UnityGameEngine.Utilities.VectorD( -BorderPad, -BorderPad ) );
			var screenMaxGlobal = GlobalToLocal( new UnityGameEngine.Utilities.VectorD( GameSettings.ScreenWidth + BorderPad, GameSettings.ScreenHeight + BorderPad ) );

			// Top and bottom strips span the full width, while the left and right strips fill only
			// the band from y - radius to y + radius beside the opening.
			SetupBorderClip( borderT, (int)screenMinGlobal.x, (int)screenMinGlobal.y, GameSettings.ScreenWidth + BorderPad, y - radius, colorWithAlpha, alpha );
			SetupBorderClip( borderL, (int)screenMinGlobal.x, y - radius, x - radius, y + radius, colorWithAlpha, alpha );
			SetupBorderClip( borderB, (int)screenMinGlobal.x, y + radius, GameSettings.ScreenWidth + BorderPad, (int)screenMaxGlobal.y, colorWithAlpha, alpha );
			SetupBorderClip( borderR, x + radius, y - radius, GameSettings.ScreenWidth + BorderPad, y + radius, colorWithAlpha, alpha );
		}

		private void SetupBorderClip( Drawable clip, int xMin, int yMin, int xMax, int yMax, Color color, float alpha )
		{
			int width = xMax - xMin;
			int height = yMax - yMin;
			// A strip with no width or height, for example when the opening touches a screen edge,
			// is removed instead of drawn, and is added back when a later Layout gives it area.
			if ( width > 0 && height > 0 )
			{
				this.addChild( clip );
				clip.X = xMin;
				clip.Y = yMin;
				clip.GetSprite().SetAsBox( width, height, color, color );
				clip.Alpha = alpha;
			}
			else
			{
				clip.RemoveFromParent();
			}
		}
	}
}
