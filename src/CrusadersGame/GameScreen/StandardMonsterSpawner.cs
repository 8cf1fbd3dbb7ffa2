/*
 * Places each monster the generator asks for at a spawn point in the play area, using optional
 * overrides read from a details dictionary. While active, it marks spawned monsters as done
 * transitioning once they move left of the area's transition-complete X. Activation registers
 * Update with the frame manager, and deactivation removes it.
 */
using System;
using UnityEngine;
using CrusadersGame.Defs;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
	public class StandardMonsterSpawner : MonsterSpawner
	{
		private RefPair<float, float> yRange;
		private RefPair<float, float> bossYRange;
		private int? spawnX = null;
		private float? zOffsetBaseY = null;
		private float? zOffset = null;

		/// <summary>
		/// The "y_range" and "boss_y_range" entries must be two numbers as "min,max". Any other
		/// count of parts leaves the range null, so the play area's random Y is used instead.
		/// </summary>
		public StandardMonsterSpawner(Dictionary<string, object> details = null)
		{
			if( details != null )
			{
				if( details.ContainsKey("y_range") )
				{
					string[] s = SafeRead.GetString(details, "y_range").Split(',');

					if( s.Length == 2 )
					{
						yRange = new RefPair<float, float>( float.Parse(s[0]), float.Parse(s[1]) );
					}
				}

				if( details.ContainsKey("boss_y_range") )
				{
					string[] s = SafeRead.GetString(details, "boss_y_range").Split(',');

					if( s.Length == 2 )
					{
						bossYRange = new RefPair<float, float>( float.Parse(s[0]), float.Parse(s[1]) );
					}
				}

				if( details.ContainsKey("z_offset_base_y") )
				{
					zOffsetBaseY = (float)SafeRead.Double(details, "z_offset_base_y");
				}

				if( details.ContainsKey("z_offset") )
				{
					zOffset = (float)SafeRead.Double(details, "z_offset");
				}

				if( details.ContainsKey("spawn_x") )
				{
					spawnX = SafeRead.Int(details, "spawn_x");
				}
			}
		}

		protected override void ActivateInternal()
		{
			EnterFrameManager.Instance.Add(this, Update, false);
		}

		protected override void DeactivateInternal()
		{
			EnterFrameManager.Instance.Remove(this);
		}

		protected override void PauseInternal()
		{

		}

		protected override void ResumeInternal()
		{

		}

		protected override void MonsterDeactivatedInternal(Monster monster)
		{

		}

		protected override void SpawnMonster( MonsterGenerator monsterGenerator, MonsterDef monsterDef, Action<Monster> onSpawned)
		{
			// A configured spawn_x is an offset from the play area's right edge; for example, 50
			// with xMax 800 gives 850.
			int spawnX = gameController.PlayAreaRect.SpawnX;

			if( this.spawnX != null )
			{
				spawnX = this.spawnX.Value + (int)gameController.PlayAreaRect.PlayAreaRect.xMax;
			}

			int spawnY = 0;

			RefPair<float, float> cyr = monsterDef.Boss ? bossYRange : yRange;

			if( cyr == null )
			{
				spawnY = gameController.PlayAreaRect.GetRandomSpawnY(areaLevel.AreaDef.SpawnAreaStart, areaLevel.AreaDef.SpawnAreaEnd);
			}
			else
			{
				// Picks Y evenly between First and Second, then truncates it. For example, 100,200
				// with a roll of 0.25 gives 125.
				spawnY = (int)((float)cyr.First + Utils.RandomDouble() * (float)(cyr.Second - cyr.First));
			}

			// A monster's ForceSpawnY overrides both the range and the random Y.
			if( monsterDef.ForceSpawnY != null )
			{
				spawnY = (int)monsterDef.ForceSpawnY;
			}

			Monster monster = area.ActivateMonster(monsterDef, monsterGenerator, spawnX, spawnY);

			if (monster != null)
			{
				// z_offset_base_y takes precedence, and the offset shrinks as Y grows: base 300
				// and Y 250 give 50. The fixed z_offset is used only when no base is set.
				if (zOffsetBaseY != null)
				{
					monster.ZOffset = zOffsetBaseY.Value - monster.Y;
				}
				else if (zOffset != null)
				{
					monster.ZOffset = zOffset.Value;
				}

				AddMonster(monster, onSpawned);
			}
		}

		private void Update(float timeElapsed)
		{
			foreach(Monster monster in SpawnedMonsters)
			{
				if (monster.Transitioning && monster.X < area.MonsterTransitionCompleteX)
				{
					monster.DoneTransitioning();
				}
			}
		}
	}
}
