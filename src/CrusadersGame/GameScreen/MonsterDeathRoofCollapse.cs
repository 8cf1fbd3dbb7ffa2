/*
 * A death animation in which rocks drop from above the screen toward the formation, bounce three
 * times and fade out while the screen shakes with falling strength. rocksLeftToFinishFalling drops
 * when a rock lands for good and ends the shaking. rocksLeft drops when a rock's fade ends. The
 * at-death actions run from a 1.3-second timer. The death-finished actions run once both that
 * timer has fired and every rock has faded. Pools, timers and tweens are static, so they are
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterDeathRoofCollapse : MonsterDeathAnimationHandler
    {
        static Dictionary<int, ObjectPool<Drawable, int>> debrisPool = new Dictionary<int, ObjectPool<Drawable, int>>();

        int rocksLeft;
        int rocksLeftToFinishFalling;
        bool deathTimerDone;

        static List<int> RockGraphics = new List<int> { 3025 };
        static TimerGroup delayTimers = new TimerGroup();
        static TweenGroup debrisTweens = new TweenGroup();

        public MonsterDeathRoofCollapse(CrusadersGameController controller) : base(controller)
        {
        }

        protected override void GoInternal()
        {
            deathTimerDone = false;
            // The count is floor(random × 8 + 14); with a random value of 0.5 that gives 18. Both
            // counters start at the same count.
            rocksLeft = rocksLeftToFinishFalling = (int)Math.Floor(Utils.RandomDouble() * 8 + 14);

            for (int i = 0; i < rocksLeft; i++)
            {
                var graphic = RockGraphics[(int)Math.Floor(Utils.RandomDouble() * RockGraphics.Count)];
                // Each rock starts after its own random delay of up to half a second.
                FallDebris(graphic, (float)Utils.RandomDouble() * 0.5f);
            }

            delayTimers.AddNew(1.3f, DeathTimerDone, false);
            delayTimers.AddNew(0.6f, delegate {
                DoShake(25);
            }, false);
        }

        void DoShake(float shake)
        {
            // Shaking stops once every rock has landed. Each repeat has 80% of the previous
            // strength, so 25, 20, 16 and so on, spaced 0.2 to 0.5 seconds apart.
            if (rocksLeftToFinishFalling <= 0)
                return;

            controller.GameScreen.ShakeScreen(shake, 0.3f);
            delayTimers.AddNew(0.2f + (float)Utils.RandomDouble() * 0.3f, delegate
            {
                DoShake(shake * 0.8f);
            }, false);
        }

        void DeathTimerDone()
        {
            DoAtDeathActions();
            deathTimerDone = true;
            // If every fade ended before this timer, finishing happens here; otherwise the last
            // DebrisFadeDone call does it.
            if (rocksLeft == 0)
                DoDeathFinishedActions();
        }

        void FallDebris(int graphicId, float delay)
        {
            // A delayed call reschedules itself with zero delay, so the rock is taken from the
            // pool and placed only when it starts falling.
            if (delay > 0)
            {
                delayTimers.AddNew(delay, delegate
                {
                    FallDebris(graphicId, 0);
                }, false);
                return;
            }

            if (!debrisPool.ContainsKey(graphicId))
                debrisPool.Add(graphicId, new ObjectPool<Drawable, int>());
            var debris = debrisPool[graphicId].GetNextObject(graphicId);
            debris.Alpha = 1;
            debris.ScaleX = debris.ScaleY = 0.8f + (float)Utils.RandomDouble() * 0.7f;
            debris.Rotation = -7 + (float)Utils.RandomDouble() * 14;
            // X is random between 80 left of the rightmost slot and 80% of the play area's right
            // edge. The landing Y lies within 150 of the slots' average Y.
            var fallMinX = controller.Formation.Slots.Max(s => s.SlotBasePosition.x) - 80;
            var fallMaxX = controller.PlayAreaRect.PlayAreaRight * 0.8f;
            var fallTargetY = controller.Formation.Slots.Sum(s => s.SlotBasePosition.y) / controller.Formation.Slots.Count;
            debris.X = fallMinX + (float)Utils.RandomDouble() * (fallMaxX - fallMinX);
            debris.Y = -100;
            var fallTarget = fallTargetY - 150 + (float)Utils.RandomDouble() * 300;

            controller.GameScreen.CharacterLayer.addChild(debris);
            DoFall(debris, 3, fallTarget);
        }

        void DoFall(Drawable debris, int bouncesLeft, float fallTarget)
        {
            var onFinish = new SimpleTweenFinish(delegate {
                DebrisFinished(debris);
            });

            if (bouncesLeft > 0)
            {
                onFinish = new SimpleTweenFinish(delegate
                {
                    DoBounce(debris, bouncesLeft - 1, fallTarget);
                });
            }

            // The fall speed is 1000 units per second, so a drop from -100 to 300 takes 0.4
            // seconds. Both Y and Z follow the tween.
            var duration = Math.Abs(fallTarget - debris.Y) / 1000;

            debrisTweens.AddNew(delegate(float v)
            {
                debris.Y = debris.Z = v;
            }, onFinish, SimpleTween.QuadEaseIn, debris.Y, fallTarget, duration, false);
        }

        void DoBounce(Drawable debris, int bouncesLeft, float fallTarget)
        {
            // Bounce height shrinks with the remaining count. The first bounce gets 2 and rises
            // 210 to 260 units, taking about 0.26 to 0.33 seconds at 800 units per second; later
            // bounces rise 130 to 180, then 50 to 100.
            float bouncels = 80 * bouncesLeft + 50;
            bouncels += (float)Utils.RandomDouble() * 50;
            var duration = bouncels / 800;

            debrisTweens.AddNew(delegate (float v)
            {
                debris.Y = debris.Z = v;
            }, delegate {
                DoFall(debris, bouncesLeft, fallTarget);
            }, SimpleTween.QuadEaseOut, debris.Y, debris.Y - bouncels, duration, false);
        }

        void DebrisFinished(Drawable debris)
        {
            // The rock counts as landed here, before its 2.4-second fade.
            rocksLeftToFinishFalling--;
            debrisTweens.AddNew(delegate(float v)
            {
                debris.Alpha = v;
            }, delegate
            {
                DebrisFadeDone(debris);
            }, SimpleTween.QuadEaseIn, 1, 0, 2.4f, false);
        }

        void DebrisFadeDone(Drawable debris)
        {
            debris.RemoveFromParent();
            if (debrisPool.ContainsKey(debris.Graphic.ID))
                debrisPool[debris.Graphic.ID].ReturnObject(debris);

            rocksLeft--;
            // Finishing waits for the death timer as well as the last fade.
            if (rocksLeft == 0 && deathTimerDone)
                DoDeathFinishedActions();
        }
    }
}
