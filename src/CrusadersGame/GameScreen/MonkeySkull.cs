/*
 * Throws a spinning skull of random size along an arc toward the target. The lift above the
 * straight line and the spin are both worked out from the tween fraction and the flight time.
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
  public class MonkeySkull : Projectile
	{
    private float prevVal;
    private float rotationSpeed = 500;

    public MonkeySkull()
    {
      Speed = 950;
    }

    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      base.Go(controller, target, parentClip, onDone);
      ImpactGraphicName = "Effect_MeleeHit";

      if (projectileGraphic == null)
      {
        projectileGraphic = new Drawable("Effect_MonkeySkull");
        addChild(projectileGraphic);
        projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);

      }
      prevVal = 0f;
      ScaleX = ScaleY = 1.3f + (float)(Utils.RandomDouble() * .3);
      rotationSpeed =450 + (float)(Utils.RandomDouble() * 250);
    }

    protected override void UpdateMove(float val)
    {
      float X = (float)(target.X * val + startPos.x * (1-val));

      float sinT = (float)Math.Sin(Math.PI *0.25 );
      // The arc height is 40 plus 250 per second of flight, kept between 80 and 300; a 0.8-second
      // flight gives 240.
      float astep = Math.Max(80, Math.Min(300, 40 + timeToTarget * 250));

      // The sine runs from sin 45° up to 1 and back down, so the normalized lift is 0 at both ends
      // and equals astep at the middle.
      float Y = (float)((target.Y+targetOffsetY)* val + startPos.y * (1-val)) - (float)(Math.Sin(Math.PI* (0.250 + val * .500)) - sinT ) / (1-sinT) * astep;
      SetXYUnrounded(X, Y);

      if (trail != null)
      {
        trail.ParticleLayer.Z = target.Y + 5;
      }

      // val times timeToTarget is the elapsed time in seconds, so rotationSpeed is in degrees per
      // second.
      Rotation = rotationSpeed * val * timeToTarget;
      prevVal = val;
    }

    protected override void AddTrail()
    {

    }
  }
}
