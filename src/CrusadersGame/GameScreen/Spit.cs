/*
 * Flies a spit graphic at 1200 units per second, sets an ooze impact graphic 60 units above the
 * target, and makes the graphic grow as it travels.
 */
using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
    /**
     * Spit
     * 
     */
    public class Spit : Projectile
    {
        private float prevVal;

        public Spit()
            : base()
        {
            Speed = 1200f;
        }

        public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            // These are set after base.Go on every shot, so they replace whatever impact settings
            // the base call left behind.
            ImpactGraphicName = "Effect_OozeHit1";
            impactOffset.y = -60f;
            impactFrame = 0;
            if(projectileGraphic == null)
            {
                projectileGraphic = new Drawable("Effect_CurseSpit");
                this.addChild(projectileGraphic);
                projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }
            prevVal = 0;
        }
        
        /// <summary>
        /// val is the movement progress, from 0 at launch to 1 at the target. Scale therefore runs
        /// from 1 to 2; at val 0.5 it is 1.5. The negated X mirrors the graphic horizontally.
        /// </summary>
        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);
            float scale = 1 + val;
            projectileGraphic.ScaleY = scale;
            projectileGraphic.ScaleX = -scale;
            prevVal = val;
        }
    }
}
