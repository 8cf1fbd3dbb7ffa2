/*
 * Drops a storm of ice particles on one target instead of flying a projectile to it. Go places the
 * emitter 600 units left of the target at Y = -50. The move tween never changes the position; it
 * only sets how long the storm lasts before MoveComplete runs. Each particle that falls below the
 * target's Y spawns a pooled hit, and the first 50 such hits each deal a 1/50 share of damage.
 * When the tween ends, emission stops, a final hit plays, and HitComplete deals the share still
 * owed, so the shares add up to 1 before Finished runs.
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
  public class IceStorm : Projectile
	{
		private float amountBack = 0.1f;

    /// <summary>
    /// Speed 400 with a zero target offset sets the storm's length. For a target at Y 200, the
    /// distance from (X-600, -50) to (X, 200) is 650, so the storm lasts 650 / 400 = 1.625 seconds.
    /// </summary>
    public IceStorm()
    {
      Speed = 400;
      targetOffsetY = 0;
    }

    private float randomDeflection = 0;
    private ParticleSystem stormParticles;

    /// <summary>
    /// base.Go is not called, so no blur line, trail or projectile graphic is set up; only the
    /// timing tween, the parent link and the storm particles are.
    /// </summary>
    public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      this.parentClip = parentClip;
      this.controller = controller;
      OnDone=onDone;
      this.target = target;
      startPos = new Vector2(target.X-600, -50);
      targetPos = new Vector2(target.X, target.Y+targetOffsetY);
      X = startPos.x;
      Y = startPos.y;
      Flip = startPos.x>targetPos.x;

      timeToTarget = (targetPos-startPos).magnitude / Speed;
      moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget, false);
      moveTween.OnFinish = MoveComplete;
      parentClip.addChild(this);

      // Reset on each shot so that the 50-share damage budget starts fresh when an instance is
      // reused.
      impactCount = 0;

      StartStorm();
    }

    protected void StartStorm()
    {
      // The emitter is built once and reused on later calls; only the attach and Activate steps
      // below repeat.
      if (stormParticles == null)
      {
        stormParticles = new ParticleSystem();
        stormParticles.SpawnRate = 20;
        stormParticles.SpawnShape = ParticleSystem.GetRadiusSpawnShape(60, 1, 1);
        stormParticles.InitialVelocity=new Vector2(0, 0);
        stormParticles.VelocityJitter=new Vector2(200, 200);
        stormParticles.TimeToLive=3;
        stormParticles.SetParticleGraphics("Effect_IceStorm_Projectile");
        stormParticles.BaseScale = 0.5f;
        stormParticles.ScaleJitter = 0.4f;

        stormParticles.TintLerp.Add(new Color(0.6f,0.9f,0.9f));
        stormParticles.TintLerp.Add(new Color(0.6f,0.9f,0.9f));
        stormParticles.TintLerp.Add(new Color(0.6f,0.9f,0.9f));

        stormParticles.EmitterAngleRange = new ParticleSystem.EmitterAngleRangeInfo()
        {
          MinAngle = -45,
          MaxAngle = -45,
          Velocity = 1800,
          VelocityJitter = 60,
        };


        // effector comes from a field initializer, so it already exists here; its callback is
        // where falling particles turn into hits.
        effector.ParticleUpdate = CustomParticleUpdate;
        stormParticles.ParticleEffectors.Add(effector);
      }
      parentClip.addChild(stormParticles.ParticleLayer);
      addChild(stormParticles);
      stormParticles.Activate();
    }

    void CustomParticleUpdate(float timeElapsed, Particle p)
    {
      // A particle that passes below the target's Y counts as one hit. Its age is then set to 100,
      // far beyond the 3-second TimeToLive set above.
      if (p.Y>target.Y)
      {
        AddImpact( (int)p.X, (int)p.Y);
        p.TimeAlive = 100;
      }
    }

    ParticleEffector effector = new ParticleEffector();


    protected override void UpdateMove(float val)
    {
    }


    protected void AddImpact(int x, int y)
    {
      Drawable impact = impactPool.GetNextObject();
      impact.LoadFromGraphicName("Effect_IceStorm_Hit");
      impact.X = x;
      impact.Y = y;
      impact.gotoAndPlay(0, Drawable.PlayMode.Forwards);
      impact.StopAtEnd = true;
      impact.Z = impact.Y + 15;
      parentClip.addChild(impact);
      impact.AnimationCompleted = RemoveImpact;

      ShakeScreen(4, 0.1f);
      // Only the first 50 hits carry damage, at 1/50 each; later hits still play and shake the
      // screen.
      if (DamageCallback != null && impactCount < damageImpacts)
      {
        DamageCallback(target, 1f / damageImpacts, this);
      }
      impactCount++;
      Debug.Log("impact" + impactCount);

    }

    void RemoveImpact(Drawable impact)
    {

      impact.RemoveFromParent();
      impactPool.ReturnObject(impact);

    }

    ObjectPool<Drawable> impactPool = new ObjectPool<Drawable>();

    private int impactCount = 0;
    private int damageImpacts = 50;

    protected Drawable impact = new Drawable("Effect_IceStorm_Hit");

    /// <summary>
    /// The callback here passes a share of 0; the damage still owed waits for HitComplete.
    /// </summary>
    protected override void MoveComplete()
    {
      stormParticles.Deactivate();

      if (DamageCallback != null)
      {
        DamageCallback(target, 0, this);
      }

      ShakeScreen(5, 0.2f);

      // The timer runs for the hit animation's frame count at 30 frames per second, so 15 frames
      // gives 0.5 seconds.
      SimpleTimer AnimTimer = new SimpleTimer(impact.TotalFrames / 30f, HitComplete);


      parentClip.addChild(impact);
      impact.X = X;
      impact.Y = Y;
      impact.gotoAndPlay(0, Drawable.PlayMode.Forwards);
      impact.StopAtEnd = true;
      impact.Z = impact.Y + 15;
    }

    protected void HitComplete()
    {
      parentClip.removeChild(impact);

      if (impactCount < damageImpacts && DamageCallback != null )
      {
        if (impactCount < damageImpacts)
        {
          // Reports the share that was not yet dealt. For example, after 30 impacts: (50 - 30) / 50
          // = 0.4.
          DamageCallback(target, 1f / damageImpacts * (damageImpacts - impactCount), this);
        }
      }

      Finished();
    }

    protected override void AddTrail()
    {

    }

    private static int randomDirection = 1;
  }
}
