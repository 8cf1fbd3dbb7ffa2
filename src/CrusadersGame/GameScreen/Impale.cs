/*
 * Fires a fast, straight bolt that overshoots its target and hits every monster the area callback
 * returns. Go aims at a point 1600 units from the start along the line to the target. The tween
 * moves toward that point over the time the base computed for the real target, so a closer target
 * makes the bolt cover the same 1600 units faster. Damage is dealt once, in ImpactComplete, after
 * the per-monster hit effects are returned to their pool.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using CrusadersGame.User;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
  public class Impale : Projectile
	{
    private Vector2               extendedTarget = new Vector2();
    private ObjectPool<Drawable>  hitEffectPool = new ObjectPool<Drawable>();
    private List<Drawable>        usedHitEffects = new List<Drawable>();

    public Impale()
    {
      // Setting GraphicID creates and loads the projectile graphic through the base setter, and
      // setting ImpactGraphicID also fills in the impact name.
      BlurLine = true;
      Speed = 2600;
      GraphicID = 843;

      ImpactGraphicID = 844;

      impactOffset.y = -60;
    }

    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      base.Go(controller, target, parentClip, onDone);

      Vector2 targetPoint = new Vector2(target.X, target.Y);
      Vector2 diff = targetPoint - startPos;

      // For a start of (0,0) and a target of (300,400), the unit direction (0.6,0.8) times 1600
      // gives an extended point of (960,1280).
      Vector2 cn = diff.normalized * 1600;
      extendedTarget = new Vector2(startPos.x + cn.x, startPos.y + cn.y);
    }

    protected override void UpdateMove(float val)
    {
      X = (float)(extendedTarget.x * val + startPos.x * (1-val));
      Y = (float)((extendedTarget.y+targetOffsetY)* val + startPos.y * (1-val));

      if (trail != null)
      {
        trail.ParticleLayer.Z = target.Y + 5;
      }

      Vector2 currentPos = new Vector2(X, Y);

      Vector2 diff = currentPos - startPos;

      // Near the start the offset from startPos is close to zero, so it is shifted 50 to the left
      // to give the blur line a usable direction.
      if (diff.magnitude < 50)
      {
        diff -= new Vector2(50, 0);
      }

      // The blur line always spans 2000 units from startPos in the current direction of travel.
      Vector2 cn = diff.normalized * 2000;
      Vector2 blurEnd = new Vector2(startPos.x + cn.x, startPos.y + cn.y);

      if (BlurLine)
      {
        blur.SetLine(blurEnd - startPos);
        blur.ScaleX = blur.ScaleY = ScaleX;
      }

      SetRotation();
    }

    void AddHitEffect(MonsterTarget t)
    {
      Drawable impact = hitEffectPool.GetNextObject();
      impact.LoadFromGraphicName("Effect_Impale_Hit");
      impact.gotoAndPlay(0, Drawable.PlayMode.Forwards);
      impact.StopAtEnd = true;
      usedHitEffects.Add(impact);

      // The effect goes into the monster's own clip, so its Y is relative to the monster; with
      // impactOffset.y at -60 it sits at 60.
      impact.Y = -impactOffset.y;
      t.AddClipToMonster(impact);
    }

    protected override void Impact()
    {
      List<MonsterTarget> monsterTargets = AOETargetCallback(target, this);
      foreach (MonsterTarget t in monsterTargets)
      {
        AddHitEffect(t);
      }

      DoImpactGraphic();
    }

    /// <summary>
    /// Every per-monster effect goes back to the pool first, then one full-damage call is made for
    /// the main target.
    /// </summary>
    protected override void ImpactComplete()
    {
      foreach (Drawable d in usedHitEffects)
      {
        hitEffectPool.ReturnObject(d);
        d.RemoveFromParent();
      }

      if (DamageCallback != null)
      {
        DamageCallback(target, 1, this);
      }

      target.AddHitEffect();

      base.ImpactComplete();
    }

    protected override void AddTrail()
    {

    }
  }
}
