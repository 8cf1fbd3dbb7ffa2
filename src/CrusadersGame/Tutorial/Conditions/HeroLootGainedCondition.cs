/*
 * Counts loot gains per hero while subscribed to the user's loot events, and is true once the hero
 * in the first parameter has a count above zero. Each counted gain signals an update. Counts
 * survive StopWaiting, and only the Reset methods clear them.
 */
using System.Collections.Generic;
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroLootGainedCondition : TutorialConditionHandler
	{
		/// <summary>
		/// Keyed by hero ID, where a missing key counts as zero.
		/// </summary>
		private Dictionary<int, int> heroLootGainedCount = new Dictionary<int, int>();

		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			int heroId = int.Parse (condition.Params[0]);
			return heroLootGainedCount.ContainsKey(heroId) && (heroLootGainedCount[heroId] > 0);
		}
		
		protected override void StartWaiting ()
		{
			controller.UserData.EventDispatcher.LootGained += LootGained;
		}

		protected override void StopWaiting ()
		{
			controller.UserData.EventDispatcher.LootGained -= LootGained;
		}

		private void LootGained(CrusadersGame.User.UserData e, Defs.LootDef lootDef)
		{
			// Loot with HeroID 0 is never counted for any hero.
			if (lootDef.HeroID == 0)
				return;
			if (!heroLootGainedCount.ContainsKey (lootDef.HeroID))
				heroLootGainedCount [lootDef.HeroID] = 0;
			
			heroLootGainedCount[lootDef.HeroID]++;
			ConditionUpdated();
		}

		public void Reset(int heroId)
		{
			heroLootGainedCount[heroId] = 0;
		}

		public void Reset()
		{
			heroLootGainedCount.Clear();
		}
	}
}
