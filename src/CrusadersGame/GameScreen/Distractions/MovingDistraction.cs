/*
 * Runs a clickable distraction that crosses the play area from one side to the other and completes
 * when it has crossed or been clicked. Init rolls a random value that sets both the speed and the
 * reward, picks a direction, loads the graphic if it is new and starts a linear tween from 0 to 1.
 * The tween feeds SetPosition, which subclasses override to place the object along travelArea.
 * Container_ChangedGraphic moves the loaded "main" child into Graphic and uses the "chunk"
 * children as particle images. Every exit path goes through Completed, which is guarded by a flag
 * so OnComplete runs once per Init.
 */
namespace CrusadersGame.GameScreen.Distractions
{
    using System;
    using CrusadersGame.GameScreen.VisualEffects;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.Utilities;
    using ParticleSystem = CrusadersGame.GameScreen.VisualEffects.ParticleSystem;

    public class MovingDistraction : Distraction
    {
        /// <summary>
        /// Signed speed: its sign gives the direction (see GoingForward), and its size sets the
        /// tween duration in StartMoving.
        /// </summary>
        protected float speed;
        protected ParticleSystem particleSystem = new ParticleSystem();
        protected Drawable clickContainer = new Drawable();
        /// <summary>
        /// Holds the loaded graphic; only its "main" child is moved into Graphic, and the container
        /// itself is then hidden.
        /// </summary>
        private Drawable container = new Drawable();
        private bool clicked = false;
        private bool completed = false;
        protected SimpleTween movementTween = new SimpleTween();
        /// <summary>
        /// Position at the previous SetRotation call, used to work out the heading.
        /// </summary>
        private Vector2 lastPosition = new Vector2();
        /// <summary>
        /// x span from start to end of the crossing and a random vertical band, filled by
        /// SetTravelArea before each run.
        /// </summary>
        protected Rect travelArea = new Rect();
        public MovingDistraction()
        {
            // The transparent click area, not the art, receives the mouse; the art and Graphic
            // have mouse input turned off.
            clickContainer.Events.MouseDown += (e) => OnMouseClick(null);
            this.Graphic.MouseEnabled = false;
            this.Graphic.addChild(clickContainer);
            this.Graphic.addChild(this.MainGraphic);
            this.Graphic.SetGameObjectName("Flying Distraction");
            clickContainer.SetGameObjectName("Click Area");
            container.OnGraphicChanged += Container_ChangedGraphic;
            SetUpParticleSystem();
            this.MainGraphic.addChild(particleSystem);
        }

        protected bool GoingForward
        {
            get { return speed >= 0; }
        }

        protected virtual void SetUpParticleSystem()
        {
        }

        /// <summary>
        /// Reset both flags so a pooled instance can run again after an earlier completion.
        /// </summary>
        public override void Init(Area parentArea, int distraction_ID, Action<Distraction> OnComplete)
        {
            base.Init(parentArea, distraction_ID, OnComplete);
            completed = false;
            clicked = false;

            this.SpeedAndGoldDictator = Utils.RandomDouble();
            // The direction is -1 when GetRandom returns 0, otherwise 1, so the distraction can
            // cross either way.
            var flipMean = Utils.GetRandom(0, 2) == 0 ? -1 : 1;
            speed = Def.GetSpeed(this.SpeedAndGoldDictator) * flipMean;
            // Reloads only when the definition uses a different graphic, so a reused instance
            // keeps what it has already loaded.
            if (container.Graphic == null || container.Graphic.ID != Def.Graphic_id)
            {
                container.LoadFromGraphicID(Def.Graphic_id);
            }
            if (MainGraphic == null)
            {
                this.Completed();
                return;
            }
            Graphic.Alpha = 1;
            // The particle system is first parented to Graphic; SetUpGraphicAndParticleSystem then
            // moves it under MainGraphic.
            if (particleSystem.HasParent) particleSystem.Parent.removeChild(particleSystem);
            Graphic.addChild(particleSystem);

            // Travel area and tween must be set before SetClickContainer, because SetTravelArea
            // sets Graphic's position and scale.
            SetUpGraphicAndParticleSystem();
            StartMoving();
            SetClickContainer();
        }

        /// <summary>
        /// Add the main graphic and particle system to separated, Z-sorted layers
        /// </summary>
        private void SetUpGraphicAndParticleSystem()
        {
            // Graphic and ParticleLayer go into the character layer as siblings, so each is
            // Z-sorted on its own, while the particle system object itself stays under
            // MainGraphic.
            Drawable characterLayer = parentArea.GameController.GameScreen.CharacterLayer;
            Graphic.RemoveFromParent();
            particleSystem.ParticleLayer.RemoveFromParent();
            characterLayer.addChild(Graphic);
            characterLayer.addChild(particleSystem.ParticleLayer);
            particleSystem.RemoveFromParent();
            MainGraphic.addChild(particleSystem);
        }

        private void Container_ChangedGraphic(Drawable loadedGraphic)
        {
            // An empty load has no "main" child, so it is ignored rather than treated as a
            // failure.
            if (loadedGraphic.NumChildren == 0) return;
            var chunks = loadedGraphic.childrenByPartialName("chunk");
            var names = new System.Collections.Generic.List<string>();
            chunks.ForEach((chunk) => names.Add(chunk.Graphic.Name));
            particleSystem.SetParticleGraphics(names.ToArray());
            Graphic.removeChild(MainGraphic);
            MainGraphic = loadedGraphic.childByName("main");
            if (MainGraphic == null)
            {
                Debug.LogWarning(string.Format("Graphic of flying distraction {0} not set up properly", Def.ID));
                this.Completed();
                return;
            }
            MainGraphic.MouseEnabled = false;
            Graphic.addChild(MainGraphic);
            MainGraphic.X = 0;
            MainGraphic.Y = 0;
            // The container is hidden because its "main" child now lives under Graphic.
            container.Alpha = 0;
            SetClickContainer();
            SetUpGraphicAndParticleSystem();
        }

        protected virtual void SetClickContainer()
        {
            // A transparent 100x70 box, shifted by half its size so it is centred on the origin.
            clickContainer.GetSprite().SetAsBox(100, 70, Color.clear, Color.clear);
            clickContainer.X = -50;
            clickContainer.Y = -35;
        }

        private void StartMoving()
        {
            SetTravelArea();
            movementTween.Stop();
            // Duration is distance over speed. For example, xMin -100, xMax 1100 and speed 300
            // give 4 seconds. Going backward both the span and the speed are negative, so Abs
            // keeps the result positive.
            var duration = (float)Math.Abs((travelArea.xMax - travelArea.xMin) / speed);
            movementTween.OnFinish = OnScreenCrossed;
            movementTween.Init(SetPosition, SimpleTween.EaseLinear, 0, 1, duration);
        }

        protected virtual void SetPosition(float percent)
        {
            
        }

        protected void SetRotation()
        {
            // Heading from the last position to the current one. dx is multiplied by -ScaleX so a
            // mirrored graphic still faces the way it moves. Rotation is left as it was when
            // nothing moved, so a stationary frame does not snap it to zero.
            var dx = lastPosition.x - position.x;
            var dy = lastPosition.y - position.y;
            var theta = Math.Atan2(dy, -Graphic.ScaleX * dx);
            if (dy != 0 || dx != 0) MainGraphic.rotation = (float)(180.0 * theta / Math.PI);
            lastPosition = position;
        }

        protected virtual void SetTravelArea()
        {
            GamePlayAreaRect gameArea = parentArea.GameController.PlayAreaRect;
            
            if (GoingForward)
            {
                Graphic.ScaleX = 1;
                // Starts one graphic width beyond the left edge and ends one width past the right
                // edge, so it enters and leaves fully off screen; the else branch mirrors this.
                travelArea.xMin = Graphic.X = gameArea.PlayAreaLeft - 1 * Graphic.Width;
                travelArea.xMax = gameArea.PlayAreaRight + Graphic.Width;
            }
            else
            {
                Graphic.ScaleX = -1;
                travelArea.xMin = Graphic.X = gameArea.PlayAreaRight - 1 * Graphic.Width;
                travelArea.xMax = gameArea.PlayAreaLeft + Graphic.Width;
            }
            // The band starts 200 above the top of the play area and is 120 to 240 tall.
            travelArea.yMin = Graphic.Y =parentArea.GameController.PlayAreaRect.PlayAreaRect.yMin - 200;
            travelArea.yMax = travelArea.yMin + Utils.GetRandom(120, 240);
        }

        protected void OnScreenCrossed()
        {
            // the object has crossed across the screen
            this.Completed();
        }

        protected override void OnMouseClick(Drawable d)
        {
            // The flag allows only one click per Init, so the reward drops once.
            if (clicked) return;
            clicked = true;
            SoundPlayer.Instance.PlaySound(SFX.Sounds.Click3);
            parentArea.GameController.ActiveCampaignData.EventDispatcher.FireDistractionClicked(this);
            // Subclasses can override Clicked to play an animation before calling WhenDone; the
            // base version calls it at once.
            Clicked(() =>
                                {
                                    DropReward(this.MainGraphic, SpeedAndGoldDictator);
                                    this.Completed();
                                });
        }

        protected virtual void Clicked(Action WhenDone)
        {
            WhenDone.Invoke();
        }

        public override void Complete()
        {
            Completed();
        }

        protected void Completed()
        {
            // The flag makes completion idempotent. Stopping the tween keeps OnScreenCrossed from
            // firing after a click.
            if (this.completed) return;
            this.completed = true;
            movementTween.Stop();
            clickContainer.Events.MouseDown -= OnMouseClick;
            if (Graphic.Parent != null) Graphic.Parent.removeChild(Graphic);
            if(OnComplete != null) OnComplete(this);
        }
    }
}
