/*
 * Hands the effect's sample amount and all currently targetable monsters to a FireStorm. Finished
 * has no cleanup.
 */
using CrusadersGame.GameScreen;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Actions;

namespace CrusadersGame.Abilities
{
	public class DamageEnemiesAbility : EffectAction
	{
		private FireStorm firestorm;

		public DamageEnemiesAbility()
		{
		}

		protected override void ExecuteInternal()
		{
			double amount = baseEffectKey.GetSampleEffectAmount();
			var targets = controller.Area.GetTargetableMonsters().ToList();

			// With no targets, no FireStorm is created.
			if (targets.Count == 0)
				return;

			firestorm = new FireStorm();
			firestorm.Init(controller, targets, amount);
		}

		public override void Finished()
		{
		}
	}
}
