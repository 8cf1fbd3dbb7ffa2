/*
 * Animates a formation slot's hero, and its companion when it has a graphic, running onto or off
 * the field. Start stops any run in progress and puts the graphics into a walking sequence. It
 * then picks a start x and an end x from the direction and tweens the slot's x between them over a
 * duration of 2 with quad ease-out. The tween feeds UpdateHeroRun, which moves the slot while
 * keeping its base y. When the tween finishes, HeroRunFinished calls Stop and then the stored
 * callback. Pause and Resume only forward to the tween.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations {
    public class FormationSlotRunHandler {
        private FormationSlot parentSlot;
        private System.Action heroRunCallback;
        private SimpleTween heroRunTween = new SimpleTween();
        private TransitionDirection dir;
        public FormationSlotRunHandler(FormationSlot parentSlot) {
            Active = false;
            this.parentSlot = parentSlot;
        }

        public bool Active { get; private set; }

        public void Start(TransitionDirection dir, System.Action callback) {
            if (Active) {
                // Stop does not invoke the earlier callback, so an interrupted run never reports
                // completion.
                Stop();
            }

            Active = true;

            this.dir = dir;

            parentSlot.HeroGraphic.Stop();

            parentSlot.HeroGraphic.Walk();
            parentSlot.HeroGraphic.HeroGraphic.SetSequence(1, 0, false);
            parentSlot.HeroGraphic.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            if (parentSlot.Companion.HasGraphic) {
                parentSlot.Companion.Stop();
                parentSlot.Companion.Walk();
                parentSlot.Companion.HeroGraphic.SetSequence(1, 0, false);
                parentSlot.Companion.HeroGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }

            // Worked example with base x 300: OnFromLeft tweens -450 to 300, and OffToLeft tweens
            // 300 to -450.
            float x = parentSlot.SlotBasePosition.x; // Format onto the field X
            float xa = parentSlot.SlotBasePosition.x;    // Exit off the field X
            float distOnScreen = 750;
            // Used as the start x for OnFromRight and as the end x for OffToRight.
            float offScreenXToRight = parentSlot.ParentFormation.GameController.PlayAreaRect.PlayAreaRight + 600;
            switch(dir) {
                case TransitionDirection.OnFromLeft:
                    x -= distOnScreen;
                    parentSlot.HeroGraphic.HeroGraphic.ScaleX = 1;
                    break;
                case TransitionDirection.OnFromRight:
                    x = offScreenXToRight;
                    parentSlot.HeroGraphic.HeroGraphic.ScaleX = -1;
                    if (parentSlot.Companion.HasGraphic) {
                        parentSlot.Companion.HeroGraphic.ScaleX = -1;
                    }
                    break;
                case TransitionDirection.OffToLeft:
                    xa -= distOnScreen;
                    parentSlot.HeroGraphic.HeroGraphic.ScaleX = -1;
                    if (parentSlot.Companion.HasGraphic) {
                        parentSlot.Companion.HeroGraphic.ScaleX = -1;
                    }
                    break;
                case TransitionDirection.OffToRight:
                    parentSlot.HeroGraphic.HeroGraphic.ScaleX = 1;
                    xa = offScreenXToRight;
                    break;
            }

            heroRunCallback = callback;

            heroRunTween.Init(UpdateHeroRun, SimpleTween.QuadEaseOut, x, xa, 2, true);
            heroRunTween.OnFinish = HeroRunFinished;
        }

        public enum TransitionDirection {
            OnFromLeft,
            OnFromRight,
            OffToLeft,
            OffToRight
        }

        public void HeroRunFinished() {
            // Stop clears Active before the callback runs, so the callback can begin a new run.
            Stop();

            if (heroRunCallback != null) {
                heroRunCallback();
            }
        }

        public void UpdateHeroRun(float x) {
            parentSlot.MoveSlot(new UnityEngine.Vector2(x, parentSlot.SlotBasePosition.y));
        }

        public void Stop() {
            // Makes repeated calls harmless, since HeroRunFinished and Start both call Stop.
            if (!Active) return;

            heroRunTween.Stop();

            // Runs onto the field snap to the base position, while runs off the field leave the
            // slot wherever it stopped.
            if (dir == TransitionDirection.OnFromLeft || dir == TransitionDirection.OnFromRight) {
                parentSlot.MoveSlot(parentSlot.SlotBasePosition);
            }

            // Resets facing to the default right-facing scale for whatever shows next.
            parentSlot.HeroGraphic.HeroGraphic.ScaleX = 1;
            if (parentSlot.Companion.HasGraphic) {
                parentSlot.Companion.HeroGraphic.ScaleX = 1;
            }

            Active = false;
        }

        public void Pause() {
            heroRunTween.Pause();
        }

        public void Resume() {
            heroRunTween.Resume();
        }
    }
}
