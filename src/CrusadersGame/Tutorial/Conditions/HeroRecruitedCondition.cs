/*
 * Listens for hero purchases in the active campaign and passes each purchased hero's def ID to
 * Fire; ConditionValue supplies the hero ID parsed from the first parameter as this condition's
 * value.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroRecruitedCondition : OneShotConditionHandler<int>
	{
		protected override int ConditionValue (TutorialStateDef.NameAndParams condition)
		{
			return int.Parse(condition.Params[0]);
		}

		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroPurchased += HeroPurchased;
		}

		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroPurchased -= HeroPurchased;
		}


		private void HeroPurchased(ActiveCampaignData e, Hero hero)
		{
			Fire (hero.Def.ID);
		}

	}
}
