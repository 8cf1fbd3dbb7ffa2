/*
 * Stores an ability id at construction; executing returns true without reading the id or the
 * controller.
 */
using CrusadersGame.Actions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
    public class UnlockAbilityAction : GameAction
    {
        private int     abilityId;

        public UnlockAbilityAction(int abilityId)
        {
            this.abilityId = abilityId;
        }

        public bool Execute(CrusadersGameController controller)
        {
	        return true;
        }

    }
}
