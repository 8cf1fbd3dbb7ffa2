/*
 * A straight, blurred bolt that uses the base flight and impact, with its graphic drawn at 1.2
 * times normal size.
 */
using UnityEngine;
using System;
using CrusadersGame.User;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
  public class OgreBolt : Projectile
	{
    public OgreBolt()
    {
      Speed = 1700;
      BlurLine = true;
      GraphicID = 2728;
    }

    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      base.Go(controller, target, parentClip, onDone);
    }

    protected override void UpdateMove(float val)
    {
      // The scale is set on every frame before the base movement, which leaves the graphic's scale
      // unchanged.
      projectileGraphic.ScaleY = 1.2f;
      projectileGraphic.ScaleX = 1.2f;
      base.UpdateMove(val);
    }
  }
}
