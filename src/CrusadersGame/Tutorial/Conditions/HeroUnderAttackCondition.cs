/*
 * True while the formation reports that attacking monsters have reached it. Any change to the
 * attacking monster counts signals an update, so the result can turn false again as well as true.
 */
using UnityEngine;


using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class HeroUnderAttackCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			return controller.Formation.AttackingMonstersReached;
		}

		protected override void StartWaiting ()
		{
			controller.Formation.OnAttackingMonstersChanged += UnderAttackChanged;
		}
		
		protected override void StopWaiting ()
		{
			controller.Formation.OnAttackingMonstersChanged -= UnderAttackChanged;
		}

		private void UnderAttackChanged(int numReached, int numRanged, int oldNumReached, int oldNumRanged)
		{
			ConditionUpdated ();
		}

	}
}
