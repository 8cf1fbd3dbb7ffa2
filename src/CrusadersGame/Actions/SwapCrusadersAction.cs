/*
 * Swaps the heroes in two formation slots, waiting until neither hero graphic is attacking. Each
 * animation change on either graphic retries the swap, up to a limited number of attempts.
 */
using CrusadersGame.Actions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
	public class SwapCrusadersAction : GameAction
	{
        private int     slotId1;
        private int     slotId2;

        /// <summary>
        /// DoSwap decrements before checking, so at most three checks happen; the fourth call gives
        /// up without swapping.
        /// </summary>
        private int     tries   = 4;

		private FormationSlot   slot1;
		private FormationSlot   slot2;

		CrusadersGameController controller;

        public SwapCrusadersAction(int slotId1, int slotId2)
		{
            this.slotId1    = slotId1;
            this.slotId2    = slotId2;
		}

		public bool Execute(CrusadersGameController controller)
		{
			this.controller = controller;

			slot1 = controller.Formation.Slots[slotId1];
			slot2 = controller.Formation.Slots[slotId2];

			DoSwap();
			return true;
		}

		private void DoSwap()
		{
			// Unsubscribing first leaves at most one handler per graphic on each retry, and none
			// after giving up.
			slot1.HeroGraphic.OnAnimationChanged -= AnimationChanged;
			slot2.HeroGraphic.OnAnimationChanged -= AnimationChanged;

			tries--;
			if (tries <= 0)
				return;

			if (slot1.HeroGraphic.IsAttacking || slot2.HeroGraphic.IsAttacking)
			{
				slot1.HeroGraphic.OnAnimationChanged += AnimationChanged;
				slot2.HeroGraphic.OnAnimationChanged += AnimationChanged;
			}
			else
			{
				slot1.SwapIn(slot2);
			}
		}


		private void AnimationChanged()
		{
			DoSwap();
		}
	}

    
}
