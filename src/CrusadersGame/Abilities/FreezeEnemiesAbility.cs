/*
 * Freezes every targetable monster by pausing it and adding an overlay graphic. Finished reverses
 * both steps.
 */
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using System.Collections.Generic;

namespace CrusadersGame.Abilities
{
	public class FreezeEnemiesAbility : EffectAction
	{
		protected List<Monster> enemies;
		private GraphicDef overlayGraphicDef = GraphicFactory.Instance.GetGraphicDefByID(1256);
		
		public FreezeEnemiesAbility()
		{
		}
		
		protected override void ExecuteInternal()
		{
			// The list is kept even when empty, so Finished can still loop safely.
			enemies = controller.Area.GetTargetableMonsters().ToList();

			if (enemies.Count == 0)
				return;

			foreach (Monster enemy in enemies)
			{
				enemy.Pause();
				enemy.AddOverlayGraphic(overlayGraphicDef);
			}
		}

		public override void Finished()
		{
			foreach (Monster enemy in enemies)
			{
				// Only monsters still active are resumed and lose the overlay. Inactive ones are
				// left as they are.
				if (enemy.Active)
				{
					enemy.Resume();
					enemy.RemoveOverlayGraphic(overlayGraphicDef);
				}
			}
		}
	}
}
