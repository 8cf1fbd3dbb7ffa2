/*
 * Base for monster special abilities. Setup stores the monster that owns the ability. Activate and
 * Deactivate do nothing, and GetOverrides returns null, which means no targeting overrides;
 * subclasses replace these defaults.
 */
using System.Collections.Generic;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialAbilityHandler : IMonsterOverrides
    {
        protected CrusadersGameController controller;

        protected Monster source;

        public MonsterSpecialAbilityHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public void Setup(Monster source)
        {
            this.source = source;
        }

        public virtual void Activate(Dictionary <string, object> details) { }

        public virtual void Deactivate() { }

        public virtual MonsterSpecialHandlerOverrides GetOverrides(Monster monster, CrusadersGameController controller)
        {
            return null;
        }
    }
}
