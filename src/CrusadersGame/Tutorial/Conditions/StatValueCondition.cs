/*
 * Compares a named user stat against a number, with the stat name, operator and value taken from
 * the first three parameters. A stat change from the campaign dispatcher triggers a re-check only
 * when a waiting condition names that stat.
 */
using System;
using System.Linq;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial.Conditions
{
	public class StatValueCondition : TutorialConditionHandler
	{
		public StatValueCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			string statName = condition.Params[0];
			string op = condition.Params[1];
			// A non-numeric third parameter makes Double.Parse throw.
			double compVal = Double.Parse(condition.Params[2]);

			double? statValue = controller.UserData.StatHandler.TryGetStatValue(statName);
			// A stat that the handler cannot supply gives false rather than a comparison.
			if (!statValue.HasValue)
			{
				return false;
			}

			return CheckOp(statValue.Value, op, compVal);
		}

		/// <summary>
		/// Example: val 12, op "&gt;=" and compVal 10 give true. An unrecognised op string gives
		/// false.
		/// </summary>
		public static bool CheckOp(double val, string op, double compVal)
		{
			switch (op)
			{
				case "==": return val == compVal;
				case ">": return val > compVal;
				case "<": return val < compVal;
				case ">=": return val >= compVal;
				case "<=": return val <= compVal;
				case "!=": return val != compVal;
			}
			return false;
		}

		protected override void StartWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.StatChanged += StatChanged;
		}

		protected override void StopWaiting()
		{
			controller.ActiveCampaignData.EventDispatcher.StatChanged -= StatChanged;
		}

		private void StatChanged(ActiveCampaignData acd, string statName)
		{
			if (WaitingConditions.Any(np => np.Params[0] == statName))
			{
				ConditionUpdated();
			}
		}
	}
}
