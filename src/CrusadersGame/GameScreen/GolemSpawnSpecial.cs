/*
 * When a monster's ranged special attack lands on a SpawnGolemTarget, the handler builds a golem
 * definition for the current area and activates it near the target point. If the attacker is a
 * Monster, the golem is chained to the attacker's generator. The overrides class steers targeting
 * toward this: while no active monster has the golem ID, it asks for a single target and places a
 * SpawnGolemTarget beside the attacking monster. Once such a golem exists, it returns null, so
 * later overrides in the chain decide. SpawnGolemTarget only carries a position and acts as a
 * marker type.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialAttackGolemSpawn : MonsterSpecialAttackHandler
    {
        public MonsterSpecialAttackGolemSpawn(CrusadersGameController controller) : base(controller) { }

        public static readonly int GolemMonsterId = 466;

        /// <summary>
        /// Returns true on every path, including projectiles aimed at ordinary targets, which this
        /// handler leaves alone.
        /// </summary>
        public override bool ActivateRanged(Dictionary<string, object> details, Projectile projectile)
        {
            if (projectile.Target is SpawnGolemTarget)
            {
                Monster source = null;
                if (projectile.Source is Monster)
                {
                    source = (Monster)projectile.Source;
                }
                var target = (SpawnGolemTarget)projectile.Target;
                var golemDef = controller.ActiveCampaignData.CurrentArea.CreateMonsterDef(GolemMonsterId);
                // mg stays null when the projectile's source is not a Monster; the golem is then
                // activated without a generator and is not chained.
                MonsterGenerator mg = null;
                if (source != null)
                {
                    mg = source.MonsterGenerator;
                }
                // The golem appears 60 units below the target point, with fractions cut off by the
                // casts; for example, a target at (400.7, 250) gives (400, 310).
                var golem = controller.Area.ActivateMonster(golemDef,
                    mg,
                    (int) target.Position.x,
                    (int) target.Position.y + 60);
                // ActivateMonster may return null, so both follow-up calls are guarded against
                // that.
                if (mg != null && golem != null)
                {
                    mg.AddChainedMonster(source, golem);
                }
                if (golem != null)
                {
                    golem.DoneTransitioning();
                }
            }

            return true;
        }

        public override MonsterSpecialHandlerOverrides GetOverrides(Monster monster, CrusadersGameController controller)
        {
            return new MonsterSpecialAttackGolemOverrides(monster, controller);
        }
    }

    public class MonsterSpecialAttackGolemOverrides : MonsterSpecialHandlerOverrides
    {
        public MonsterSpecialAttackGolemOverrides(Monster monster, CrusadersGameController controller) : base(monster, controller) { }

        protected override int? GetOverrideNumTargets()
        {
            // Scanning every active monster means a target is requested only while no golem with
            // this ID is alive; otherwise null defers to NextOverrides.
            if (controller.Area.ActiveMonsters.None(m => m.MonsterDef.ID == MonsterSpecialAttackGolemSpawn.GolemMonsterId))
            {
                return 1;
            }
            return null;
        }

        protected override Target GetOverrideNextTarget()
        {
            if (controller.Area.ActiveMonsters.None(m => m.MonsterDef.ID == MonsterSpecialAttackGolemSpawn.GolemMonsterId))
            {
                var target = new SpawnGolemTarget();
                // For example, a monster at (1000, 500) gives x = 680 and, with RandomDouble in
                // [0, 1), y in [480, 600).
                target.SetPosition(
                    monster.X - 320,
                    monster.Y - 20 + (float)Utils.RandomDouble() * 120);
                return target;
            }
            return null;
        }
    }

    public class SpawnGolemTarget : Target { }
}
