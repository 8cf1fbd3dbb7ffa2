/*
 * Chains targeting overrides: each public query calls its hook and, if the hook returns null, asks
 * NextOverrides, so the first non-null answer wins. Null from the whole chain means no link
 * overrides the behavior. Subclasses override only the hooks they need.
 */
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialHandlerOverrides
    {
        protected Monster monster;
        protected CrusadersGameController controller;

        /// <summary>
        /// A null here ends the chain. For example, golem overrides that return null once a golem
        /// exists let this link answer.
        /// </summary>
        public MonsterSpecialHandlerOverrides NextOverrides;

        public MonsterSpecialHandlerOverrides(Monster monster, CrusadersGameController controller)
        {
            this.monster = monster;
            this.controller = controller;
        }

        protected virtual int? GetOverrideNumTargets()
        {
            return null;
        }

        protected virtual Target GetOverrideNextTarget()
        {
            return null;
        }

        protected virtual bool? OverrideNeedsHeroTargets()
        {
            return null;
        }

        public int? GetNumTargets()
        {
            int? t = GetOverrideNumTargets();
            if (t == null &&
                NextOverrides != null)
            {
                t = NextOverrides.GetNumTargets();
            }
            return t;
        }

        public Target GetNextTarget()
        {
            Target t = GetOverrideNextTarget();
            if (t == null &&
                NextOverrides != null)
            {
                t = NextOverrides.GetNextTarget();
            }
            return t;
        }

        public bool? NeedsHeroTargets()
        {
            bool? t = OverrideNeedsHeroTargets();
            if (t == null &&
                NextOverrides != null)
            {
                t = NextOverrides.NeedsHeroTargets();
            }
            return t;
        }
    }
}
