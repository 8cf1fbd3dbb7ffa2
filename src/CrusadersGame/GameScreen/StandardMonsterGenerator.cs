/*
 * Decides which monsters appear in an area level and when, and passes each one to SpawnMonster
 * with a stagger delay. Areas without boss waves run a timed loop in which SpawnNewWave chooses a
 * group size and re-arms spawnTimer to call itself again; CheckForNewSpawns can force a wave
 * early. Boss-wave areas step through numbered waves in StartBossWaves and SpawnNextBossWave, and
 * start over as a repeat once the last wave is cleared. Activation subscribes to the campaign's
 * monster-killed event, and deactivation unsubscribes and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameChanges;

namespace CrusadersGame.GameScreen
{
	public class StandardMonsterGenerator : MonsterGenerator
	{
		/// <summary>
		/// Seconds between monsters in one group. The i-th monster waits i times this value, so the
		/// third monster (i = 2) waits 0.8 s.
		/// </summary>
		public static readonly double MonsterSpawnStaggerDelay = 0.4;

		/// <summary>
		/// GetRandomMonster tries these in the order they were added, and the first non-null result
		/// wins.
		/// </summary>
		private List<Func<AreaLevel, MonsterDef>> potentialMonsterSpawners = new List<Func<AreaLevel, MonsterDef>>();
		private System.Random random = new System.Random();
		public bool LastBossKilledFlag = false;
		protected int treasureMonsterKillDelay;
		/// <summary>
		/// Only the number of entries is read here; it can raise the size of the next normal wave.
		/// </summary>
		protected List<double> spawnTreasureMonsters;
		private SimpleTimer spawnTimer;

		/// <summary>
		/// Clears the boss-wave bookkeeping left from any earlier activation before the first wave
		/// is chosen.
		/// </summary>
		protected override void ActivateInternal()
		{
			firstWaveWithNoMonsters = null;
			isRepeatBossWaves = false;
			gameController.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate += AnyMonsterKilled;

			if (areaLevel.AreaDef.HasBossWaves)
			{
				StartBossWaves(false);	
			}
			else
			{
				SpawnNewWave();
			}
		}

		protected override void DeactivateInternal()
		{
			gameController.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate -= AnyMonsterKilled;

			if (spawnTimer != null)
			{
				spawnTimer.Stop();
			}
		}

		/// <summary>
		/// Saves where a boss died so the boss chest spawns there. In boss areas without boss
		/// waves, the last-boss flag is set only after checking the active monsters for any boss
		/// that is still active.
		/// </summary>
		private void AnyMonsterKilled(ActiveCampaignData e, Monster monster, Monster.LastHitInfo lastHit)
		{
			if (monster.MonsterDef.Boss)
			{
				area.SetBossChestSpawnLoc(new Vector2(monster.X, monster.Y));

				if (areaLevel.IsBossArea && areaLevel.AreaDef.HasBossWaves == false)
				{	
					if (area.ActiveMonsters.None(m => m.Active && m.MonsterDef.Boss))
					{
						LastBossKilledFlag = true;
					}
				}
			}
		}

		protected override void PauseInternal()
		{
			if (spawnTimer != null && spawnTimer.Active)
			{
				spawnTimer.Pause();
			}
		}

		protected override void ResumeInternal()
		{
			if (spawnTimer != null && spawnTimer.Active)
			{
				spawnTimer.Resume();
			}
		}

		/// <summary>
		/// In boss-wave areas the flag is set instead when nothing this generator spawned is alive
		/// and the wave counter has reached the total, which may have been scaled.
		/// </summary>
		protected override void MonsterDeactivatedInternal(Monster monster)
		{
			if (areaLevel.IsBossArea && areaLevel.AreaDef.HasBossWaves && AliveSpawnedMonsters.Count() == 0 && waveNumber >= numBossWaves)
			{
				LastBossKilledFlag = true;
			}
		}

		/// <summary>
		/// Read by the next normal wave; a kill delay above zero stops the amounts from changing
		/// the group size.
		/// </summary>
		public void SetNextWaveToSpawnTreasureMonsters(List<double> amounts, int killDelay = 0)
		{
			treasureMonsterKillDelay = killDelay;
			spawnTreasureMonsters = amounts;
		}

		/// <summary>
		/// When the tutorial blocks spawning, the game is paused or there are no rules, nothing
		/// spawns, but the timer is still re-armed at the end, so the loop keeps running.
		/// </summary>
		private void SpawnNewWave()
		{
			bool doSpawn = (gameController.TutorialActive == false || gameController.TutorialController.Option("block_monster_spawn") == false) && (gameController.Paused == false && gameController.CurrentRules != null);

			if (doSpawn)
			{
				bool doNormalSpawn = true;

				// When the chance roll passes, extra monsters spawn. With ReplaceWave they start
				// without WaveDelay and the normal group is skipped; otherwise they come after
				// WaveDelay on top of the normal group.
				if (gameController.CurrentRules.RandomMonsterWaves != null && Utils.RandomDouble() < gameController.CurrentRules.RandomMonsterWaves.Chance)
				{
					List<MonsterDef> monsters = gameController.CurrentRules.RandomMonsterWaves.GetMonstersForWave(areaLevel);

					if (gameController.CurrentRules.RandomMonsterWaves.ReplaceWave == true)
					{
						doNormalSpawn = false;
					}

					for (int i = 0; i < monsters.Count; i++)
					{
						double delay = (gameController.CurrentRules.RandomMonsterWaves.ReplaceWave == true ? 0f : gameController.CurrentRules.RandomMonsterWaves.WaveDelay) + (StandardMonsterGenerator.MonsterSpawnStaggerDelay * (float)i);
						SpawnMonster(monsters[i], delay);
					}
				}

				if (doNormalSpawn == true)
				{
					// The group size is 1 plus the absolute value of a standard normal draw, both
					// scaled by EnemyMultiplier and clamped to the scaled MinSpawns and MaxSpawns.
					// Example: draw -0.8 and multiplier 2 give round(2 + 1.6) = 4, clamped to [2,
					// 6] when the area range is 1 to 3.
					double avgNumSpawns = 1.0f;
					double stdDevNumSpawns = Math.Abs(Utils.BoxMullerRandomNormal(0.0f, 1.0f));

					int rangeMin = areaLevel.AreaDef.MinSpawns;
					int rangeMax = areaLevel.AreaDef.MaxSpawns;

					double diffMult = gameController.CurrentRules.EnemyMultiplier;

					avgNumSpawns *= diffMult;
					stdDevNumSpawns *= diffMult;
					rangeMin = (int)Math.Round((double)rangeMin * diffMult);
					rangeMax = (int)Math.Round((double)rangeMax * diffMult);

					int numNewMonsters = (int)Math.Round(avgNumSpawns + stdDevNumSpawns);
					// The lower bound is applied first and the upper bound last, so if rangeMin is
					// above rangeMax the result is rangeMax. Math.Round rounds halves to even, so
					// 2.5 becomes 2.
					numNewMonsters = Math.Max(rangeMin, numNewMonsters);
					numNewMonsters = Math.Min(rangeMax, numNewMonsters);

					// The treasure list can push the count past the MaxSpawns clamp, but only when
					// the kill delay is zero or below.
					if (spawnTreasureMonsters != null && spawnTreasureMonsters.Count > numNewMonsters && treasureMonsterKillDelay <= 0)
					{
						numNewMonsters = spawnTreasureMonsters.Count;
					}

					// A regular spawn time rule forces one monster per wave, even over the
					// treasure increase above.
					if (gameController.CurrentRules.RegularMonsterSpawnTime != null)
					{
						numNewMonsters = 1;
					}

					for (int i = 0; i < numNewMonsters; i++)
					{
						double delay = StandardMonsterGenerator.MonsterSpawnStaggerDelay*i;
						SpawnNewMonster( delay );
					}
				}
			}

			// The old timer is stopped before the new one is made, so only one pending wave
			// callback is held.
			if (spawnTimer != null)
			{
				spawnTimer.Stop();
			}
			spawnTimer = new SimpleTimer((float)areaLevel.GetSpawnTime(gameController.CurrentRules), SpawnNewWave);
		}

		/// <summary>
		/// In non-boss areas the rules may first add a monster of their own, marked as
		/// objective-generated. If that monster blocks spawns, nothing else spawns for this slot;
		/// otherwise a regular random monster also spawns with the same delay.
		/// </summary>
		private void SpawnNewMonster(double delay)
		{
			if (!areaLevel.IsBossArea)
			{
				GameRules.RandomMonsterInfoBase randomMonsterInfo = gameController.CurrentRules.GetRandomMonster(gameController);

				if (randomMonsterInfo != null)
				{
					MonsterDef randomMonsterDef = randomMonsterInfo.GetMonsterDef(gameController, areaLevel);

					if (randomMonsterDef != null)
					{
						randomMonsterDef.IsObjectiveGeneratedMonster = true;
						SpawnMonster(randomMonsterDef, delay);

						if (randomMonsterDef.BlocksSpawns)
						{
							return;
						}
					}
				}
			}

			SpawnMonster(GetRandomMonster(), delay);
		}

		public void AddMonsterSpawner(Func<AreaLevel, MonsterDef> spawner)
		{
			if( potentialMonsterSpawners.Contains(spawner) == false )
			{
				potentialMonsterSpawners.Add(spawner);
			}
		}

		public void RemoveMonsterSpawner(Func<AreaLevel, MonsterDef> spawner)
		{
			potentialMonsterSpawners.Remove(spawner);
		}
		

		/// <summary>
		/// Sources are tried in this order: registered spawners, then the rules' override IDs, then
		/// an even pick from the non-boss list. An ID of -1 means nothing was found, and the method
		/// returns null.
		/// </summary>
		public MonsterDef GetRandomMonster()
		{
			for (int i = 0; i < potentialMonsterSpawners.Count; i++)
			{
				MonsterDef m = potentialMonsterSpawners[i](areaLevel);

				if (m != null)
				{
					return m;
				}
			}

			bool tryTreasureMonster = true;

			if (gameController.TutorialActive && gameController.TutorialController.Option("no_auto_treasure_monsters"))
			{
				tryTreasureMonster = false;
			}

			int monsterID = -1;

			if (gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs != null)
			{
				monsterID = gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs.GetRandomElement();
			}
			else
			{
				List<int> nonBossMonsters = GetNonBossMonsters();


				if( nonBossMonsters.Count > 0 )
				{
					// Floor of NextDouble times the count gives an index from 0 to count - 1; for
					// example, 0.9 with 4 entries gives index 3.
					monsterID = nonBossMonsters[(int)Math.Floor(random.NextDouble() * nonBossMonsters.Count) ];
				}
			}

			if (monsterID == -1)
			{
				return null;
			}

			return areaLevel.CreateMonsterDef(monsterID);
		}

		/// <summary>
		/// Boss-wave areas collect the distinct non-boss IDs from every boss-wave list. Other areas
		/// get the area definition's own Monsters list instance, not a copy.
		/// </summary>
		public List<int> GetNonBossMonsters()
		{
			List<int> nonBossMonsters;

			if( areaLevel.AreaDef.HasBossWaves == true )
			{
				HashSet<int> monsters = new HashSet<int>();

				foreach(List<int> wave in areaLevel.AreaDef.Bosses)
				{
					foreach(int monID in wave)
					{
						MonsterDef m = CrusadersGameDataSet.Instance.GetMonsterDefByID(monID);

						if( m.Boss == false )
						{
							monsters.Add(monID);
						}
					}
				}

				nonBossMonsters = new List<int>(monsters);
			}
			else
			{
				nonBossMonsters = areaLevel.AreaDef.Monsters;
			}

			return nonBossMonsters;
		}

		/// <summary>
		/// Spawns count random non-boss monsters; each delay is 0 to 0.1 s longer than the one
		/// before. Nothing spawns when the list is empty.
		/// </summary>
		public void SpawnRandomMonsterGroup(int count )
		{
			List<int> nonBossMonsters = GetNonBossMonsters();


			if( nonBossMonsters.Count > 0 )
			{
				double delay = 0f;

				for(int i = 0; i < count; i++)
				{
					int monsterID = nonBossMonsters[(int)Math.Floor(Utils.RandomDouble() * nonBossMonsters.Count) ];
					SpawnMonster( areaLevel.CreateMonsterDef(monsterID), delay );
					delay += Utils.RandomDouble() * 0.1;
				}
			}

		}

	//Boss Waves -------------------
		public int waveNumber;
		/// <summary>
		/// Total number of waves in one cycle after the difficulty scaling in StartBossWaves.
		/// </summary>
		public int numBossWaves;
		/// <summary>
		/// Number of waves the area actually defines; it is used to wrap the wave index.
		/// </summary>
		public int realNumBossWaves;
		private bool isRepeatBossWaves;
		private bool waitingToStartWaves;
		/// <summary>
		/// The first wave number, in the current run of empty waves, that had no monsters; a
		/// non-empty wave clears it.
		/// </summary>
		private int? firstWaveWithNoMonsters = null;

		/// <summary>
		/// The wave count is scaled only when EnemyMultiplier differs from 1 and the quest
		/// requirement multiplier is 1. For example, 5 defined waves with multiplier 3 make 15
		/// waves, which replay definitions 1 to 5 three times.
		/// </summary>
		private void StartBossWaves(bool isRepeat)
		{
			isRepeatBossWaves = isRepeat;
			waveNumber = 0;

			numBossWaves = areaLevel.AreaDef.NumBossWaves;
			realNumBossWaves = numBossWaves;

			double diffMult = gameController.CurrentRules.EnemyMultiplier;
			double qrMult = gameController.CurrentRules.QuestRequirementMultiplier;

			if (diffMult != 1 && qrMult == 1)
			{
				numBossWaves *= (int)Math.Round(diffMult);
			}

			SpawnNextBossWave();
		}

		private void SpawnNextBossWave()
		{
			if (waitingToStartWaves == false)
			{
				if (spawnTimer != null)
				{
					spawnTimer.Stop();
				}

				waveNumber++;

				// After a restart sets the counter back to 0, reaching the recorded empty wave
				// again stops here without spawning or scheduling. This ends the chain of empty
				// waves calling back through CheckForNewSpawns.
				if (firstWaveWithNoMonsters != null && waveNumber == firstWaveWithNoMonsters)
				{
					return;
				}

				bool isLastWave = waveNumber >= numBossWaves && areaLevel.AreaDef.FlagLastBossWaveAsBosses;
				// Wraps the counter onto the defined waves. For example, with 5 defined waves,
				// wave 7 gives (6 % 5) + 1 = 2.
				List<MonsterDef> monsters = areaLevel.GetBossWave(((waveNumber - 1) % realNumBossWaves) + 1, isLastWave);

				if (monsters == null)
				{
					UnityEngine.Debug.Log("ERROR: Boss wave " + waveNumber + " doesn't exist!");
				}

				bool lastBossWave = false;

				// On the final wave of a cycle no follow-up timer is set. If the area flags that
				// wave as bosses, each entry may be replaced by the rules' forced ID and gets
				// power boosts.
				if (waveNumber >= numBossWaves)
				{
					lastBossWave = true;

					if (areaLevel.AreaDef.FlagLastBossWaveAsBosses)
					{
						for (int i = 0; i < monsters.Count; i++)
						{
                            int? forcedMonsterID = gameController.CurrentRules.ReplaceAllBossesWithMonsterID;

							if( forcedMonsterID != null )
							{
								monsters[i] = areaLevel.CreateMonsterDef(forcedMonsterID.Value, true);
							}

							MonsterDef m = monsters[i];
							m.PowerBoosts = true;
						}
					}
				}

				if (areaLevel.AreaDef.SpawnBossesOnRepeat == false && isRepeatBossWaves == true) //If we're repeating boss waves, then we should only spawn minions.
				{
					monsters.RemoveAll(m => m.Boss == true);
				}

				for (int i = 0; i < monsters.Count; i++)
				{
					double delay = StandardMonsterGenerator.MonsterSpawnStaggerDelay * i;
					MonsterDef currentMonster = monsters[i];

					// Rule overrides swap a boss for a random override boss with power boosts, and
					// a non-boss for a random override monster.
					if (currentMonster.Boss && gameController.ActiveCampaignData.CurrentRules.OverrideBossIDs != null)
					{
						currentMonster = areaLevel.CreateMonsterDef(gameController.ActiveCampaignData.CurrentRules.OverrideBossIDs.GetRandomElement(), true);
						currentMonster.PowerBoosts = true;
					}

					if (!currentMonster.Boss && gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs != null)
					{
						currentMonster = areaLevel.CreateMonsterDef(gameController.ActiveCampaignData.CurrentRules.OverrideMonsterIDs.GetRandomElement());
					}

					SpawnMonster(currentMonster, delay);
				}

				// An empty wave is recorded and the next step is checked at once. A non-empty wave
				// schedules the next wave 5 s later unless it is the final one; the final wave
				// only moves on when CheckForNewSpawns finds the area empty.
				if (monsters.Count == 0)
				{
					if (firstWaveWithNoMonsters == null)
					{
						firstWaveWithNoMonsters = waveNumber;
					}
					CheckForNewSpawns();
				}
				else
				{
					firstWaveWithNoMonsters = null;

					if (lastBossWave == false)
					{
						spawnTimer = new SimpleTimer(5f, SpawnNextBossWave);
					}
				}
			}
		}

		/// <summary>
		/// In boss-wave areas nothing happens while any monster is active. After the final wave the
		/// sequence restarts as a repeat; otherwise the next wave comes early. Other areas let the
		/// area decide whether to force a wave.
		/// </summary>
		override public void CheckForNewSpawns()
		{
			if (areaLevel.AreaDef.HasBossWaves)
			{
				if (area.ActiveMonsters.None(m => m.Active))
				{
					if (waveNumber >= numBossWaves)
					{
						StartBossWaves(true);
					}
					else
					{
						SpawnNextBossWave();
					}
				}
			}
			else
			{
				if (area.CheckShouldForceNextWave())
				{
					SpawnNewWave();
				}
			}
		}
	}
}
