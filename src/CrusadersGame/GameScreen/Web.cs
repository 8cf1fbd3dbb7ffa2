/*
 * Flies a web graphic at 1600 units per second. The graphic is created on the first Go and reused,
 * and it doubles in size during the flight.
 */
using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
    /**
     * Web
     * 
     */
    public class Web : Projectile
    {
        private float prevVal;

        public Web()
            : base()
        {
            Speed = 1600;
        }
        
        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            
            if(projectileGraphic == null)
            {
                projectileGraphic = new Drawable("HugeQueenSpiderWeb_WebSpit");
                this.addChild(projectileGraphic);
                projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }
            
            prevVal = 0;
        }
        
        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);
            float scale = 1 + val;
            // At half scale the size goes from 0.5 at launch to 1.0 at the target; the negative X
            // mirrors the graphic horizontally.
            projectileGraphic.ScaleY = scale * 0.5f;
            projectileGraphic.ScaleX = -scale * 0.5f;
            prevVal = val;
        }
    }
}
