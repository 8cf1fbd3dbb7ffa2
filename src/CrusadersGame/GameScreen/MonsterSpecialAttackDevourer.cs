/*
 * Plays a devour sequence on the attacking monster. The first ranged activation builds a reusable
 * display (the target hero's portrait on a background, an overlay and a short bar). Each
 * activation attaches it to the source's graphic and counts down 10 seconds, or devour_time if
 * given. Update runs every frame through EnterFrameManager: it drains the bar, fades the portrait
 * out near the end, and at zero fully heals the source, tears down and calls OnDone. Cancel only
 * tears down. Finish clears source and target, so Setup must run before each activation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialAttackDevourer : MonsterSpecialAttackHandler
    {
        private Drawable holder;
        private MonsterAdditionalGraphicLayer overlay;
        private SkeletalAnimationPieceFollower champHolder;
        private UniformScaledGraphic champion;
        private Drawable champBG;

        /// <summary>
        /// The display objects are built once and reused by later activations.
        /// </summary>
        private bool inited;

        private SimpleTween alphaTween;

        float timeRemaining = 10f;

        private MonsterHealthBar progressBar;

        bool firedFadeOut = false;

        public MonsterSpecialAttackDevourer(CrusadersGameController controller) : base(controller) { }

        public override bool ActivateRanged(Dictionary<string, object> details, Projectile projectile)
        {
            if (!inited)
            {
                alphaTween = new SimpleTween();
                progressBar = new MonsterHealthBar("HealthBarBG_Short");
                holder = new Drawable();
                champHolder = new SkeletalAnimationPieceFollower();
                overlay = new MonsterAdditionalGraphicLayer();
                champion = new UniformScaledGraphic(170, 160, 1);
                champBG = new Drawable("Devourer_InnerPortrait_BG");
                progressBar.InnerBarPaddingY = 1.5f;
                champHolder.addChild(champBG);
                champHolder.addChild(champion);
                champHolder.FlattenedAlpha = true;
                champion.X = -23;
                champion.Y = -68.15f;
                champion.ScaleX = champion.ScaleY = 0.31502f;
                champion.Rotation = 11;
                holder.addChild(champHolder);
                holder.addChild(overlay);
                inited = true;
            }
            // Overlay and portrait follower are rebound to the current source on every activation.
            overlay.Init(GraphicFactory.Instance.GetGraphicDefByName("Monster_Fiend_DevourerOverlay"), source);
            champHolder.Init(source.MonsterGraphic, new FindBySize(79, 122));
            firedFadeOut = false;
            // Resets the countdown and fade flag left by a previous run.
            timeRemaining = 10;
            if (details.ContainsKey("devour_time"))
            {
                timeRemaining = (float)SafeRead.Double(details, "devour_time");
            }
            // The bar's maximum is the full time, so it starts full and SetHealth(timeRemaining)
            // drains it.
            progressBar.Init(null,
                timeRemaining,
                200f,
                null,
                1,
                new MonsterHealthBar.InnerBarGraphics
                {
                    Bar = "HealthBarRed_Short",
                    LightBar = "HealthBarRed_Short"
                });
            // The portrait fades in over 0.6 seconds.
            champHolder.Alpha = 0;
            alphaTween.Init(v => { champHolder.Alpha = v; },
                SimpleTween.EaseLinear,
                0,
                1,
                0.6f);

            controller.GameScreen.CharacterLayer.addChild(progressBar);
            source.MonsterGraphic.addChild(holder);
            EnterFrameManager.Instance.Add (this, Update);
            // Needs target set through Setup; the portrait comes from the target's definition.
            champion.SetGraphicByID(target.Def.PortraitGraphic, 1);
            if (controller.Formation.NumAliveHeroes > 0)
            {
                source.SetAnimation("idle",
                    true);
            }
            // Returns false, whereas the base default returns true.
            return false;
        }

        private void Update(float timeElapsed)
        {
            timeRemaining -= timeElapsed;
            // The fade-out spans the time left; with the default 10 seconds it starts at about 3
            // and reaches 0 with the countdown. If devour_time is 3 or less, it starts on the
            // first frame and replaces the fade-in.
            if (!firedFadeOut &&
                timeRemaining <= 3f)
            {
                firedFadeOut = true;
                alphaTween.Init(v => { champHolder.Alpha = v; },
                    SimpleTween.EaseLinear,
                    1,
                    0,
                    timeRemaining);
            }
            
            // Healing happens before Finish, while source is still set.
            if (timeRemaining <= 0)
            {
                timeRemaining = 0;
                source.HealMonster(source.MaxHealth,
                    true,
                    false);
                Finish();
                if (OnDone != null)
                {
                    OnDone(this);
                }
                return;
            }
            // Placement runs only while time remains; the bar sits 80 left of and 200 above the
            // monster, one Z step in front.
            progressBar.X = source.X - 80;
            progressBar.Y = source.Y - 200;
            progressBar.Z = source.Z + 1;
            progressBar.SetHealth(timeRemaining, false, true);
        }

        public override void Cancel()
        {
            Finish();
        }

        private void Finish()
        {
            alphaTween.Stop();
            EnterFrameManager.Instance.Remove (this);
            holder.RemoveFromParent();
            progressBar.RemoveFromParent();
            overlay.Clear();
            champHolder.Clear();
            source   = null;
            target   = null;
        }
    }
}
