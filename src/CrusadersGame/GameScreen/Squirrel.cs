/*
 * Replaces the straight flight at 700 units per second with a path that wobbles toward the target.
 * Go records the straight-line distance to the target. UpdateMove uses that distance to scale a
 * sine offset at right angles to the direction of travel. The wobble shrinks as progress grows,
 * and the graphic rocks in step with it.
 */
using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
    /**
     * Squirrel
     * 
     */
    public class Squirrel : Projectile
    {
        /// <summary>
        /// The straight distance from start to target, taken at launch; longer shots get more
        /// wobble cycles.
        /// </summary>
        private float totalDistance;

        public Squirrel()
            : base()
        {
            Speed = 700f;
        }

        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            base.Go(controller, target, parentClip, onDone);
            ImpactGraphicName = "Effect_FireballHit";
            impactOffset.y = -60f;
            impactFrame = 0;
            totalDistance = (new UnityEngine.Vector2(target.X, target.Y) - startPos).magnitude;

            if (projectileGraphic == null)
            {
                projectileGraphic = new Drawable("Doodad_ClockworkSquirrel");
                this.addChild(projectileGraphic);
                projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }
            // Reset so a reused graphic starts each shot upright.
            projectileGraphic.Rotation = 0;
        }

        protected override void UpdateMove(float val)
        {
            float newX = target.X * val + startPos.x * (1 - val);
            float newY = (target.Y + targetOffsetY) * val + startPos.y * (1 - val);

            float tangentX = target.X - startPos.x;
            float tangentY = target.Y - startPos.y;
            // t scales progress by distance divided by 1200. A 600-unit shot gives t from 0 to
            // 0.5, so the amplitude 40*(1-t) only falls to 20 at impact. A 1200-unit shot fades it
            // to 0.
            float t = val * (totalDistance / 1200);
            float length = (float)Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
            // Guards the division when start and target coincide; the tangent then stays zero and
            // so does the sideways offset.
            if (length > 0.00001f)
            {
                tangentX /= length;
                tangentY /= length;
            }

            // Rotating the unit tangent by 90 degrees gives the sideways direction for the wobble.
            float normalX = tangentY;
            float normalY = -tangentX;
            newX += normalX * (float)Math.Sin(t * 30) * (40 * (1 - t));
            newY += normalY * (float)Math.Sin(t * 30) * (40 * (1 - t));

            SetXYUnrounded(newX, newY);


            if (trail != null)
            {
                trail.ParticleLayer.Z = target.Y + 5;
            }
            if (BlurLine)
            {
                blur.SetLine(targetPos - startPos);
                blur.ScaleY = blur.ScaleX = ScaleX;
            }
            // Rocks the graphic by up to 20 degrees, using the same sine as the path offset.
            projectileGraphic.Rotation = (float)Math.Sin(t * 30) * 20;
        }
    }
}
