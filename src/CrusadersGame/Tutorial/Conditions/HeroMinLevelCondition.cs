/*
 * True when the hero whose ID is in the first parameter exists in the active campaign and has at
 * least the level given in the second; each hero level-up signals an update.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroMinLevelCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			int heroId = int.Parse (condition.Params[0]);
			int heroLevel = int.Parse (condition.Params[1]);
			
			Hero hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID (heroId);

			if (hero == null)
				return false;
			// Equal levels pass, so parameters 5 and 10 with a level 10 hero return true.
			if (hero.Level < heroLevel)
				return false;
			return true;
		}
		
		protected override void StartWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroLeveled += HeroLeveled;
		}
		
		protected override void StopWaiting ()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroLeveled -= HeroLeveled;
		}
		
		private void HeroLeveled(ActiveCampaignData act, Hero hero)
		{
			ConditionUpdated();
		}

	}
}
