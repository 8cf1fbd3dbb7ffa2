using UnityEngine;


using CrusadersGame.GameScreen;

using CrusadersGame.Defs;

namespace CrusadersGame.Tutorial.Conditions
{
	/// <summary>
	/// Fires whenever the state has not begun for this user in a previous session
	/// </summary>
	public class StateNotStartedBeforeCondition : TutorialConditionHandler
	{
		public override bool CheckCondition (TutorialStateDef.NameAndParams condition)
		{
			TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName (condition.Params [0]);
			// An unknown state name gives false. Nothing is subscribed here, so nothing prompts a
			// re-check.
			return (state != null && !state.HasEverBeenStarted);
		}
	}
}
