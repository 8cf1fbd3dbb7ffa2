/*
 * Flies a spear graphic at 1700 units per second. The graphic is created and started on the first
 * Go and reused on later shots.
 */
using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
    /**
     * Spear
     * 
     */
    public class Spear : Projectile
    {
        private float prevVal;

        public Spear()
            : base()
        {
            Speed = 1700f;
        }

        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            
            if(projectileGraphic == null)
            {
                projectileGraphic = new Drawable("Projectile_BullySpear");
                this.addChild(projectileGraphic);
                projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }

            prevVal = 0;
        }
        
        /// <summary>
        /// Resets the graphic's scale to 1 on both axes after each base movement step, so the spear
        /// keeps its normal size for the whole flight.
        /// </summary>
        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);
            projectileGraphic.ScaleY = 1;
            projectileGraphic.ScaleX = 1;
            prevVal = val;
        }
    }
}
