/*
 * Damages one or more randomly chosen active monsters. The shot count starts at 1 and can be
 * raised by the owning hero's "damage_random_enemy_add_shots" effect key. Each chosen monster is
 * either hit directly or, when effect data names a projectile graphic and the owner has a
 * formation slot, struck by a pooled Projectile. The Projectile flies from the slot and calls
 * DamageTarget on arrival. Damage is the campaign's attack-based DPS times amount, and it is only
 * dealt when there is a hero source.
 */
using System;
using System.Collections.Generic;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using UnityEngine;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Actions
{
    public class DamageRandomEnemyAction : GameAction
    {
        private double amount;
        private EffectKeyHandler handler;
        private Dictionary<string, object> data;
        private Hero heroSource;
        private FormationSlot sourceLocation;

        private static ObjectPool<Projectile, CrusadersGameController> projectilePool = new ObjectPool<Projectile, CrusadersGameController>();
        private CrusadersGameController controller;

        public DamageRandomEnemyAction(double amount, EffectKeyHandler effectKey)
        {
            this.amount = amount;
            this.data = effectKey.EffectData;
            this.handler = effectKey;
            // If the owner has no formation slot, heroSource stays null. In that case no
            // projectile is fired, and DamageTarget deals no damage.
            sourceLocation = handler.Parent.GetOwnerFormationSlot();
            if (sourceLocation != null)
                heroSource = sourceLocation.GetHero();

            // An empty dictionary replaces missing data, so the ContainsKey check in Execute can
            // run.
            if (data == null)
                data = new Dictionary<string, object>();
        }

        public bool Execute(CrusadersGameController controller)
        {
            int numShots = 1;
            // The key is combined additively, with 1 passed in as the starting value, and the
            // result is rounded to a whole number of shots.
            if (heroSource != null)
                numShots = (int)Math.Round(heroSource.EffectKeys.GetEffectKeyValue("damage_random_enemy_add_shots", null, numShots, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null));
            this.controller = controller;

            // A null list from the area makes the action report failure.
            List<Monster> monsters = controller.Area.GetRandomActiveMonsters(numShots, true);
            if (monsters == null)
                return false;

            for (int i = 0; i < monsters.Count; i++)
            {
                Monster target = monsters[i];

                if (data.ContainsKey("projectile_graphic") && sourceLocation != null)
                    FireProjectile(target, i == 1 ? 0f : Utils.RandomDouble() * 0.25f);
                else
                    DamageTarget(target);
            }
            return true;
        }

        private void FireProjectile(Monster target, double delay)
        {
            Projectile p = projectilePool.GetNextObject(controller);
            p.Fire(data.Int("projectile_graphic"), target, this.sourceLocation, this.DamageTarget, delay);
        }

        private void DamageTarget(Monster target)
        {
            // Targets that are no longer active when a projectile arrives take no damage.
            if (target.Active && heroSource != null)
            {
                target.DamageMonster(this.controller.ActiveCampaignData.AttackBasedDPS * amount, Monster.MonsterDamageCategory.Other, 1, heroSource, true);
            }
        }

        /// <summary>
        /// A pooled drawable. Fire places it at the slot's base position and waits out the delay.
        /// DoFire aims at where the target is predicted to be, UpdateProjectile moves it in a
        /// straight line each frame, and DoneProjectile returns it to the pool before invoking the
        /// callback.
        /// </summary>
        private class Projectile : Drawable
        {
            private Monster target;
            private float speed;
            private float totalTravelTime;
            private float travelTime;
            private Vector2 start;
            private Vector2 deltaNorm;
            private Vector2 bestFinalLoc;
            private CrusadersGameController controller;
            private Action<Monster> callback;
            private SimpleTimer delayTimer = new SimpleTimer();

            public Projectile(CrusadersGameController controller)
            {
                this.controller = controller;
            }

            public void Fire(int graphicId, Monster target, FormationSlot sourceLocation, Action<Monster> callback, double delay)
            {
                this.target = target;
                this.callback = callback;

                LoadFromGraphicID(graphicId);
                X = sourceLocation.SlotBasePosition.x;
                Y = sourceLocation.SlotBasePosition.y;

                delayTimer.Start((float)delay, DoFire);
            }

            private void DoFire()
            {
                start = new Vector2(X, Y);
                float bestDiff = 999f;
                // The base speed of 800 is scaled by the area size, so crossing a larger area does
                // not take proportionally longer.
                speed = (float)(800 * controller.Area.AreaSizeSpeedScale);
                bestFinalLoc = start;
                // The loop samples t = 0.1, 0.3 and so on up to 2.9, and keeps the predicted
                // position whose straight-line travel time at this speed is closest to t. For
                // example, at speed 800, a position 400 away at t 0.5 takes 0.5 to reach, a
                // difference of 0. Because bestDiff starts at 999, the first sample always
                // replaces the start fallback.
                for (float t = 0.1f; t < 3f; t += 0.2f)
                {
                    Vector2 targetLoc = target.EstimatePositionIn(t);
                    float distance = (targetLoc - start).magnitude;
                    float traveTime = distance / speed;
                    float diff = Math.Abs(traveTime - t);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestFinalLoc = targetLoc;
                    }
                }

                controller.GameScreen.CharacterLayer.addChild(this);
                Vector2 travelDelta = bestFinalLoc - start;
                totalTravelTime = travelDelta.magnitude / speed;
                travelTime = 0f;
                deltaNorm = travelDelta.normalized;
                EnterFrameManager.Instance.Add(this, UpdateProjectile);

            }

            private void UpdateProjectile(float timeElapsed)
            {
                // If the target deactivates mid-flight, the projectile ends early, but the
                // callback still runs and DamageTarget then skips the inactive target.
                if (!target.Active)
                {
                    DoneProjectile();
                    return;
                }

                // Clamping the travel time makes the projectile stop exactly on the aimed point
                // instead of overshooting on the last frame.
                travelTime = Math.Min(travelTime + timeElapsed, totalTravelTime);
                X = start.x + deltaNorm.x * speed * travelTime;
                Y = start.y + deltaNorm.y * speed * travelTime;
                if (travelTime >= totalTravelTime)
                {
                    DoneProjectile();
                }
            }

            private void DoneProjectile()
            {
                EnterFrameManager.Instance.Remove(this);
                RemoveFromParent();
                projectilePool.ReturnObject(this);

                if (callback != null)
                    callback(target);
            }
        }

    }
}
