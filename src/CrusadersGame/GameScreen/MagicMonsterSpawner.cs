/*
 * Spawns monsters beside a source drawable, often a monster. Each one is placed at an offset from
 * the source, optionally given a random spawn row, and walked to a point relative to the source.
 * Options come from a details dictionary. When the source is a monster, the spawner removes itself
 * from the area once that monster is killed with deactivation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
	public class MagicMonsterSpawner : MonsterSpawner
	{	
		private Monster monsterSource;
		private Drawable source;
		private float offsetX = -100;
		private float offsetY = 0;
		private float walkX = -100;
		private float yRange = 0;
		private bool keepSpawnY = false;
		private bool withFavorHealthOnly;

		public MagicMonsterSpawner(Monster monsterSource, Dictionary<string, object> details) : base()
		{
			this.monsterSource = monsterSource;
			source = monsterSource;

			monsterSource.OnKilled += SourceKilled;

			ReadDetails(details);
		}

		public MagicMonsterSpawner(Drawable source, Dictionary<string, object> details) : base()
		{
			this.source = source;
			ReadDetails(details);
		}

		private void ReadDetails(Dictionary<string, object> details)
		{
			// Each key is optional; absent keys keep the defaults, such as spawning and walking
			// 100 to the left of the source.
			if (details.ContainsKey("offset_x"))
				offsetX = (float)details.Double("offset_x");
		
			if (details.ContainsKey("offset_y"))
				offsetY = (float)details.Double("offset_y");

			if (details.ContainsKey("walk_x"))
				walkX = (float)details.Double("walk_x");

			if (details.ContainsKey("y_range"))
				yRange = (float)details.Double("y_range");

			if (details.ContainsKey("keep_spawn_y"))
				keepSpawnY = details.Bool("keep_spawn_y");

			if (details.ContainsKey("with_favor_health_only"))
				withFavorHealthOnly = details.Bool("with_favor_health_only");
		}

		private void SourceKilled(Monster monster, Monster.LastHitInfo killingBlow, bool shouldDeactivate)
		{
			// Only a kill that deactivates the source unhooks and removes the spawner; other kills
			// leave it spawning.
			if (shouldDeactivate)
			{
				monster.OnKilled -= SourceKilled;
				area.RemoveMonsterSpawner(this);
			}
		}

		protected override void ActivateInternal()
		{
		}

		protected override void DeactivateInternal()
		{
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

		protected override void SpawnMonster(MonsterGenerator monsterGenerator, Defs.MonsterDef monsterDef, Action<Monster> onSpawned)
		{
			// A stunned source monster skips this spawn; with the favor-only option, a spawner
			// built from a plain drawable never spawns.
			if ((monsterSource != null) && (monsterSource.Stunned))
				return;

			if (withFavorHealthOnly)
			{
				if (monsterSource == null)
					return;

				if (monsterSource.CurrentHealthRange.HealthType != Defs.MonsterDef.MonsterHealthType.Favor)
					return;
			}

			// Gives an offset from minus half to plus half of yRange; for example, yRange 40 with
			// a random value of 0.25 gives -10.
			float yOffs = (float)Utils.RandomDouble()*yRange - yRange * 0.5f;

			Monster monster = area.ActivateMonster(monsterDef, monsterGenerator, (int)(source.X + offsetX), (int)(source.Y + offsetY + yOffs), false);

			if (monster != null)
			{
				// Without keep_spawn_y, the monster is given a random row in the area's spawn
				// band, and the walk below ends on that row's SpawnY.
				if (!keepSpawnY)
					monster.SetSpawn(null, gameController.PlayAreaRect.GetRandomSpawnY(areaLevel.AreaDef.SpawnAreaStart, areaLevel.AreaDef.SpawnAreaEnd));

				monster.WalkTo((int)(source.X + walkX), monster.SpawnY, TransitionWalkComplete, null, "walk");

				AddMonster(monster, onSpawned);
			}
		}

		private void TransitionWalkComplete(Monster monster)
		{
			monster.DoneTransitioning();
		}
	}
}
