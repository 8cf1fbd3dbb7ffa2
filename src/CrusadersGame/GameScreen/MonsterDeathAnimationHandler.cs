/*
 * Base for monster death animations. Go stores the monster, the killing blow and an optional
 * special death graphic, then hands control to the subclass's GoInternal. The subclass calls the
 * two protected helpers at the right points of its animation, and they forward the stored values
 * to the monster, so Go must come first.
 */
using UnityEngine;
using UnityGameEngine;

namespace CrusadersGame.GameScreen
{
    public abstract class MonsterDeathAnimationHandler
    {
        protected CrusadersGameController controller;

        protected Monster monster;
        Monster.LastHitInfo killingBlow;
        int? specialDeathGraphic;

        public MonsterDeathAnimationHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public void Go(Monster monster, Monster.LastHitInfo killingBlow, int? specialDeathGraphic)
        {
            this.monster = monster;
            this.killingBlow = killingBlow;
            this.specialDeathGraphic = specialDeathGraphic;

            GoInternal();
        }

        protected void DoAtDeathActions()
        {
            monster.DoAtDeathActions(killingBlow, specialDeathGraphic);
        }

        protected void DoDeathFinishedActions()
        {
            monster.DoDeathFinishedActions(killingBlow);
        }

        protected abstract void GoInternal();
    }
}
