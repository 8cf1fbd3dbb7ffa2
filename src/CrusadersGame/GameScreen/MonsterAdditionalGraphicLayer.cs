/*
 * Mirrors a monster's animation: the layer copies the monster graphic's current sequence and
 * frame, and after each frame it moves onto the monster graphic's origin. Init subscribes to the
 * monster's sequence-change event and, if the graphic is still loading, to its load event; it also
 * registers a post-frame callback. Clear undoes all of these, so it must run before the layer is
 * discarded or reused.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterAdditionalGraphicLayer : UnityGameEngine.Display.Drawable
    {
        Monster monster;

        public MonsterAdditionalGraphicLayer() { }

        public void Init(GraphicDef graphicDef, Monster monster)
        {
            this.monster = monster;

            // UpdateFrame does nothing until the layer has a parent and is attached to the root.
            // This immediate sync therefore only takes effect if the layer was placed before Init;
            // otherwise the post-frame update catches up later.
            if (monster.MonsterGraphic.Loaded)
                UpdateFrame(true);
            else
                monster.MonsterGraphic.OnGraphicLoaded += MonsterGraphicLoaded;

            monster.OnSequenceChanged += SequenceChance;

            SetGraphicDef(graphicDef);

            EnterFrameManager.Instance.AddPostFrame(this, PostFrameUpdate, false);
        }

        void SequenceChance()
        {
            UpdateFrame(false);
        }

        void MonsterGraphicLoaded(Drawable d)
        {
            // The handler unsubscribes itself, so it runs once per load.
            d.OnGraphicLoaded -= MonsterGraphicLoaded;
            UpdateFrame(true);
        }

        void PostFrameUpdate(float timeElapsed)
        {
            if (HasParent && monster != null && AttachedToRoot)
            {
                UpdateFrame(false);
                // The monster graphic's local origin is converted to global space and then into
                // this layer's parent space. This keeps the layer aligned even when the two sit in
                // different containers.
                var pos = parent.GlobalToLocal(monster.MonsterGraphic.LocalToGlobal(new VectorD()));
                X = (float)pos.x;
                Y = (float)pos.y;
                ManualAnimationUpdate();
            }
        }

        void UpdateFrame(bool force)
        {
            if (monster == null || parent == null || !AttachedToRoot)
                return;

            var monsterSequence = monster.MonsterGraphic.GetSequence();
            var monsterFrame = monster.MonsterGraphic.CurrentFrame;

            // Forcing resets the sequence even when it matches. Using gotoAndStop keeps the layer
            // pinned to the monster's frame instead of playing on its own.
            if (monsterSequence != GetSequence() || force)
            {
                SetSequence(monsterSequence, 0, false);
                gotoAndStop(monsterFrame);
            }
            else if (monsterFrame != CurrentFrame)
                gotoAndStop(monsterFrame);
        }

        public void Clear()
        {
            if (monster != null)
            {
                monster.MonsterGraphic.OnGraphicLoaded -= MonsterGraphicLoaded;
                monster.OnSequenceChanged -= SequenceChance;
                monster = null;
            }
            ClearSprite();
            EnterFrameManager.Instance.RemovePostFrame(this);
        }
    }
}
