/*
 * Pooled damage number. Play attaches the text, starts the climb tween and arms the fade timer.
 * AddDamage changes only the number and the fade, leaving the climb running. Finish detaches the
 * text, runs the callback and hands the instance back through ReturnToPool.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Damage number over a hero. It climbs 30 px over 0.9 s, keeping the X offset of the clip it
    /// follows, fades over the last 0.27 s and then goes back to its pool. AddDamage adds to the
    /// number and restarts the fade.
    /// </summary>
    public class HeroDamageText
    {
        /// <summary>
        /// Set by the pool owner. It is called last in Finish, after the text is off its parent.
        /// </summary>
        public Action<HeroDamageText> ReturnToPool;
        private Action callback;
        private Drawable parentClip;
        private Drawable followClip;
        private DropShadowText text = new DropShadowText();
        private double damage;
        private float startX;
        private float followStartX;
        private float height = 30f;
        private float time = 0.9f;
        private SimpleTween yTween = new SimpleTween();
        private SimpleTween alphaTween = new SimpleTween();
        private SimpleTimer beginFade = new SimpleTimer();

        public Drawable Clip { get { return text; } }

        public void Play(double damage, Color color, int x, int y, Action callback, Drawable parentClip, Drawable followClip)
        {
            this.damage = damage;
            this.callback = callback;
            this.parentClip = parentClip;
            this.followClip = followClip;
            // The follow clip's start X is kept so each frame adds only how far that clip has
            // moved since. If it goes from 100 to 112, the text shifts right by 12.
            followStartX = followClip.X;
            text.MouseEnabled = false;
            text.Tint = color;
            text.Alpha = 1;
            SetText();
            // SetText runs first so TextWidth matches the new number. With x 200 and a 40 px wide
            // text, startX is 180.
            startX = x - text.TextWidth / 2;
            text.X = startX;
            parentClip.addChild(text);
            yTween.Init(t =>
            {
                text.Y = t;
                text.X = startX + this.followClip.X - followStartX;
            }, SimpleTween.QuadEaseOut, y, y - height, time, true);
            StartFadeTimer();
        }

        public void AddDamage(double damage)
        {
            this.damage += damage;
            SetText();
            // A fade in progress is stopped and alpha reset to 1, while the climb carries on from
            // where it is.
            alphaTween.Stop();
            text.Alpha = 1;
            StartFadeTimer();
        }

        private void SetText()
        {
            text.SetText(Utils.FormatBigNumber(damage, true), "Tiamat22", "left");
        }

        private void StartFadeTimer()
        {
            // Stopping first leaves one pending fade. It begins 0.63 s after the last start and
            // lasts 0.27 s.
            beginFade.Stop();
            beginFade.Start(time * 0.7f, () =>
            {
                alphaTween.Init(a => { text.Alpha = a; }, SimpleTween.QuadEaseIn, 1, 0, time * 0.3f);
                alphaTween.OnFinish = Finish;
            });
        }

        private void Finish()
        {
            // The climb is stopped in case it is still running, so it no longer moves the detached
            // text.
            yTween.Stop();
            parentClip.removeChild(text);
            if (callback != null)
                callback();
            if (ReturnToPool != null)
                ReturnToPool(this);
        }
    }
}
