/*
 * Spawns monsters out of a carrier monster. It watches the area's spawn events for the first
 * monster whose definition ID equals monsterId and uses that monster as the source. Each accepted
 * spawn request launches a new monster from the source in a jump-and-fall arc down to a random
 * spawn row. Requests come in waves: one arriving after nextWaveTime starts a wave, those in the
 * wave's first spawnTime seconds are queued and released together by Update, and later ones spawn
 * at once. Requests are ignored while there is no source or the source is stunned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Formations;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GameScreen {
	public class OgreHowdahMonsterSpawner : MonsterSpawner {
		private int monsterId;

		/// <summary>
		/// Wave timing in seconds: the first spawnTime of a wave queues requests, and nextWaveTime
		/// is the gap after which a request opens a new wave; it starts at 2 and is re-rolled for
		/// each wave into [2.5, 4.5).
		/// </summary>
		public static readonly float spawnTime = 0.5f;
		private float nextWaveTime = 2;
		private float timeSinceWave;

		private struct MonsterSpawnInfo {
			public MonsterDef MonsterDef;
			public MonsterGenerator MonsterGenerator;
			public Action<Monster> Callback;
		}

		private List<MonsterSpawnInfo> queuedMonsters = new List<MonsterSpawnInfo>();

		private TweenGroup spawnAnimationTweens = new TweenGroup();

		private Monster monsterSource;

		private Drawable source;

		private float offsetX;
		private float offsetY;

		/// <summary>
		/// Both offsets are optional and stay 0 when absent; offsetX shifts the launch point
		/// sideways, and offsetY is the graphic offset a new monster starts with before it eases
		/// back to 0.
		/// </summary>
		public OgreHowdahMonsterSpawner(int monsterId, System.Collections.Generic.Dictionary<string, object> data) {
			this.monsterId = monsterId;

			source = null;
			monsterSource = null;

			if (data.ContainsKey("offset_x")) {
				offsetX = (float)SafeRead.Double(data, "offset_x");
			}

			if (data.ContainsKey("offset_y")) {
				offsetY = (float)SafeRead.Double(data, "offset_y");
			}
		}

		private void SetSource(Monster source) {
			monsterSource = source;

			this.source = monsterSource;

			monsterSource.OnKilled += SourceKilled;

		}

		/// <summary>
		/// The source is released only when the kill also deactivates it; AreaMonsterSpawned can
		/// then adopt the next matching monster as the source.
		/// </summary>
		private void SourceKilled(Monster monster, Monster.LastHitInfo killingBlow, bool shouldDeactivate) {
			if (shouldDeactivate) {
				monster.OnKilled -= SourceKilled;
				monsterSource = null;
				source = null;
			}
		}


		protected override void ActivateInternal() {
			// A huge elapsed time makes the first accepted request open a new wave at once.
			timeSinceWave = 9999999.0f;
			EnterFrameManager.Instance.Add(this, Update);

			gameController.ActiveCampaignData.EventDispatcher.MonsterSpawned += AreaMonsterSpawned;
		}

		private void AreaMonsterSpawned(ActiveCampaignData e, Monster m) {
			if (monsterSource == null && m.MonsterDef.ID == monsterId) {
				SetSource(m);
			}
		}

		private void Update(float timeElapsed) {
			// While paused or without a source, the wave clock stops, so any queued requests keep
			// waiting.
			if (Paused || monsterSource == null) {
				return;
			}
			float oldTime = timeSinceWave;
			timeSinceWave += timeElapsed;
			// Flushes the queue once, on the frame the wave clock crosses spawnTime.
			if (oldTime < spawnTime && timeSinceWave >= spawnTime) {
				foreach (MonsterSpawnInfo info in queuedMonsters) {
					SpawnMonsterInternal(info.MonsterGenerator, info.MonsterDef, info.Callback);
				}
				queuedMonsters.Clear();
			}
		}

		protected override void DeactivateInternal() {

			EnterFrameManager.Instance.Remove(this);

			spawnAnimationTweens.Clear();

			gameController.ActiveCampaignData.EventDispatcher.MonsterSpawned -= AreaMonsterSpawned;
		}

		protected override void PauseInternal() {
		}

		protected override void ResumeInternal() {
		}

		protected override void MonsterDeactivatedInternal(Monster monster) {
		}

		protected override void SpawnMonster(MonsterGenerator monsterGenerator, MonsterDef monsterDef, Action<Monster> onSpawned) {
			if (monsterSource == null) {
				return;
			}

			if (monsterSource.Stunned) {
				return;
			}

			// Example: with nextWaveTime 3, a request at 3.2 s opens a wave and is queued, a
			// request 0.3 s into that wave joins the queue, and one 1 s in spawns immediately.
			if (timeSinceWave > nextWaveTime) {
				nextWaveTime = (float)Utils.RandomDouble() * 2 + 2.5f;
				timeSinceWave = 0;
				queuedMonsters.Add(new MonsterSpawnInfo{
					MonsterDef = monsterDef,
					MonsterGenerator = monsterGenerator,
					Callback = onSpawned
				});
			} else {
				if (timeSinceWave < spawnTime) {
					queuedMonsters.Add(new MonsterSpawnInfo {
						MonsterGenerator = monsterGenerator,
						MonsterDef = monsterDef,
						Callback = onSpawned
					});
				} else {
					SpawnMonsterInternal(monsterGenerator, monsterDef, onSpawned);
				}
			}
		}

		private void SpawnMonsterInternal(MonsterGenerator monsterGenerator, MonsterDef monsterDef, Action<Monster> onSpawned) {
			if (monsterSource == null) {
				return;
			}

			Vector2 fallingPos = new Vector2(source.X + offsetX, source.Y);

			Monster monster = area.ActivateMonster(monsterDef, monsterGenerator, (int)fallingPos.x, (int)fallingPos.y);

			if (monster != null) {
				// The monster appears at the source, but its real spawn row is a random Y in the
				// area's spawn band; ForceStaticZ pins its depth to that row until the fall ends.
				int actualSpawnY = gameController.PlayAreaRect.GetRandomSpawnY(areaLevel.AreaDef.SpawnAreaStart, areaLevel.AreaDef.SpawnAreaEnd);
				monster.SetSpawn(null, actualSpawnY);

				// fallOffsetX lies in [-140, 50), and the jump peak sits halfway to the landing X
				// and 120 to 190 above the source. Example: -100 with a rise of 150 puts the peak
				// 50 left of the launch point, reached in about 158 / 500 ≈ 0.32 s, which also
				// times the offsetY tween.
				float fallOffsetX = (float)(-140 + (Utils.RandomDouble() * 190));
				Vector2 jumpPos = new Vector2(source.X + offsetX + fallOffsetX * 0.5f, fallingPos.y - 120 - (float)Utils.RandomDouble() * 70);
				float jumpSpeed = 500;
				int fallX = (int)(source.X + offsetX + fallOffsetX);
				monster.WalkTo((int)jumpPos.x, (int)jumpPos.y, (m) => ContinueFall(m, fallX, actualSpawnY), jumpSpeed, "idle");
				monster.ForceStaticZ = actualSpawnY;
				monster.AdditionalMonsterScale = 0.7f;

				spawnAnimationTweens.AddNew(
				(float val) => { monster.AdditionalMonsterScale = val; },
				null,
				SimpleTween.EaseLinear,
				0.7f,
				1.0f,
				0.3f
				);

				float travelTime = (jumpPos - fallingPos).magnitude / jumpSpeed;
				spawnAnimationTweens.AddNew(
				(float val) => { monster.UpdateMonsterGraphicOffset(0, val); },
				null,
				SimpleTween.QuadEaseIn,
				offsetY,
				0,
				travelTime
				).ForceUpdateCall();

				AddMonster(monster, onSpawned);
			}
		}

		private void ContinueFall(Monster monster, int fallX, int fallY) {
			float fallSpeed = 600;
			monster.WalkTo(fallX, fallY, TransitionWalkComplete, fallSpeed, "idle");
		}

		/// <summary>
		/// Ends the fall by releasing the pinned depth and marking the monster done transitioning.
		/// </summary>
		private void TransitionWalkComplete(Monster monster) {
			monster.ForceStaticZ = null;
			monster.DoneTransitioning();
		}
	}
}
