/*
 * Flies a pulsing missile along a curve that bows sideways by a random amount, with alternate
 * missiles bowing in opposite directions. Go picks the bend size and the step used to sample the
 * curve. GetPointOnPath computes positions on the curve, and UpdateMove places the graphic there
 * and turns it along the curve. Damage, impact and finishing come from the base class.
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
  public class MagicMissile : Projectile
	{
    public MagicMissile()
    {
      Speed = 1200;
      impactOffset.y = -30;
    }

    private float amountBack = 0.1f;

    private float randomDeflection = 0;

    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      base.Go(controller, target, parentClip, onDone);

      ImpactGraphicName = "Effect_MagicMissile_Hit";

      if (projectileGraphic == null)
      {
        projectileGraphic = new Drawable("Effect_MagicMissile_Particle");
      }

      projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
      addChild(projectileGraphic);

      float dist = Vector2.Distance(new Vector2(target.X, target.Y), startPos);
      float maxDist = 1300f;
      float distRatio = dist / maxDist;
      // The bend grows with distance. At 650 units the ratio is 0.5, which gives a bend of 25 to
      // 50 units. The static randomDirection flips sign for every missile of this class.
      randomDeflection = (50 + (float)(Utils.RandomDouble() * 50)) * randomDirection * distRatio;
      randomDirection *= -1;

      // Points 25 units ahead and behind are sampled to find the tangent; at 650 units this is
      // about 0.038 of the path.
      amountBack = 25 / dist;
    }

    protected Vector2 GetPointOnPath(float percent)
    {
      Vector2 retval;
      retval = new Vector2();
      // A parabola that is 0 at both ends and equals randomDeflection at the middle; at percent
      // 0.25 it gives 0.75 of it.
      float sY = ((percent*2-1) * (percent*2-1) * -1 + 1) * randomDeflection;

      retval.x = (float)(target.X * percent + startPos.x * (1-percent));
      retval.y = (float)((target.Y+targetOffsetY) * percent + startPos.y * (1-percent)) + sY;

      return retval;
    }

    protected override void UpdateMove(float val)
    {
      if (trail != null)
      {
        trail.ParticleLayer.Z = target.Y + 5;
      }

      // The scale pulses between 0.5 and 1.0 as the sine runs from -1 to 1.
      projectileGraphic.ScaleY = projectileGraphic.ScaleX =  0.5f + ((float)Math.Sin(val*24) + 1) / 4;
      projectileGraphic.ScaleX *= Flip ? -1 : 1;

      Vector2 pointOnPath = GetPointOnPath(val);
      
      SetXYUnrounded(pointOnPath.x, pointOnPath.y);
      // Depth switches halfway through the flight, from the start's Y to just past the target's Y.
      Z = val<0.5f ? startPos.y : target.Y+5;

      Vector2 next = GetPointOnPath(val + amountBack);
      Vector2 prev = GetPointOnPath(val - amountBack);

      Vector2 axis = next - prev;
      axis.Normalize();
      if (axis.magnitude > 0)
      {
        double r = Math.Atan2(-axis.y * (Flip?-1:1), axis.x);
        // Dividing by π/180 turns the angle into degrees, and the Y sign follows Flip because the
        // whole projectile is mirrored.
        r /= 0.017453292519943295;

        projectileGraphic.Rotation = (float)r;
      }
    }

    protected override void AddTrail()
    {
      // Built once with dense, short-lived particles and reused on later shots.
      if (trail == null)
      {


        trail = new ParticleSystem();
        trail.SpawnRate = 250;
        trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(12, 1, 1);
        trail.InitialVelocity = new Vector2(-10, 0);
        trail.VelocityJitter = new Vector2(10, 0);
        trail.TimeToLive = 0.3f;
        
        trail.SetParticleGraphics("MagicMissileParticle01", "MagicMissileParticle02", "MagicMissileParticle03");
        trail.ScaleLerp.Add(new Vector2(0.2f, 0.2f), 0);
        trail.ScaleLerp.Add(new Vector2(1.0f, 1.0f), 0.1f);
        trail.ScaleLerp.Add(new Vector2(0.5f, 0.5f), 1);
        trail.AlphaLerp.Add(0.5f, 0);
        trail.AlphaLerp.Add(0, 1);
        trail.TintLerp.Add(new Color(172f/255.0f, 243f/255.0f, 250f/255.0f));
      }
      parentClip.addChild(trail.ParticleLayer);
      addChild(trail);
      trail.Activate();
    }
    

    private static int randomDirection = 1;
	}
}
