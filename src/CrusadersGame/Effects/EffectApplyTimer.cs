/*
 * Fires OnApplyEffects repeatedly, with each interval drawn from an EffectApplyTimerInfo. The
 * first Go creates the timer; the first delay can be scaled down at random, for example 60 s times
 * 0.25 gives 15 s. Later calls to Go resume the paused timer. Each tick invokes the callback and
 * then restarts the timer with a freshly drawn, unscaled duration. Stop pauses the timer, while
 * Clear stops and discards it so the next Go starts over. Active, Stop and Clear require Go to
 * have run since construction or the last Clear.
 */
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class EffectApplyTimer
    {
        private SimpleTimer timer;
        public System.Action OnApplyEffects;
        private EffectApplyTimerInfo info;
        private Effect effect;

        public bool Active
        {
            get
            {
                return this.timer.Active;
            }
        }

        public EffectApplyTimer(Effect effect, EffectApplyTimerInfo info)
        {
            this.effect = effect;
            this.info = info;
        }

        public void Go()
        {
            if (this.timer == null)
            {
                double time = (double)this.info.GetNextReapplyDuration(this.effect);
                if (this.info.RandomTimerStart)
                {
                    time *= Utils.RandomDouble();
                }
                this.timer = new SimpleTimer((float)time, new SimpleTimerTick(this.TimerTicked), false);
            }
            else
            {
                this.timer.Resume();
            }
        }

        private void TimerTicked()
        {
            if (this.OnApplyEffects != null)
            {
                this.OnApplyEffects();
            }
            this.timer.Start((float)this.info.GetNextReapplyDuration(this.effect), new SimpleTimerTick(this.TimerTicked), false);
        }

        public void Stop()
        {
            this.timer.Pause();
        }

        public void Clear()
        {
            this.timer.Stop();
            this.timer = null;
        }
    }
}
