/*
 * Moves a display object from its current position to a target, then plays an impact and reports
 * completion; subclasses change the path, trail and impact steps. Callers set X and Y before
 * calling Go, which records them as the start. Go then starts a linear tween whose length is
 * distance divided by speed, and the tween calls UpdateMove on each tick. When the tween ends,
 * MoveComplete runs Impact, which applies damage through DamageCallback and plays a pooled impact
 * animation. ImpactComplete then leads to Finished, which detaches everything and calls OnDone.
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
  public class Projectile : UnityGameEngine.Display.Drawable
	{
    public object UserData;
    public Action OnDone;

    private string          impactGraphicName;
    /// <summary>
    /// Setting the name also looks up and stores the matching ID, and setting null clears both, so
    /// the name and ID fields always refer to the same graphic.
    /// </summary>
    public string           ImpactGraphicName
    {
      get {return impactGraphicName;}
      set { impactGraphicName = value;
            if (impactGraphicName==null)
            {
              impactGraphicID = null;
            }
            else
            {
              impactGraphicID = GraphicFactory.Instance.GetGraphicDefByName(impactGraphicName).ID;
            }
          }
    }
    private int? impactGraphicID;
    public int? ImpactGraphicID
    {
      get {return impactGraphicID;}
      set { impactGraphicID = value;
            if (impactGraphicID==null)
            {
              impactGraphicName = null;
            }
            else
            {
              impactGraphicName = GraphicFactory.Instance.GetGraphicDefByID((int)impactGraphicID).Name;
            }
          }
    }
    /// <summary>
    /// The impact-animation frame at which ImpactComplete fires; null means it fires when the
    /// animation ends.
    /// </summary>
    protected int? impactFrame;

    protected Drawable parentClip;
    protected Drawable projectileGraphic;
    protected Vector2 startPos;
    protected Vector2 targetPos;
    protected Vector2 impactOffset = new Vector2();
    protected Target target;
    public bool BlurLine = false;
    protected BlurLine blur;
    protected float targetOffsetX = 0;

    public Vector2 StartPosition { get {return startPos;} }
    public Vector2 TargetPosition { get {return targetPos;} }
    public Target Target { get {return target;} }
    public float TargetOffsetY { get {return targetOffsetY;} set {targetOffsetY = value;} }
    public float TargetOffsetX { get {return targetOffsetX;} set {targetOffsetX = value;} }

    public IEffectSource Source;

    private int graphicID;
    public int GraphicID
    {
      get {return graphicID;}
      // Only a changed value loads a graphic, so assigning 0 to a fresh instance does nothing. The
      // graphic drawable is created on first use and then reused.
      set { if (value != graphicID)
            {

              graphicID = value;
              if (projectileGraphic == null)
              {
                projectileGraphic = new Drawable();
              }
              projectileGraphic.LoadFromGraphicID(graphicID);
              addChild(projectileGraphic);
            }
          }
    }

    protected bool flip;
    /// <summary>
    /// A negative ScaleX mirrors the projectile and all of its children, which is how shots moving
    /// left face left.
    /// </summary>
    public bool Flip { get {return flip;} set { flip = value; ScaleX = flip?-1:1;} }
    protected ParticleSystem trail;

    /// <summary>
    /// The float is the share of full damage for that call: 1 is a full hit, and IceStorm passes
    /// 1/50 per hit.
    /// </summary>
    public Func<Target,float,Projectile,List<MonsterTarget>> DamageCallback;
    public Func<Target,Projectile,List<MonsterTarget>> AOETargetCallback;

    protected SimpleTween moveTween = new SimpleTween();
    protected float targetOffsetY = -48f;
    /// <summary>
    /// Because this is static, every projectile shares one pool per impact graphic ID.
    /// </summary>
    private static Dictionary<int, ObjectPool<Drawable, int>> impactPool = new Dictionary<int, ObjectPool<Drawable, int>>();
    protected float timeToTarget;
    protected float speed = 1200;
    
    public float Speed {get {return speed;} set { speed = value;}}

    protected bool hasTrail = true;

    public bool HasTrail {get {return hasTrail;} set {hasTrail = value;}}

    protected CrusadersGameController controller;

    public virtual void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
    {
      this.parentClip = parentClip;
      this.controller = controller;

      if (BlurLine && blur == null)
      {
        blur = new BlurLine();
      }
      OnDone=onDone;
      this.target = target;
      // The blur is set up again on every Go and starts at the current position, one unit higher.
      if (BlurLine)
      {
        blur.Init("circle_14", 0.2f, 2, false);
        blur.Fade();
        parentClip.addChild(blur);
        blur.X = X;
        blur.Y = Y-1;
      }

      if (projectileGraphic!=null)
      {
        addChild(projectileGraphic);
        projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
      }

      // Starting at (0,0) with a target at (300,448) and the default Y offset of -48, targetPos is
      // (300,400). The distance is then 500, and at speed 1200 the flight lasts about 0.42
      // seconds.
      startPos = new Vector2(X, Y);
      targetPos = new Vector2(target.X+targetOffsetX, target.Y+targetOffsetY);
      Flip = startPos.x>targetPos.x;
      timeToTarget = (targetPos-startPos).magnitude / speed;
      moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, timeToTarget, false);
      moveTween.OnFinish = MoveComplete;
      parentClip.addChild(this);

      if (hasTrail)
      {
        AddTrail();
      }
    }

    /// <summary>
    /// Impact runs before the graphic is removed and the trail stopped. When no impact animation
    /// plays, Finished has already run inside Impact by the time these steps happen.
    /// </summary>
    protected virtual void MoveComplete()
    {
      Impact();

      if (projectileGraphic!=null)
      {
        projectileGraphic.RemoveFromParent();
      }

      if (trail != null && trail.Parent != null)
      {
        trail.Deactivate();
      }

    }

    protected virtual void Impact()
    {
      if (DamageCallback != null)
      {
        DamageCallback(target, 1, this);
      }

      target.AddHitEffect();

      DoImpactGraphic();
    }

    protected void DoImpactGraphic()
    {
      Drawable ImpactGraphic=null;

      // instead of pooling the graphic itself we pool a graph per graphics type, otherwise we could end up with
      // large pool of several graphics types. This prevents that, as it's common for the same type to be requested first, unload, then be second, etc.
      if (impactGraphicName != null)
      {
        GraphicDef def = GraphicFactory.Instance.GetGraphicDefByName(impactGraphicName);
        if (def!=null)
        {
          ImpactGraphic = GetImpactGraphic(def.ID);
        }
      }
      else if (impactGraphicID != null)
      {
        ImpactGraphic = GetImpactGraphic((int)impactGraphicID);
      }

      // There are three outcomes. A loaded animation with several frames plays at the target. A
      // graphic that is not loaded, or has one frame, completes at once and goes back to the pool.
      // No graphic at all completes straight away.
      if (ImpactGraphic!=null)
      {
        if (ImpactGraphic.Graphic.LoadStatus == GraphicDef.LoadState.Loaded && ImpactGraphic.TotalFrames > 1)
        {
          ImpactGraphic.X = impactOffset.x + target.X;
          ImpactGraphic.Y = impactOffset.y + target.Y;
          ImpactGraphic.Z = target.Y + 5;

          ImpactGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
          ImpactGraphic.StopAtEnd = true;
          parentClip.addChild(ImpactGraphic);
          ImpactGraphic.ClearFrameEvents();
          // When impactFrame falls inside the animation, completion fires at that frame (or at
          // once for frame 0), and the clip returns to the pool when the animation ends. Otherwise
          // both happen at the end.
          if (impactFrame != null && ImpactGraphic.TotalFrames > (int)impactFrame  )
          {
            if (impactFrame == 0)
            {
               ImpactComplete();
            }
            else
            {
              ImpactGraphic.SetFrameEvent(ImpactGraphic.GetSequence(), (int)impactFrame, ImpactComplete);
            }
            ImpactGraphic.AnimationCompleted = ReturnImpactGraphic;

          }
          else
          {
            ImpactGraphic.AnimationCompleted =  ImpactCompleteAndReturnImpactGraphic;
          }
        }
        else
        {
          ImpactCompleteAndReturnImpactGraphic(ImpactGraphic);
        }
      }
      else
      {
        ImpactComplete();
      }
    }

    void ImpactCompleteAndReturnImpactGraphic(Drawable clip)
    {
      ImpactComplete();
      ReturnImpactGraphic(clip);
    }

    void ImpactComplete(Drawable clip)
    {
      ImpactComplete();
    }

    protected virtual void ImpactComplete()
    {
      Finished();
    }

    void ReturnImpactGraphic(Drawable clip)
    {
      clip.RemoveFromParent();
      clip.stop();
      // A clip whose graphic ID has no pool is only removed and stopped, not pooled.
      if (clip.Graphic != null)
      {
        if (impactPool.ContainsKey(clip.Graphic.ID))
        {
          impactPool[clip.Graphic.ID].ReturnObject(clip);
        }
      }
    }

    private Drawable GetImpactGraphic(int id)
    {
      // A pool is created the first time its ID is requested.
      if (!impactPool.ContainsKey(id))
      {
        impactPool.Add(id, new ObjectPool<Drawable, int>());
      }

      return impactPool[id].GetNextObject(id);
    }

    /// <summary>
    /// Detaches the projectile and its blur and stops the trail, then calls OnDone last, so the
    /// callback runs after the projectile has already been removed.
    /// </summary>
    protected virtual void Finished()
    {
      if (parent != null)
      {
        parent.removeChild(this);
      }
      if (blur != null && blur.Parent != null)
      {
        blur.Parent.removeChild(blur);
      }
      if (trail != null && trail.Parent != null)
      {
        trail.Deactivate();
      }
      if (OnDone != null)
      {
        OnDone();
      }
    }

    protected virtual void AddTrail()
    {
      // The trail is built once and reused; later calls only reattach and reactivate it. The
      // particle layer goes into parentClip, while the emitter becomes a child of this projectile.
      if (trail == null)
      {

        trail = new ParticleSystem();
        trail.SpawnRate = 50;
        trail.SpawnShape = ParticleSystem.GetRadiusSpawnShape(10, 1, 1);
        trail.InitialVelocity = new Vector2(-10, -25);
        trail.VelocityJitter = new Vector2(10, 10);
        trail.TimeToLive = 3;
        trail.ScaleLerp.Add(new Vector2(1f, 1f), 0);
        trail.ScaleLerp.Add(new Vector2(2f, 2f), 1);
        trail.AlphaLerp.Add(0.1f, 0);
        trail.AlphaLerp.Add(0, 1);
      }
      parentClip.addChild(trail.ParticleLayer);
      addChild(trail);
      trail.Activate();
    }

    public void SetRotation()
    {
      // Math.Atan gives -90 to 90 degrees, so only the slope is set here; whether the shot faces
      // left or right comes from Flip's mirroring.
      Vector2 axis = targetPos - startPos;
      axis.Normalize();
      if (axis.magnitude > 0)
      {
        double r = Math.Atan(-axis.y / axis.x);
        r /= 0.017453292519943295;
        Rotation = (float)r;
      }
    }

    protected virtual void UpdateMove(float val)
    {
      // val runs from 0 to 1; at 0.5 the point lies midway between startPos and the target shifted
      // by targetOffsetY.
      float X = (float)(target.X * val + startPos.x * (1-val));
      float Y = (float)((target.Y+targetOffsetY)* val + startPos.y * (1-val));
      SetXYUnrounded(X, Y);
      if (trail != null)
      {
        // Keeps the trail's particles at the target's depth, 5 past its Y, which matches the
        // impact graphic's depth.
        trail.ParticleLayer.Z = target.Y + 5;
      }
      if (BlurLine)
      {
        blur.SetLine(targetPos - startPos);
        blur.ScaleX = blur.ScaleY = ScaleX;
      }

      SetRotation();
    }

    /// <summary>
    /// Passes the strength and duration to the game screen, which is reached through the global
    /// user data.
    /// </summary>
    protected void ShakeScreen(int strenth, float time)
    {
      var gameRef = CrusadersGame.User.UserData.Instance.GameRef;
      gameRef.GetGameScreen().ShakeScreen(strenth, time);
    }
	}
}
