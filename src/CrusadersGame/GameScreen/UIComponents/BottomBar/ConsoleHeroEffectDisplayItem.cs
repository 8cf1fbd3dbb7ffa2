/*
 * Draws one square effect slot: a bordered box over a background. When an effect is given, the
 * effect's graphic and a corner icon are drawn between them. Init chooses a filled or empty slot,
 * and Layout scales the slot by a factor.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
  public class ConsoleHeroEffectDisplayItem : Drawable
  {
  	private const int boxWidth = 44;
  	private const int boxHeight = 44;
  	private const int boxBackgroundWidth = 26;
  	private const int boxBackgroundHeight = 26;

    Drawable box = new Drawable( "MainScreen_UpgradeBorder" );
    Drawable boxBackground = new Drawable( "MainScreen_UpgradeBG" );
    Drawable icon = new Drawable( "MainScreen_UpgradeUp" );

    UniformScaledGraphic effectGraphic = new UniformScaledGraphic();

    public ConsoleHeroEffectDisplayItem()
    {
      addChild( boxBackground );
      boxBackground.NineRect = Drawable.DefaultNineRect;

      addChild( box );
      box.NineRect = Drawable.DefaultNineRect;
    }

    public void Init(Effects.Effect effect = null)
    {
      // Empty slot: the effect graphic and corner icon are taken off, leaving only the background
      // and border.
      if( effect == null )
      {
        this.removeChild( effectGraphic );
        this.removeChild( icon );
      }
      else
      {
        // Children are re-added in drawing order: background, effect graphic, border, corner icon.
        // The border is removed first so that on re-adding it comes after the graphic.
        this.removeChild( box );
        this.addChild( boxBackground );
        this.addChild( effectGraphic );
        this.addChild( box );
        this.addChild( icon );
        this.effectGraphic.SetGraphicByID( effect.Def.GraphicId );
      }
    }

    public void Layout( float width, float height, float scale )
    {
      box.Width = boxWidth * scale;
      box.Height = boxHeight * scale;

      // The inset is a fixed 18 regardless of scale, split evenly on both sides. At scale 1 the
      // box is 44, and the background is 26 at offset 9.
      boxBackground.Width = box.Width - ( 18 );
      boxBackground.Height = box.Height - ( 18 );
      boxBackground.X = ( box.Width - boxBackground.Width ) / 2;
      boxBackground.Y = ( box.Height - boxBackground.Height ) / 2;

      effectGraphic.SetSize( (int)boxBackground.Width, (int)boxBackground.Height, 4 );
      effectGraphic.X = boxBackground.X;
      effectGraphic.Y = boxBackground.Y;

      // The corner icon is pinned to the background's top-right corner by subtracting its own
      // width.
      icon.X = boxBackground.X + boxBackground.Width - icon.Width;
      icon.Y = boxBackground.Y;
    }

  }
}
