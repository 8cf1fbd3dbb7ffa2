/*
 * Runs a distraction fixed in the scene that cycles through animation states on timers and pays
 * out when clicked while active. After a random 4 to 20 second wait it plays Activating, then
 * loops Active. If the definition sets ClickableTime it then plays Deactivating and goes back to
 * Normal, where SecondsForDeactiveToActive can schedule the next activation. Each transition
 * happens either through a frame event on the sequence's last frame or through the shared timer.
 */
namespace CrusadersGame.GameScreen.Distractions
{
    using System;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.Utilities;

    public class StaticDistraction : Distraction
    {
        /// <summary>
        /// The numeric value of each state is used as the animation sequence index, so the order
        /// here must match the graphic's sequences.
        /// </summary>
        private enum States
        {
            Normal,
            Activating,
            Active,
            Deactivating,
            Clicked
        }

        float MinSecondsBeforeActivating = 4, MaxSecondsBeforeActivating = 20;

        States state = States.Normal;
        int IntState { get { return (int)state; } }
        /// <summary>
        /// A single timer shared by every delay; each state stops it before starting it again, so
        /// only one transition is ever pending.
        /// </summary>
        SimpleTimer timer = new SimpleTimer();

        public StaticDistraction()
        {
            this.Graphic.OnGraphicChanged += Graphic_OnGraphicChanged;
            this.Graphic.Events.MouseDown += (e) => OnMouseClick(null);
            this.Graphic.SetGameObjectName("Background Distraction");
        }

        public override void Init(Area parentArea, int distractionDef, Action<Distraction> OnComplete)
        {
            CleanUp();
            base.Init(parentArea, distractionDef, OnComplete);
            // A changed graphic fires Graphic_OnGraphicChanged, which restarts the cycle for the
            // new art.
            if (this.Graphic.Graphic == null || this.Graphic.Graphic.ID != Def.Graphic_id)
                this.Graphic.LoadFromGraphicID(Def.Graphic_id);
            Start();
        }

        void Graphic_OnGraphicChanged(Drawable graphic)
        {
            CleanUp();
            Start();
        }

        void Start()
        {
            GoToNormalState();
            timer.Stop();
            // Random delay between the min and max. For example, RandomDouble 0.5 gives 4 + 0.5 ×
            // 16 = 12 seconds.
            timer.Start(MinSecondsBeforeActivating + (float)Utils.RandomDouble() * (MaxSecondsBeforeActivating - MinSecondsBeforeActivating), Activate);
        }

        void GoToNormalState()
        {
            // Clears frame events left over from the previous state so its end-of-sequence
            // callback cannot fire.
            Graphic.ClearFrameEvents();
            state = States.Normal;
            Graphic.SetSequence(IntState, 0);
            Graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            Graphic.StopAtEnd = false;
        }

        void Activate()
        {
            Graphic.ClearFrameEvents();
            state = States.Activating;
            Graphic.SetSequence(IntState, 0);
            Graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            Graphic.StopAtEnd = true;
            // Moves to Active on the last frame of the Activating sequence. With a single-frame
            // graphic it switches at once instead.
            Graphic.SetFrameEvent(IntState, Graphic.GetSequenceLength(IntState) - 1, (d) => SetActive());
            if (Graphic.TotalFrames == 1) SetActive();
        }

        void SetActive()
        {
            Graphic.ClearFrameEvents();
            state = States.Active;
            Graphic.SetSequence(IntState, 0);
            Graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            Graphic.StopAtEnd = false;
            // A ClickableTime of -1 keeps the distraction active until it is clicked.
            if (Def.AdditionalProperties.ClickableTime != -1)
            {
                timer.Stop();
                timer.Start((float)Def.AdditionalProperties.ClickableTime, Deactivate);
            }
        }

        void Deactivate()
        {
            Graphic.ClearFrameEvents();
            state = States.Deactivating;
            Graphic.SetSequence(IntState, 0);
            Graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            Graphic.StopAtEnd = true;
            
            Graphic.SetFrameEvent(IntState, Graphic.GetSequenceLength(IntState) - 1, (d) => GoBackToNormalState());
            if (Graphic.TotalFrames == 1) GoBackToNormalState();
        }

        void GoBackToNormalState()
        {
            Graphic.ClearFrameEvents();
            GoToNormalState();
            // A value of -1 leaves it in Normal with no further activation scheduled.
            if (Def.AdditionalProperties.SecondsForDeactiveToActive != -1)
            {
                timer.Stop();
                timer.Start((float)Def.AdditionalProperties.SecondsForDeactiveToActive, Activate);
            }
        }

        public void SimulateClick()
        {
            OnMouseClick(null);
        }

        protected override void OnMouseClick(Drawable e)
        {
            // Clicks count only in the Active state; stopping the timer keeps Deactivate from
            // interrupting the click animation.
            if (state != States.Active) return;
            SoundPlayer.Instance.PlaySound(SFX.Sounds.Click3);
            parentArea.GameController.ActiveCampaignData.EventDispatcher.FireDistractionClicked(this);
            timer.Stop();
            state = States.Clicked;
            Graphic.StopAtEnd = true;
            Graphic.SetSequence(IntState, 0);
            Graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            Graphic.SetFrameEvent(IntState, Graphic.GetSequenceLength(IntState) - 1, (d) => EndOfClickedAnimation());
            if (Graphic.TotalFrames == 1) EndOfClickedAnimation();
            DropReward(Graphic, -1);
        }

        void EndOfClickedAnimation()
        {
            // CleanUp leaves the state at Normal with the timer stopped, so nothing reactivates it
            // until Init or a graphic change calls Start again.
            this.CleanUp();
        }

        public void OnScreenExit()
        {
            this.CleanUpAndComplete();
        }

        public override void Complete()
        {
            CleanUpAndComplete();
        }

        void CleanUpAndComplete()
        {
            CleanUp();
            Graphic.RemoveFromParent();
            if (OnComplete != null) this.OnComplete(this);
            // Cleared after the call so that a later Complete or OnScreenExit does not report
            // completion again.
            OnComplete = null;
        }

        void CleanUp()
        {
            Graphic.ClearFrameEvents();
            state = States.Normal;
            timer.Stop();
        }
    }
}
