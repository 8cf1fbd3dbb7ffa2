/*
 * A round indicator bubble for one effect on a formation slot, with two layouts chosen from
 * UISettings.MobileFormation in the constructor. On mobile it ignores the mouse and shows a pooled
 * green or red arrow icon, depending on whether the effect buffs or debuffs this slot. Otherwise
 * it draws a background circle with the effect's graphic, grows on hover, and shows the effect's
 * arrows while hovered. MoveTo animates placement as a series of shrinking overshoot tweens. Clear
 * stops every tween and resets the scale, so the box can be reused with another Init.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;

namespace CrusadersGame.FormationEffectIndicators
{
    public class FormationSlotEffectBox : FormationSlotEffectIndicator
    {
        protected Drawable bg;
        protected UniformScaledGraphic graphic;

        protected Drawable mobileUIIcon;
        // Note: I'd like to just use a drawable for each of these objects, but creating a lot of
        // drawables became very expensive.
        private static ObjectPool<Drawable, string> mobileBuffIcons = new ObjectPool<Drawable, string>();
        /// <summary>
        /// Both pools are static, so all boxes draw their icons from the same two pools.
        /// </summary>
        private static ObjectPool<Drawable, string> mobileDebuffIcons = new ObjectPool<Drawable, string>();

        /// <summary>
        /// This is the current uniform scale, tweened toward 1.2 on hover and back to 1 on exit.
        /// </summary>
        private float scale = 1f;
        private SimpleTween scaleTween = new SimpleTween();

        /// <summary>
        /// This counts the overshoot tweens still to run for the current MoveTo.
        /// </summary>
        private int bouncesLeft;
        private float bounceTargetX;
        private float bounceTargetY;
        private SimpleTween tweenX = new SimpleTween();
        private SimpleTween tweenY = new SimpleTween();

        public FormationSlotEffectBox()
        {
            AllowRollOverPassthrough = false;
            SetGameObjectName("FormationAbilityEffectBubble");

            // Init and Clear check this setting again and expect the same answer, because bg and
            // graphic are created only in the non-mobile branch.
            if(UISettings.MobileFormation)
            {
                MouseEnabled = false;
                MouseChildren = false;
            }else
            {
                bg = new Drawable("TopBar_AreaCircleButton");
                bg.ScaleX = bg.ScaleY = 0.6f;
                // This centers the scaled background on the box's origin, so the box's X and Y
                // mark its center. The graphic below is centered the same way.
                bg.X = -bg.Width * 0.5f;
                bg.Y = -bg.Height * 0.5f;
                bg.Alpha = 0.8f;
                addChild(bg);

                // The graphic is a square 75% of the scaled background width, rounded up.
                int s = (int)Math.Ceiling(bg.Width * 0.75f);
                graphic = new UniformScaledGraphic(s, s, 1);
                graphic.X = -s * 0.5f;
                graphic.Y = -s * 0.5f;
                addChild(graphic);
                graphic.MouseEnabled = false;
                graphic.MouseChildren = false;

                // Hover is detected on bg alone, and the graphic has mouse input off so it does
                // not intercept these events.
                bg.Events.MouseEnter += MouseEnter;
                bg.Events.MouseExit += MouseExit;
            }
        }
        public override void Init(FormationSlot slot, Effect owner)
        {
           base.Init(slot, owner);
           if(UISettings.MobileFormation)
           {
               // A reused box may still hold the icon from its last Init, so that icon is detached
               // before a new one is added.
               if(mobileUIIcon!=null)
               {
                   mobileUIIcon.RemoveFromParent();
               }

               // Any result other than Buff gets the red icon.
               if(GetBuffOrDebuffForTarget() == EffectDef.EffectBuffType.Buff)
               {
                   mobileUIIcon = mobileBuffIcons.GetNextObject("UIPhone_BuffGreenArrow");
               }
               else
               {
                   mobileUIIcon = mobileDebuffIcons.GetNextObject("UIPhone_BuffRedArrow");
               }

               mobileUIIcon.ScaleX = mobileUIIcon.ScaleY = 0.7f;

               addChild(mobileUIIcon);
           }
           else
           {
               graphic.SetGraphicByID(owner.Def.GraphicId, 1);
               graphic.Contents.Alpha = 0.9f;
           }
        }

        private void MouseEnter(Drawable d)
        {
            scaleTween.Stop();
            // The duration scales with the remaining distance. Going from 1 to 1.2 takes 0.14, and
            // from 1.1 it takes 0.07, so an interrupted hover keeps the same speed.
            scaleTween.Init(UpdateScale, SimpleTween.EaseLinear, scale, 1.2f, Math.Abs(1.2f - scale) * 0.7f);
            // The same HasArrows check gates ShowFormationAbilityArrows here and
            // ClearFormationArrows on exit, so the two calls stay paired.
            if (owner.HasArrows)
            {
                slot.ParentFormation.ShowFormationAbilityArrows(arrows);
            }
        }

        private void MouseExit(Drawable d)
        {
            scaleTween.Stop();
            scaleTween.Init(UpdateScale, SimpleTween.EaseLinear, scale, 1, Math.Abs(1 - scale) * 0.7f);
            if (owner.HasArrows)
            {
                slot.ParentFormation.ClearFormationArrows(arrows);
            }
        }

        private void UpdateScale(float s)
        {
            scale = s;
            ScaleX = scale;
            ScaleY = scale;
        }

        public override void MoveTo(float x, float y)
        {
            bounceTargetX = x;
            bounceTargetY = y;
            // A move gets five bounces, or only two when the box is already within 5 units of the
            // target.
            bouncesLeft = 5;

            var i_xDif = bounceTargetX - X;
            var i_yDif = bounceTargetY - Y;
            var i_dist = Math.Sqrt(i_xDif * i_xDif + i_yDif * i_yDif);

            if(i_dist < 5)
            {
                bouncesLeft = 2;
            }

            DoBounce();
        }

        private void DoBounce()
        {
            tweenX.Stop();
            tweenY.Stop();

            float xDif = bounceTargetX - X;
            float yDif = bounceTargetY - Y;

            // Overshoot and duration for each remaining bounce count: 5 gives 0.53 and 0.06, 4
            // gives 0.43 and 0.08, 3 gives 0.33 and 0.10, 2 gives 0.23 and 0.12, and 1 gives 0 and
            // 0.14, landing exactly on the target. Each step measures from the current position,
            // so the overshoots alternate sides and shrink.
            float bounceDist = bouncesLeft == 1 ? 0 : 0.1f * bouncesLeft + 0.03f;
            tweenX.Init(UpdateX, SimpleTween.QuadEaseOut, X, X + xDif * (1 + bounceDist), 0.16f - bouncesLeft * 0.02f);
            tweenY.Init(UpdateY, SimpleTween.QuadEaseOut, Y, Y + yDif * (1 + bounceDist), 0.16f - bouncesLeft * 0.02f);
            // Only tweenY's finish drives the next bounce. Both tweens share one duration, so they
            // end together.
            tweenY.OnFinish = FinishedBounce;
        }

        private void FinishedBounce()
        {
            bouncesLeft--;
            if (bouncesLeft > 0)
            {
                DoBounce();
            }
        }

        private void UpdateX(float val)
        {
            X = val;
        }

        private void UpdateY(float val)
        {
            Y = val;
        }

        public override void Clear()
        {
            base.Clear();
            scaleTween.Stop();
            tweenX.Stop();
            tweenY.Stop();
            // Scale is set directly because stopping the tween could leave the box at a mid-hover
            // size.
            UpdateScale(1);

            if(UISettings.MobileFormation)
            {
                // The icon is detached but the field keeps its reference. Init detaches it again
                // harmlessly before picking a new one.
                if(mobileUIIcon != null)
                {
                    mobileUIIcon.RemoveFromParent();
                }
            }else
            {
                graphic.Clear();
            }
        }
    }
}
