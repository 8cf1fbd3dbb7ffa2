/*
 * Plays a chest-opening burst made of a rotating, scaling flash drawn twice, two short particle
 * bursts pushed outward, and a fading haze. Call order matters: the constructor configures the
 * particle systems once, Init must then bind a chest (every later step reads parentChest), and
 * StartExposion runs the sequence. One SimpleTween is reused for both phases: it first grows the
 * burst, then its finish handler re-arms it to shrink the burst, starts the haze fade and fires
 * the midway callback. The done callback runs only when the shrink phase ends.
 */
using System;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

public class ChestExplosionEffects : Drawable
{
    /// <summary>
    /// Drawn inside the chest at full scale.
    /// </summary>
    private Drawable explosionDrawable = new Drawable("ChestOpenEffect_Burst");
    /// <summary>
    /// Same graphic, placed in the chest's parent at the chest's position, drawn additively at half
    /// the main burst's scale.
    /// </summary>
    private Drawable miniExplosionDrawable = new Drawable("ChestOpenEffect_Burst");
    private CrusadersGame.Dialogs.OpenChest.Chest parentChest;

    private ParticleSystem smallParticles = new ParticleSystem();
    private ParticleEffectorForceFromPosition smallParticlesEffector = new ParticleEffectorForceFromPosition(Vector2.zero);
    private ParticleSystem roundParticles = new ParticleSystem();
    private ParticleEffectorForceFromPosition roundParticlesEffector = new ParticleEffectorForceFromPosition(Vector2.zero);
    private SimpleTween explosionTween = new SimpleTween();
    private SimpleTimer timer = new SimpleTimer();
    private Drawable haze = new Drawable("ChestOpenEffect_Haze");
    private SimpleTween hazeFade = new SimpleTween();
    /// <summary>
    /// Endpoints for UpdateExplosion's linear mapping, reset on each StartExposion.
    /// </summary>
    private float alphaMin;
    private float alphaMax;
    private float rotationMin;
    private float rotationMax;
    private float scaleMin;
    private float scaleMax;

    public ChestExplosionEffects()
    {
        explosionDrawable.MouseEnabled = false;
        miniExplosionDrawable.MouseEnabled = false;
        SetUpSmallParticles();
        SetUpRoundParticles();
    }

    /// <summary>
    /// May be called again for a new chest, because the Init helpers detach the particle systems
    /// before re-attaching them.
    /// </summary>
    public void Init(CrusadersGame.Dialogs.OpenChest.Chest parentChest)
    {
        this.parentChest = parentChest;
        InitSmallParticles();
        InitRoundParticles();
    }

    /// <summary>
    /// Requires Init to have run first. The particles are only active for 0.1 before the timer
    /// deactivates them, so this gives one short burst rather than a continuous stream.
    /// </summary>
    public void StartExposion(Action ExplosionDone, Action ExplosionMidWay = null)
    {
        parentChest.addChild(explosionDrawable);
        parentChest.Parent.addChild(miniExplosionDrawable);
        miniExplosionDrawable.X = parentChest.X;
        miniExplosionDrawable.Y = (parentChest.Y - 20);
        miniExplosionDrawable.Additive = true;
        explosionDrawable.Y = -20;
        smallParticles.Activate();
        roundParticles.Activate();
        haze.ScaleX = 3;
        haze.ScaleY = 3;
        timer.Start(.1f, ()=>
        {
            smallParticles.Deactivate();
            roundParticles.Deactivate();
        });
        // Grow phase, 0 to 1 over 0.2; its finish handler starts the shrink phase.
        explosionTween.OnFinish = () => { FinishExplosion(ExplosionDone, ExplosionMidWay); };
        explosionTween.Init(a => { UpdateExplosion(a); }, UnityGameEngine.Utilities.SimpleTween.EaseLinear, 0, 1, .2f);
        alphaMin = 0;
        alphaMax = 1;
        rotationMin = 0;
        rotationMax = 45;
        scaleMin = 0;
        scaleMax = 4;
        // Applies the start state at once, so the burst is invisible and unscaled before the
        // tween's first update.
        UpdateExplosion(0);
    }

    /// <summary>
    /// Linearly maps percent into the ranges set in StartExposion. For example, 0.5 gives alpha
    /// 0.5, rotation 22.5, scale 2, and a mini-burst scale of 1.
    /// </summary>
    private void UpdateExplosion(float percent)
    {
        explosionDrawable.Alpha = alphaMin + ((alphaMax - alphaMin) * percent);
        explosionDrawable.Rotation = rotationMin + ((rotationMax - rotationMin) * percent);
        explosionDrawable.ScaleY = explosionDrawable.ScaleX = scaleMin + ((scaleMax - scaleMin) * percent);
        miniExplosionDrawable.Alpha = explosionDrawable.Alpha;
        miniExplosionDrawable.Rotation = explosionDrawable.Rotation;
        miniExplosionDrawable.ScaleY = miniExplosionDrawable.ScaleX = explosionDrawable.ScaleX / 2;
    }

    /// <summary>
    /// Re-arms the same tween in reverse, 1 to 0 over 0.3, with a new finish handler. The haze
    /// fades from 0.5 to 0 over 2, so it outlasts the shrink and is removed on its own by
    /// HazeFinished after ExplosionDone has fired.
    /// </summary>
    private void FinishExplosion(Action ExplosionDone, Action ExplosionMidWay = null)
    {
        parentChest.addChild(haze);
        hazeFade.Init(a => { haze.Alpha = a; }, UnityGameEngine.Utilities.SimpleTween.QuadEaseOut, .5f, 0, 2);
        hazeFade.OnFinish = HazeFinished;
        explosionTween.OnFinish = () => { ExplosionFinished(ExplosionDone); };
        explosionTween.Init(a => { UpdateExplosion(a); }, UnityGameEngine.Utilities.SimpleTween.EaseLinear, 1, 0, .3f);
        if (ExplosionMidWay != null)
        {
            ExplosionMidWay();
        }
    }

    private void HazeFinished()
    {
        parentChest.removeChild(haze);
    }

    private void ExplosionFinished(Action explosionDone)
    {
        removeChild(explosionDrawable);
        explosionDone();
    }

    /// <summary>
    /// Detaching first keeps a repeated Init from leaving the system under an earlier chest. The
    /// emitter sits in the chest, but its particle layer goes into the chest's parent.
    /// </summary>
    private void InitSmallParticles()
    {
        smallParticles.RemoveFromParent();
        smallParticles.ParticleLayer.RemoveFromParent();
        parentChest.addChild(smallParticles);
        parentChest.Parent.addChild(smallParticles.ParticleLayer);
        smallParticlesEffector.RotateParticles = true;
        smallParticlesEffector.ForceAtCenter = 700;
        // A modifier of 1 at every distance makes the outward push a flat 700.
        smallParticlesEffector.ForceDistanceModifier = (dist) => { return 1; };
        smallParticlesEffector.Position = new Vector2(0, 0);
        smallParticlesEffector.SetParticleSystem(smallParticles);
    }

    private void InitRoundParticles()
    {
        roundParticles.RemoveFromParent();
        roundParticles.ParticleLayer.RemoveFromParent();
        parentChest.addChild(roundParticles);
        parentChest.Parent.addChild(roundParticles.ParticleLayer);
        roundParticlesEffector.RotateParticles = true;
        roundParticlesEffector.ForceAtCenter = 350;
        // Pushes with 350 within 300 units of the centre and with no force beyond that.
        roundParticlesEffector.ForceDistanceModifier = (dist) => { return (dist) > 300 ? 0 : 1; };
        roundParticlesEffector.Position = new Vector2(0, 0);
        roundParticlesEffector.SetParticleSystem(roundParticles);
    }

    /// <summary>
    /// Streak particles spawned within a radius of 250, living 2. Alpha peaks at 0.5 by 30% of life
    /// and fades to 0 at the end, and tint moves from orange toward white.
    /// </summary>
    private void SetUpSmallParticles()
    {
        smallParticles.Additive = true;
        smallParticles.SetParticleGraphics(new [] { "ChestOpenEffect_Streak1","ChestOpenEffect_Streak2","ChestOpenEffect_Streak3","ChestOpenEffect_Streak4"});
        smallParticles.SpawnShape = ParticleSystem.GetRadiusSpawnShape(250, 1, 1);
        smallParticles.SpawnRate = 200;
        smallParticles.TimeToLive = 2;
        smallParticles.ScaleJitter = 1;

        smallParticles.ScaleLerp = new Vector2LerpSet();
        smallParticles.ScaleLerp.Add(new Vector2(0, 0), 0);
        smallParticles.ScaleLerp.Add(new Vector2(2, 2), .3f);
        smallParticles.ScaleLerp.Add(new Vector2(-1, 0), 1);

        smallParticles.AlphaLerp = new FloatLerpSet();
        smallParticles.AlphaLerp.Add(0, 0);
        smallParticles.AlphaLerp.Add(.5f, .3f);
        smallParticles.AlphaLerp.Add(.4f, .7f);
        smallParticles.AlphaLerp.Add(0, 1);

        smallParticles.TintLerp = new ColorLerpSet();
        smallParticles.TintLerp.Add(new Color(1, 162.0f / 255, 0), 0);
        smallParticles.TintLerp.Add(new Color(1, 200.0f / 255, 0), .7f);
        smallParticles.TintLerp.Add(Color.white);

        // Clearing first leaves this effector as the only one.
        smallParticles.ParticleEffectors.Clear();
        smallParticles.ParticleEffectors.Add(smallParticlesEffector);
    }

    /// <summary>
    /// Dot particles with a tighter spawn radius, a longer life of 6 and more scale jitter than the
    /// streaks. Scale peaks at 10% of life, and alpha peaks at 0.75 halfway through.
    /// </summary>
    private void SetUpRoundParticles()
    {
        roundParticles.Additive = true;
        roundParticles.SetParticleGraphics(new[] { "ChestOpenEffect_Dot1", "ChestOpenEffect_Dot2", "ChestOpenEffect_Dot3"});
        roundParticles.SpawnShape = ParticleSystem.GetRadiusSpawnShape(100, 1, 1);
        roundParticles.SpawnRate = 100;
        roundParticles.TimeToLive = 6;
        roundParticles.ScaleJitter = 3;

        roundParticles.ScaleLerp = new Vector2LerpSet();
        roundParticles.ScaleLerp.Add(new Vector2(0, 0), 0);
        roundParticles.ScaleLerp.Add(new Vector2(1, 1), .1f);
        roundParticles.ScaleLerp.Add(new Vector2(0, 0), 1);

        roundParticles.AlphaLerp = new FloatLerpSet();
        roundParticles.AlphaLerp.Add(0, 0);
        roundParticles.AlphaLerp.Add(.75f, .5f);
        roundParticles.AlphaLerp.Add(0, 1);

        roundParticles.TintLerp = new ColorLerpSet();
        roundParticles.TintLerp.Add(new Color(1, 162.0f / 255, 0), 0);
        roundParticles.TintLerp.Add(Color.yellow, .7f);
        roundParticles.TintLerp.Add(Color.white);

        roundParticles.ParticleEffectors.Clear();
        roundParticles.ParticleEffectors.Add(roundParticlesEffector);
    }
}
