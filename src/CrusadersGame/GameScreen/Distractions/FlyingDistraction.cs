/*
 * Runs a clickable bird that sweeps across the top of the play area along one of two smoothed wave
 * paths, chosen by the def's path type. The base movement code drives SetPosition with a 0–1
 * progress value, and SetTravelArea maps that curve into a box that starts just off one side of
 * the screen. A click starts a chain: a burst of feathers, then a one-second fall that can bounce
 * once off a screen edge, then a poof on landing and a short fade. The callback passed to Clicked
 * runs only after that fade. The paths are built once per instance in the constructor, and Init
 * resets the fall state each time the pooled bird is reused.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;


namespace CrusadersGame.GameScreen.Distractions
{
    /// <summary> Distraction that flies across the background and can be clicked on. </summary>
    public class FlyingDistraction : MovingDistraction
    {
        #region Private Members

        // Lerp Sets for the different flight paths        
        private Vector2LerpSet FlyingBirdLerp = new Vector2LerpSet();
        /// <summary>
        /// Both lerp sets map progress to a normalised (x, y) point, where x runs 0→1 across the
        /// travel box and y runs 0→1 down it.
        /// </summary>
        private Vector2LerpSet QuickBirdLerp = new Vector2LerpSet();        


        /// <summary>
        /// Only RegularBird and FastBird have entries, so Init requires a bird path; the
        /// controller's pool selection guarantees this.
        /// </summary>
        private Dictionary<DistractionDef.Properties.PathType, Vector2LerpSet> PathToLerpSet;

        private Vector2LerpSet currentPath;
        private Vector2 lastPosition = new Vector2();
        private bool falling;
        private bool hitGround;

        // Tween used for the bird falling and getting blown away
        private SimpleTween fallingTween = new SimpleTween();

        // Tween used for fading the bird out
        private SimpleTween alphaTween = new SimpleTween();

        private int crashingY;
        private int fallYDistance;
        private int crashingX;
        private int fallXDistance;

        private bool hitWall;
        /// <summary>
        /// Fraction of horizontal speed lost on the one allowed wall bounce; 0.5 keeps half and
        /// reverses direction.
        /// </summary>
        private float speedReductionFromWallHit = 0.5f;

        # endregion


        public FlyingDistraction(){
            // The base constructor has already created Graphic, so this only renames it.
            Graphic.SetGameObjectName("Flying Bird Distraction");

            InitPaths();
        }

        public override void Init(Area parentArea, int flying_ID, Action<Distraction> OnComplete)
        {
            base.Init(parentArea, flying_ID, OnComplete);

            // The def is loaded by base.Init, so the path is read only after that call.
            currentPath = PathToLerpSet[Def.AdditionalProperties.Path];

            falling = false;
            hitGround = false;
            Graphic.rotation = 0;
            if (MainGraphic != null)
            {
                // Sequence 0 is the flying animation; Clicked switches to sequence 1, so a reused
                // instance has to be reset here.
                MainGraphic.SetSequence(0, 0, false);
                MainGraphic.gotoAndPlay(0);
            }
        }

        protected override void SetUpParticleSystem()
        {
            particleSystem.InitialVelocity = new Vector2(100, 100);
            particleSystem.VelocityJitter = new Vector2(-200, -200);

            particleSystem.AlphaLerp.Add(1);
            particleSystem.AlphaLerp.Add(0);

            particleSystem.TimeToLive = 2;
            particleSystem.SpawnRate = 1;

            particleSystem.RotationLerp.Add(0);
            particleSystem.RotationLerp.Add(720);
            particleSystem.RotationJitter = 360;

            particleSystem.RemoveDrawablesWhenDone = false;
        }

        protected override void SetPosition(float percent)
        {
            var location = currentPath.Get(percent);


            // Example: with xMin −100, xMax 1100 and location.x 0.5, the bird is at x 500. When
            // flying leftward, xMax is below xMin, so the same formula moves it right to left.
            position.x = travelArea.xMin + (travelArea.xMax - travelArea.xMin) * location.x;
            position.y = travelArea.yMin + (travelArea.yMax - travelArea.yMin) * location.y;
            this.Graphic.X = position.x;
            this.Graphic.Y = position.y;


            SetRotation();
        }

        protected override void SetTravelArea()
        {
            var rect = parentArea.GameController.PlayAreaRect;

            // A positive speed flies left to right. A negative speed mirrors the sprite with
            // ScaleX −1 and swaps the ends of the box so progress 0 starts on the right.
            if (speed > 0f)
            {
                Graphic.ScaleX = 1;
                travelArea.xMin = Graphic.X = rect.PlayAreaLeft - 1 * Graphic.Width;
                travelArea.xMax = rect.PlayAreaRight + Graphic.Width;
            }
            else
            {
                Graphic.ScaleX = -1;
                travelArea.xMin = Graphic.X = rect.PlayAreaRight - 1 * Graphic.Width;
                travelArea.xMax = rect.PlayAreaLeft + Graphic.Width;
            }

            // The band begins 200 above the play area's top, and its height is randomised between
            // 120 and 200 for each flight.
            travelArea.yMin = Graphic.Y = parentArea.GameController.PlayAreaRect.PlayAreaRect.yMin - 200;
            travelArea.yMax = travelArea.yMin + Utils.GetRandom(120, 200);
        }

        #region Mouse Clicked/Update

        public void SimulateClick()
        {
            this.OnMouseClick(null);
        }

        /// <summary>
        /// The steps chain through callbacks: ExplodeFeathers calls Crash at once, the fall tween
        /// finishes in HitGround, and that runs FadeOut, which finally calls WhenDone. Stopping
        /// movementTween first keeps the normal path from fighting the fall.
        /// </summary>
        protected override void Clicked(Action WhenDone)
        {
            MainGraphic.SetSequence(1, 0, false);
            MainGraphic.gotoAndPlay(0);

            falling = true;

            movementTween.Stop();

            Action whenDoneCrashing = () => {FadeOut(WhenDone);};
            Action explode = () => {Crash(whenDoneCrashing);};

            ExplodeFeathers(explode);
        }

        private void ExplodeFeathers(Action WhenDone)
        {
            particleSystem.Activate(0);
            for (int i = 0; i < 20; i++)
            {
                particleSystem.SpawnNewParticle(0);
            }
            // The feathers are emitted in one go, so the crash begins in the same call.
            WhenDone();
        }

        private void Crash(Action WhenDone)
        {
            //Stop all events triggered from the fallingTween.
            fallingTween.Stop();

            // Stopping first drops any OnFinish left from an earlier use, so only this crash
            // triggers HitGround.
            fallingTween.OnFinish = () => HitGround(WhenDone);
            fallingTween.Init(SetCrashingPosition, SimpleTween.EaseLinear, 0, 1, 1, false);

            crashingY = (int)this.Graphic.Y;
            fallYDistance = (int)(200);

            crashingX = (int)this.Graphic.X;
            // The horizontal drift over the whole fall equals the current speed, so the bird keeps
            // travelling in its flight direction and a negative speed drifts left.
            fallXDistance = (int)(speed);

            hitWall = false;
        }

        private void HitGround(Action WhenDone)
        {
            // Play the poof sounds and stuff
            SoundPlayer.Instance.PlaySound(49, 0.5f, true);
            hitGround = true;

            for (int i = 0; i < 3; i++)
                particleSystem.SpawnNewParticle(0);

            WhenDone();
        }

        private void SetCrashingPosition(float percent)
        {
            if (!hitWall && (Graphic.ScreenX > GameSettings.ScreenWidth || Graphic.ScreenX < 0))
            {
                // Rebasing crashingX keeps x continuous at this percent and then moves back at
                // half speed. Example: start 1000, drift 300, leaving the screen at 0.4 (x 1120)
                // gives start 1180 and drift −150; at 0.4 that is still 1120, and at 1.0 it is
                // 1030. hitWall allows only one bounce.
                crashingX = (int)(position.x + (position.x - crashingX) * (1 - speedReductionFromWallHit));
                fallXDistance = (int)(fallXDistance * -(1 - speedReductionFromWallHit));
                hitWall = true;
            }
            position.x = crashingX + fallXDistance * percent;
            // The cubic makes the drop speed up: 25 of the 200 pixels at the halfway point, all
            // 200 at the end.
            position.y = crashingY + fallYDistance * percent * percent * percent;
            Graphic.Y = position.y;
            Graphic.X = position.x;

            SetRotation();
        }

        private void FadeOut(Action WhenDone)
        {
            alphaTween.Stop();

            alphaTween.OnFinish = () => WhenDone();
            // The fade takes 0.1 seconds; the particle system is deactivated at the same moment
            // the fade starts.
            alphaTween.Init(a => Graphic.Alpha = a, SimpleTween.EaseLinear, 1, 0, 0.1f, false);
            particleSystem.Deactivate();
        }

        #endregion
        #region Private Methods

        private void InitPaths()
        {
            // Each key's time equals its x, so horizontal progress is linear while y swings
            // between 1 and 0.6 in shallow waves.
            FlyingBirdLerp.Add(new Vector2(0, 0), 0);
            FlyingBirdLerp.Add(new Vector2(0.2f, 1), 0.2f);
            FlyingBirdLerp.Add(new Vector2(0.35f, 0.6f), 0.35f);
            FlyingBirdLerp.Add(new Vector2(0.5f, 1), 0.5f);
            FlyingBirdLerp.Add(new Vector2(0.65f, 0.6f), 0.65f);
            FlyingBirdLerp.Add(new Vector2(0.8f, 1), 0.8f);
            FlyingBirdLerp.Add(new Vector2(1f, 0), 1);

            FlyingBirdLerp = Smooth(FlyingBirdLerp, 8);

            // The fast path swings the full height between 0 and 1, and its wider smoothing window
            // (20 against 8) rounds those swings off more.
            QuickBirdLerp.Add(new Vector2(0, 0), 0);
            QuickBirdLerp.Add(new Vector2(0.25f, 1), 0.25f);
            QuickBirdLerp.Add(new Vector2(0.5f, 0), 0.5f);
            QuickBirdLerp.Add(new Vector2(0.75f, 1), 0.75f);
            QuickBirdLerp.Add(new Vector2(1f, 0f), 1);

            QuickBirdLerp = Smooth(QuickBirdLerp, 20);

            PathToLerpSet = new Dictionary<DistractionDef.Properties.PathType, Vector2LerpSet>();
            PathToLerpSet.Add(DistractionDef.Properties.PathType.RegularBird, FlyingBirdLerp);
            PathToLerpSet.Add(DistractionDef.Properties.PathType.FastBird, QuickBirdLerp);
        }

        /// <summary>
        /// Resamples the curve at keys 0 to 0.99 in steps of 0.01, keeping each x but replacing y
        /// with the mean of the current sample and the previous widthOfSmoothing samples. Because
        /// the queue is pre-filled with copies of the start point, the early keys average toward
        /// it. The result is a curve that is rounded and lags slightly behind the original.
        /// </summary>
        private Vector2LerpSet Smooth(Vector2LerpSet lerpSet, int widthOfSmoothing)
        {
            var newLerpSet = new Vector2LerpSet();

            var Q = new Queue<Vector2>();

            for (int i = 0; i < widthOfSmoothing; i++)
                Q.Enqueue(lerpSet.Get(0));

            for (int i = 0; i < 100; i++)
            {
                Q.Enqueue(lerpSet.Get(i / 100f));

                float total = Q.Average(vec => vec.y);

                newLerpSet.Add(new Vector2(lerpSet.Get(i / 100f).x, total), i / 100f);

                Q.Dequeue();
            }

            return newLerpSet;
        }
        #endregion
    }
}
