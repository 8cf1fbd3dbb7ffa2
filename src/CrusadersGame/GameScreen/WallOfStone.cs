/*
 * Raises a stone wall at the target in place of a flight. Go stuns the target for 1, applies full
 * damage at once and builds the wall before a short 0.1-second move tween. The wall is two
 * background effect regions on the target's area, one that stops scrolling for the wall's duration
 * and one brief knockback region, plus 14 reused wall-piece animations stacked down the screen.
 * The shot finishes after the hit effect, while a timer keeps the pieces up for 15 more seconds. A
 * new Go during that time stops the timer and clears the old pieces first.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.Background;
using System.Collections.Generic;

namespace CrusadersGame.GameScreen
{
    /**
     * WallOfStone
     * 
     */
    public class WallOfStone : Projectile
    {
        /// <summary>
        /// Seconds the pieces remain after the shot finishes; the stop region lasts half a second
        /// longer.
        /// </summary>
        private float wallTime = 15;
        /// <summary>
        /// Reused on every cast; CreateWall overwrites their definitions each time.
        /// </summary>
        private BackgroundEffectRegion wallRegion = new BackgroundEffectRegion(null);
        private BackgroundEffectRegion knockRegion = new BackgroundEffectRegion(null);
        /// <summary>
        /// Grows to 14 pieces on the first wall and is reused after that.
        /// </summary>
        private List<Drawable> wallPieces = new List<Drawable>();
        /// <summary>
        /// Active while a wall from an earlier cast is still standing.
        /// </summary>
        private SimpleTimer wallComplete = new SimpleTimer();
        public WallOfStone()
            : base()
        {
            Speed = 20;
            targetOffsetX = -15;
        }

        public override void Go(CrusadersGame.GameScreen.CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
        {
            this.controller = controller;
            this.parentClip = parentClip;
            // An earlier wall is still up, so its cleanup timer is cancelled and its pieces are
            // removed now, before they are reused.
            if (wallComplete.Active)
            {
                wallComplete.Stop();
                ClearWall();
            }

            this.OnDone = onDone;
            this.target = target;
            startPos = new Vector2(X, Y);
            targetPos = new Vector2(target.X + targetOffsetX, target.Y + targetOffsetY);
            Flip = startPos.x > targetPos.x;

            moveTween.Init(UpdateMove, SimpleTween.EaseLinear, 0, 1, 0.1f);
            moveTween.OnFinish = MoveComplete;
            parentClip.addChild(this);
            CreateWall();
            // Stun and damage land at launch, before the move tween runs.
            target.Stun(1);

            if (DamageCallback != null)
            {
                DamageCallback.Invoke(target, 1 , this);
            }
        }
        protected override void MoveComplete()
        {
            target.AddHitEffect();
            var timer = new SimpleTimer(.30f, EffectComplete);
        }
        private void CreateWall()
        {
            // With no area there is no wall: the regions and pieces are skipped, but the stun and
            // damage from Go still apply.
            Area sa = this.target.GetArea();
            if (sa != null)
            {
                // The wall starts at y 300 and each piece sits 50 lower, so the 14 pieces cover y
                // 300 to 950.
                float y = 300;
                wallRegion.Def.Duration = wallTime + 0.5f;
                wallRegion.Def.Effect = "speed_multiplier";
                // A speed_multiplier value of 0 applies over a strip 64 wide and 1200 tall at the
                // target's x.
                wallRegion.Def.Value = 0;
                wallRegion.Def.Region = new Rect(0, 0, 64, 1200);
                wallRegion.Def.PauseBackground = true;

                wallRegion.Activate();
                sa.ScrollingBackground.AddEffectRegion((int)targetPos.x, (int)y, wallRegion);

                // The knockback strip is 256 wide, starts 20 units left of the wall and lasts a
                // tenth of a second.
                knockRegion.Def.Duration = 0.1f;
                knockRegion.Def.Effect = "knockback";
                knockRegion.Def.Value = 100;
                knockRegion.Def.Region = new Rect(0, 0, 256, 1200);
                knockRegion.Activate();
                sa.ScrollingBackground.AddEffectRegion((int)targetPos.x - 20, (int)y, knockRegion);

                for (int i = 0; i < 14; i++)
                {
                    Drawable piece = null;
                    // A new piece is made only when the list holds fewer than i+1 entries;
                    // otherwise the stored one is reused.
                    if (wallPieces.Count < i + 1)
                    {
                        piece = new Drawable("Effect_WallofStone");
                        wallPieces.Add(piece);
                    }
                    else
                    {
                        piece = wallPieces[i];
                    }
                    // (i%2)*2-1 gives -1 for even i and +1 for odd i, so the pieces alternate left
                    // and right of the wall line by a random amount from GetRandom(5, 10).
                    piece.X = targetPos.x + ((i%2) * 2 - 1) * Utils.GetRandom(5, 10);
                    piece.Y = y;
                    y += 50;
                    // Depth equals y, so pieces further down the screen sort by their height.
                    piece.Z = piece.Y;
                    parentClip.addChild(piece);
                    piece.gotoAndPlay(0, Drawable.PlayMode.Forwards);
                    piece.StopAtEnd = true;
                }
            }
        }

        /// <summary>
        /// Only detaches the pieces; the list keeps them for reuse.
        /// </summary>
        public void ClearWall()
        {
            for (int i = 0; i < wallPieces.Count; i++)
            {
                wallPieces[i].RemoveFromParent();
            }
        }

        /// <summary>
        /// The shot ends at once, while the wall stays until the 15-second timer calls ClearWall.
        /// </summary>
        private void EffectComplete()
        {
            Finished();
            wallComplete.Start(wallTime, ClearWall);
        }
        protected override void UpdateMove(float val)
        {
            base.UpdateMove(val);

        }
    }
}
