/*
 * Runs a kraken ability that fills up to five fixed slots right of the play area with tentacle
 * monsters and adds 4 or 5 animated tentacles to the background. Activate queues one tentacle of
 * each listed ID. CheckCount starts a 10-second timer while fewer than four slots are filled, and
 * each timer tick queues one random tentacle and checks again. Every spawn waits a random fraction
 * of a second in spawnDelays and is tagged with the activation counter. A tentacle's deactivation
 * frees its slot, and Deactivate clears live tentacles and background ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialAbilityKraken : MonsterSpecialAbilityHandler
    {
        /// <summary>
        /// X offsets are added to PlayAreaRight; each entry is one slot, so five entries cap the
        /// tentacles alive at once.
        /// </summary>
        public static readonly List <Vector2> SpotLocations =
            new List <Vector2>
        {
            new Vector2(-300, 900),
            new Vector2(-460, 900),
            new Vector2(-640, 900),
            new Vector2(-820, 900),
            new Vector2(-1000, 900),
        };

        /// <summary>
        /// Activate spawns one of each ID; timer-driven spawns pick one uniformly.
        /// </summary>
        public static readonly List <int> TentacleMonsterIDs =
            new List <int>
        {
            512,
            513,
            514,
        };

        /// <summary>
        /// Static and keyed by graphic name, so background tentacles are reused across instances.
        /// </summary>
        private static ObjectPool <Drawable, string> bgTentaclePool = new ObjectPool <Drawable, string> ();

        private List <TentacleSpot> spots;

        List <Drawable> bgTentacles = new List <Drawable> ();

        /// <summary>
        /// Counts filled slots; it changes only when a spawn fills a slot, a slot is released, or
        /// Deactivate resets it.
        /// </summary>
        private int spawnedTentacles;

        private TimerGroup spawnDelays = new TimerGroup();

        private SimpleTimer spawnTimer = new SimpleTimer();

        /// <summary>
        /// Once false, new spawn requests and slot releases are ignored.
        /// </summary>
        private bool active;

        // Raised by Deactivate, so spawns still pending from an earlier activation are dropped.
        private int activation;

        public MonsterSpecialAbilityKraken(CrusadersGameController controller) : base(controller) { }

        public override void Activate(Dictionary <string, object> details)
        {
            active = true;
            // Slots are built once and reused by later activations.
            if (spots == null)
            {
                spots = SpotLocations.Select(
                    l =>
                    new TentacleSpot
                    {
                        BasePos = l,
                        Monster = null
                    }).ToList();
            }
            spawnedTentacles = 0;
            // checkTimer is false here, so a single CheckCount follows instead of one per spawn.
            foreach (var mID in TentacleMonsterIDs)
            {
                SpawnNewTentacle(Defs.CrusadersGameDataSet.Instance.GetMonsterDefByID(mID), false);
            }
            // The spawns above are still delayed, so spawnedTentacles is 0 here and the 10-second
            // timer starts immediately.
            CheckCount();

            // numBGTentacles is 4 or 5; 900 / numBGTentacles is integer division, giving 225 or
            // 180.
            var numBGTentacles = (int)Math.Floor(Utils.RandomDouble() * 2) + 4;
            float bgSpacing = 900 / numBGTentacles;
            for (var i = 0; i < numBGTentacles; i++)
            {
                var bgTentacle = bgTentaclePool.GetNextObject ("Monster_Monstrosity_AdolescentKraken");
                bgTentacle.SetSequence (0, 0, false);
                bgTentacle.gotoAndPlay ((int)Math.Floor (Utils.RandomDouble () * bgTentacle.TotalFrames),
                    Drawable.PlayMode.Forwards);
                controller.Area.ScrollingBackground.MidLayer.addChild(bgTentacle);
                // Example: PlayAreaRight 1600, i = 2 and spacing 225 give 650, minus up to 50 of
                // jitter.
                bgTentacle.X = controller.PlayAreaRect.PlayAreaRight -
                               500 -
                               (i * bgSpacing) -
                               (float)Utils.RandomDouble() * 50f;
                bgTentacle.Y = 200f + (float)Utils.RandomDouble () * 230f;
                // Uniform scale between 0.5 and 0.7.
                bgTentacle.ScaleX = bgTentacle.ScaleY = ((float)Utils.RandomDouble () * 0.2f) + 0.5f;
                bgTentacles.Add(bgTentacle);
            }
        }

        private void CheckCount()
        {
            if (spawnedTentacles < 4 &&
                !spawnTimer.Active)
            {
                // The timer fires once; it repeats only because SpawnNewTentacle calls CheckCount
                // again. The Active test keeps timers from stacking.
                spawnTimer.Start(10, SpawnNewTentacle);
            }
        }

        private void SpawnNewTentacle()
        {
            SpawnNewTentacle(null, true);
        }

        private void SpawnNewTentacle(MonsterDef baseDef, bool checkTimer)
        {
            if (!active)
            {
                return;
            }

            // Deactivate raises activation, so a delayed callback whose captured value no longer
            // matches does nothing.
            int spawnActivation = activation;
            spawnDelays.AddNew((float)Utils.RandomDouble() * 1.1f, () =>
            {
                if (spawnActivation == activation)
                {
                    SpawnNewTentacleInternal(baseDef, checkTimer);
                }
            });
        }

        private void SpawnNewTentacleInternal(MonsterDef baseDef, bool checkTimer)
        {
            // With no empty slot nothing spawns, but CheckCount still runs when checkTimer is set.
            var emptySpots = spots.Where(s => s.Monster == null).ToList();
            if (emptySpots.Count > 0)
            {
                var spotIndex = (int)Math.Floor(Utils.RandomDouble() * emptySpots.Count);
                var spot = emptySpots[spotIndex];
                if (baseDef == null)
                {
                    var tID = TentacleMonsterIDs[
                        (int)Math.Floor(Utils.RandomDouble() * TentacleMonsterIDs.Count)];

                    baseDef = Defs.CrusadersGameDataSet.Instance.GetMonsterDefByID(tID);
                }
                // Example: PlayAreaRight 1600 and slot x -640 give spawnX in [890, 1030) and, for
                // base y 900, spawnY in [800, 1000).
                var spawnX = (int)(controller.PlayAreaRect.PlayAreaRight + spot.BasePos.x - 70 + (Utils.RandomDouble() * 140));
                var spawnY = (int)(spot.BasePos.y - 100 + (Utils.RandomDouble() * 200));

                // Avoid being too close to the formation
                var spawnOffTransform = controller.GameScreen.CharacterLayer.GlobalToLocal(new VectorD(controller.Formation.FormationBounds.xMax, 0));
                var minSpawnX = (float)spawnOffTransform.x;
                // Compression applies only when the formation's right edge, mapped into
                // character-layer space, is past PlayAreaRight - 1050.
                if (controller.PlayAreaRect.PlayAreaRight - 1050 < minSpawnX)
                {
                    // Need to compress some space
                    var scale = (float)(controller.PlayAreaRect.PlayAreaRight - spawnX)/1050;

                    // Example: right 1600, minSpawnX 700, spawnX 950 gives scale 650/1050 ≈ 0.619
                    // and spawnX ≈ 1043; a point 1050 from the right edge lands on minSpawnX.
                    spawnX = (int) ((controller.PlayAreaRect.PlayAreaRight - (scale*
                           (controller.PlayAreaRect.PlayAreaRight - minSpawnX))));
                }

                var monsterPos = new Vector2(spawnX, spawnY);
                var rail = controller.Area.AreaLevel.CreateMonsterDef(baseDef);
                rail.StaticMonster = true;
                rail.StaticPosition = monsterPos;
                // Uses source's generator, so Setup must have run before Activate.
                var monster = controller.Area.ActivateMonster (rail, source.MonsterGenerator, spawnX, spawnY, true);
                // The closure binds this slot, so the deactivation frees the slot the monster was
                // placed in.
                monster.OnDeactivate += (m) => MonsterDeactivated(m, spot);
                // Plays sequence 1 from frame 14 and holds at its end; CompletedSpawnAnimation
                // then loops sequence 0.
                monster.MonsterGraphic.SetSequence(1, 0, false);
                monster.MonsterGraphic.gotoAndPlay(14, Drawable.PlayMode.Forwards);
                monster.MonsterGraphic.StopAtEnd = true;
                monster.MonsterGraphic.AnimationCompleted += CompletedSpawnAnimation;
                // The graphic starts offset by 200 and eases to 0 over 1.4 seconds;
                // DoneTransitioning runs when the tween ends.
                monster.UpdateMonsterGraphicOffset(0, 200);
                spawnTweens.AddNew(
                    (v) => monster.UpdateMonsterGraphicOffset(0, (float) v),
                    monster.DoneTransitioning,
                    SimpleTween.QuadEaseOut,
                    200,
                    0,
                    1.4f);

                spot.Monster = monster;
                spawnedTentacles++;
            }
            if (checkTimer)
            {
                CheckCount();
            }
        }

        /// <summary>
        /// Static, so tweens from every instance share one group.
        /// </summary>
        private static TweenGroup spawnTweens = new TweenGroup();

        private void CompletedSpawnAnimation(Drawable d)
        {
            d.StopAtEnd = false;
            // Unsubscribing means only the first completion switches the sequence.
            d.AnimationCompleted -= CompletedSpawnAnimation;
            d.SetSequence(0, 0, false);
            d.gotoAndPlay(0, Drawable.PlayMode.Forwards);
        }

        private void MonsterDeactivated(Monster monster, TentacleSpot spot)
        {
            if (!active)
            {
                return;
            }
            // The identity check keeps the count from dropping for a monster that no longer
            // occupies the slot.
            if (spot.Monster == monster)
            {
                spot.Monster = null;
                spawnedTentacles--;
            }
            CheckCount();
        }

        public override void Deactivate()
        {
            active = false;
            // Invalidates every spawn still waiting in spawnDelays.
            activation++;
            spawnTimer.Stop();
            foreach (var spot in spots)
            {
                if (spot.Monster != null)
                {
                    controller.Area.DeactivateMonster(spot.Monster);
                    spot.Monster = null;
                }
            }
            spawnedTentacles = 0;
            foreach (var tentacle in bgTentacles)
            {
                // If the source is dead, background tentacles play sequence 1 and are returned to
                // the pool at frame 15; if it is alive, they are removed at once.
                if (!source.IsAlive)
                {
                    tentacle.SetSequence(1, 0, false);
                    if (tentacle.TotalFrames > 1)
                    {
                        tentacle.SetFrameEvent(1, 15, BGTentacleDied, false);
                        tentacle.gotoAndPlay (0, Drawable.PlayMode.Forwards);
                    }
                }
                else
                {
                    tentacle.stop();
                    tentacle.RemoveFromParent();
                    bgTentaclePool.ReturnObject (tentacle);
                }
            }
            bgTentacles.Clear();
        }

        private void BGTentacleDied(Drawable tentacle)
        {
            // Frame events are cleared before pooling, so a reused drawable does not carry this
            // callback.
            tentacle.ClearFrameEvents();
            tentacle.stop();
            tentacle.RemoveFromParent();
            bgTentaclePool.ReturnObject (tentacle);
        }

        private class TentacleSpot
        {
            public Vector2 BasePos;

            public Monster Monster;
        }
    }
}
