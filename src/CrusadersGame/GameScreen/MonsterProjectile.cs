/*
 * Moves a graphic in a straight line from its current position to a formation slot, then detaches
 * itself and invokes OnDone. Go loads the graphic, records both endpoints and starts a linear
 * tween from 0 to 1, whose duration is the distance divided by speed. UpdateMove interpolates X
 * and Y on each step. X and Y must be set before Go, because the start point is read from them.
 */
using System;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterProjectile : Drawable
    {
        /**
         * Goes from point A to point B, and then calls a function when it's completed.
         */
        private SimpleTween                     moveTween    = new SimpleTween ();

        private Vector2 startPos;
        private Vector2 targetPos;

        public Action OnDone;

        private CrusadersGameController controller;

        public MonsterProjectile(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public void Go(FormationSlot target,
                       int graphicId,
                       bool flip,
                       double speed)
        {
            LoadFromGraphicID(graphicId,
                              -1,
                              -1);

            // A negative ScaleX mirrors the graphic horizontally.
            ScaleX   = flip ? -1 : 1;
            startPos = new Vector2(X, Y);
            targetPos = new Vector2(target.SlotBasePosition.x,
                                    target.SlotBasePosition.y + 1);
            // Duration example: from (0, 0) to (300, 400) at speed 250, the distance is 500, so
            // the trip takes 2 seconds.
            moveTween.Init(UpdateMove,
                           SimpleTween.EaseLinear,
                           0,
                           1,
                           (float)((targetPos - startPos).magnitude / speed),
                           false);
            moveTween.OnFinish = Finished;
            controller.GameScreen.CharacterLayer.addChild(this);
        }

        private void Finished()
        {
            controller.GameScreen.CharacterLayer.removeChild(this);
            // OnDone is optional; the projectile has already left the character layer when it
            // runs.
            if (OnDone != null)
            {
                OnDone();
            }
        }

        private void UpdateMove(float val)
        {
            // val 0 is the start and 1 the target; at 0.25 on the trip above, the position is (75,
            // 100).
            X = (float)(targetPos.x * val + startPos.x * (1d - val));
            Y = (float)(targetPos.y * val + startPos.y * (1d - val));
        }
    }
}
