/*
 * Damages and stuns every living, non-transitioning active monster in the area. The damage is
 * computed once in the constructor, as a percentage of the source hero's single-target attack
 * damage. Effect data chooses the visual. "fall" spawns a FallEffect for each monster, which drops
 * a graphic onto it after a random delay and applies the hit on landing. Any other value hits
 * every monster at once. Both loops are wrapped in StartActiveMonstersLoop and
 * EndActiveMonstersLoop.
 */
using System;
using System.Collections.Generic;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Actions
{
    public class DamageAndStunAction : GameAction
    {
        /// <summary>
        /// The default is "none", and any value other than "fall" also takes the immediate-hit
        /// branch.
        /// </summary>
        private string visual = "none";
        private int visualGraphic = 1;

        private IEffectSource source;
        private double dmgAmount, stunTime;

        private Dictionary<string, object> effectData;
        private int? stunGraphicId;

        private double damage;
        private CrusadersGameController controller;

        public DamageAndStunAction(CrusadersGameController controller, IEffectSource source, double dmgAmount, double stunTime, Dictionary<string, object> effectData)
        {
            this.controller = controller;
            this.source = source;
            this.dmgAmount = dmgAmount;
            this.stunTime = stunTime;
            this.effectData = effectData;

            if (effectData.ContainsKey("visual"))
            {
                visual = effectData.GetString("visual");
            }

            if (effectData.ContainsKey("stun_graphic"))
            {
                stunGraphicId = effectData.Int("stun_graphic");
            }

            if (effectData.ContainsKey("visual_graphic"))
            {
                visualGraphic = effectData.Int("visual_graphic");
            }

            // When the source is not a hero, dps stays 0, so monsters take zero damage but are
            // still stunned.
            double dps = 0f;
            Hero hero = source.GetThisAs<Hero>();
            if (hero != null)
            {
                // The source's own attack takes precedence, then the hero's base attack; hero.DPS
                // is used only when neither exists.
                dps = hero.DPS;

                AttackDef attack = source.GetThisAs<AttackDef>();
                if (attack != null)
                    dps = hero.AttackDamage(attack, Hero.FieldedMode.UseFieldedStatus, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly);
                else if (hero.BaseAttack != null)
                    dps = hero.AttackDamage(hero.BaseAttack, Hero.FieldedMode.UseFieldedStatus, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly);
            }

            // dmgAmount is a percentage. For example, dps 1000 with dmgAmount 250 gives 2500
            // damage per monster.
            damage = dps * (dmgAmount / 100f);
        }

        public bool Execute(CrusadersGameController controller)
        {
            if (source == null)
                return false;

            switch (visual)
            {
                case "fall":
                    controller.Area.StartActiveMonstersLoop();
                    foreach (Monster hitMonster in controller.Area.ActiveMonsters)
                    {
                        if (hitMonster.IsAlive && !hitMonster.Transitioning)
                        {
                            // Only the falling graphic is created here, with a random delay of 0
                            // to 0.35 seconds; the damage and stun are applied when it lands.
                            FallEffect visual = new FallEffect(this, hitMonster.MonsterTarget, visualGraphic, (float)Utils.RandomDouble() * 0.35f);
                        }
                    }
                    controller.Area.EndActiveMonstersLoop();
                    break;

                case "none":
                default:
                    controller.Area.StartActiveMonstersLoop();
                    foreach (Monster hitMonster in controller.Area.ActiveMonsters)
                    {
                        if (hitMonster.IsAlive && !hitMonster.Transitioning)
                        {
                            HitMonster(hitMonster);
                        }
                    }
                    controller.Area.EndActiveMonstersLoop();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Both branches end here, so immediate hits and falling hits deal the same precomputed
        /// damage and stun.
        /// </summary>
        private void HitMonster(Monster monster)
        {
            monster.DamageMonster(damage, Monster.MonsterDamageCategory.Other, 1, source, true);
            monster.Stun((float)stunTime, stunGraphicId);
        }

        /// <summary>
        /// A drawable that starts above and to the left of its target and tweens onto it, turning
        /// to face its remaining path. It hits the target only if a real monster is still there
        /// when it lands.
        /// </summary>
        public class FallEffect : Drawable
        {
            private MonsterTarget target;
            private SimpleTimer delayTimer;
            private DamageAndStunAction parentAction;

            Vector2 start;

            public FallEffect(DamageAndStunAction parentAction, MonsterTarget target, int graphicId, float delay = 0f)
            {
                this.parentAction = parentAction;
                this.target = target;

                LoadFromGraphicID(graphicId);


                // With a zero delay the fall starts immediately; otherwise a timer starts it after
                // the delay.
                if (delay == 0f)
                    Go();
                else
                    delayTimer = new SimpleTimer(delay, Go);
            }

            private void Go()
            {
                Drawable container = parentAction.controller.GameScreen.CharacterLayer;
                VectorD targetLoc = container.LocalToGlobal(new VectorD(target.X, target.Y));
                // The start point is 120 to 260 units left of the target's global x, and 40 to 80
                // below the negated target y. It is then converted back into the character layer's
                // local space.
                VectorD startLoc = new VectorD(
                    targetLoc.x - 120f - (Utils.RandomDouble() * 140f),
                    -targetLoc.y - 40f - (Utils.RandomDouble() * 40f));

                start = (Vector2)container.GlobalToLocal(startLoc);
                container.addChild(this);

                // The tween runs v from 0 to 1 over 0.3 to 0.5 seconds with a quadratic ease-in.
                // Calling UpdateFall(0) places the graphic at its start before the first tween
                // tick.
                fallTween.Init(UpdateFall, SimpleTween.QuadEaseIn, 0f, 1f, 0.3f + (float)Utils.RandomDouble() * 0.2f);
                fallTween.OnFinish = FinishedFall;
                UpdateFall(0f);
            }

            private void FinishedFall()
            {
                // A smoke graphic plays once at the landing point, one unit lower in y, and
                // removes itself when its animation completes.
                Drawable explosion = new Drawable("EffectSmoke");
                explosion.StopAtEnd = true;
                explosion.AnimationCompleted += ExplosionComplete;
                explosion.gotoAndPlay(1);
                explosion.X = X;
                explosion.Y = Y+1f;
                parent.addChild(explosion);

                RemoveFromParent();

                // Monsters that disappear during the fall are not hit.
                if (target.HasRealMonster)
                    parentAction.HitMonster(target.TargetMonster);
            }

            private void ExplosionComplete(Drawable explosion)
            {
                explosion.RemoveFromParent();
            }

            private void UpdateFall(float v)
            {
                // This is linear interpolation between the start and the target; at v 0.5 the
                // graphic sits halfway.
                X = start.x * (1f - v) + target.X * v;
                Y = start.y * (1f - v) + target.Y * v;

                float dx = target.X - X;
                float dy = target.Y - Y;
                // The angle of the remaining path is negated and converted to degrees. At v 1, dx
                // and dy are both 0, so Atan2 returns 0 and the rotation becomes 0.
                double angle = -Math.Atan2(dy, dx);
                Rotation = ((float)angle) * 180f / Mathf.PI;

                Z = target.Y + 1f;
            }

            private SimpleTween fallTween = new SimpleTween();
        }
        }

}
