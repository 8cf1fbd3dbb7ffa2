/*
 * A straight, blurred thrown projectile that relies fully on the base Projectile for flight,
 * impact and its pooled hit animation; only its speed and graphics differ.
 */
using UnityEngine;
using System;
using CrusadersGame.User;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
  public class Knife : Projectile
	{
    public Knife()
    {
      Speed = 2200;
      BlurLine = true;
      GraphicID = 1034;
      ImpactGraphicID = 755;
    }

    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      base.Go(controller, target, parentClip, onDone);
    }

    protected override void MoveComplete()
    {
      base.MoveComplete();
    }

    /// <summary>
    /// The empty override means there is no particle trail, even when HasTrail is set.
    /// </summary>
    protected override void AddTrail()
    {

    }
  }
}
