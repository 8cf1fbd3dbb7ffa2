/*
 * Base for monster special attacks. Setup records the attacking monster and the hero target.
 * ActivateMelee and ActivateRanged return true and do nothing, Cancel does nothing, and
 * GetOverrides returns null. Subclasses that finish later report through OnDone, passing
 * themselves.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterSpecialAttackHandler : IMonsterOverrides
    {
        public void Setup(Monster source, Hero target)
        {
            this.source = source;
            this.target = target;
        }

        public MonsterSpecialAttackHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        protected CrusadersGameController controller;

        public Action<MonsterSpecialAttackHandler> OnDone;

        protected Monster source;

        protected Hero target;

        public virtual bool ActivateMelee(Dictionary<string, object> details) { return true; }

        public virtual bool ActivateRanged(Dictionary<string, object> details, Projectile projectile) { return true; }

        public virtual void Cancel() { }

        public virtual MonsterSpecialHandlerOverrides GetOverrides(Monster monster, CrusadersGameController controller)
        {
            return null;
        }
    }
}
