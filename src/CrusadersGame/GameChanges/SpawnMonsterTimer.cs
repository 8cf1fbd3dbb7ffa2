/*
 * Spawns the configured monster each time a repeating timer fires, once ApplyEffects has started
 * that timer with the controller. On each firing, the spawn is skipped in boss areas unless
 * boss_levels is set, and whenever the area holds a block_spawn_monster_timer effect key. The
 * timer is restarted either way, so blocked periods only skip spawns. RemoveEffects stops the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges
{
	public class SpawnMonsterTimer : IManualActiveGameChange, IActiveGameChange
	{
		SimpleTimer timer = new SimpleTimer();
		int monsterId;
		bool bossLevels;
		float time;
		CrusadersGameController controller;

		public SpawnMonsterTimer(Dictionary<string, object> details)
		{
			this.monsterId = SafeRead.Int(details, "monster_id");
			this.bossLevels = details.ContainsKey("boss_levels") ? SafeRead.Bool(details, "boss_levels") : false;
			this.time = (float)SafeRead.Double(details, "time");
		}

		public void ApplyEffects(CrusadersGameController controller)
		{
			this.controller = controller;
			// Ties the timer to the controller's ShouldGameTimersRun condition.
			this.timer.PlayCondition = controller.ShouldGameTimersRun;
			this.timer.Start(this.time, this.SpawnMonster);
		}

		private void SpawnMonster()
		{
			bool shouldSpawn = true;

			if (!this.bossLevels)
			{
				if (this.controller.Area.AreaLevel.IsBossArea)
				{
					shouldSpawn = false;
				}
			}

			IEnumerable<EffectKey> blockEffects = this.controller.Area.EffectKeys.GetEffectsByKey(
				"block_spawn_monster_timer",
				EffectKeyCollection.ParentMode.DontIncludeParents, new EffectKeyQueryParams(this.controller, false, true, true, false, true, null));


			if (blockEffects.Any())
			{
				shouldSpawn = false;
			}

			if (shouldSpawn)
			{
				MonsterDef monster = this.controller.Area.AreaLevel.CreateMonsterDef(this.monsterId);

				// Monsters spawned by this timer are marked as not blocking other spawns.
				monster.BlocksSpawns = false;

				this.controller.Area.SpawnMonster(monster);
			}

			this.timer.Start(this.time, this.SpawnMonster);
		}

		/// <summary>
		/// Area changes neither reset nor stop the timer.
		/// </summary>
		public void HandleAreaChanged(int areaLevel)
		{

		}

		public void RemoveEffects()
		{
			this.timer.Stop();
		}
	}
}
