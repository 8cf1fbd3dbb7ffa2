/*
 * Holds a fixed set of options for a query over effect keys: a game controller, five include or
 * exclude flags and an optional predicate on each key. All fields are readonly, so they are set
 * only once, through the constructor.
 */
using System;

namespace CrusadersGame.Effects {
    public class EffectKeyQueryParams {
        public readonly CrusadersGame.GameScreen.CrusadersGameController Controller;
        public readonly bool IncludeFromDeadHeroes;
        public readonly bool IncludeBuffs;
        public readonly bool IncludeParent;
        public readonly bool IncludeBenchedHeroes;
        public readonly bool WithStatus;
        /// <summary>
        /// Left null when the caller passes no filter.
        /// </summary>
        public readonly Func<EffectKey, bool> FilterFunc;

        /// <summary>
        /// With no arguments, buffs, parents and status are included, dead and benched heroes are
        /// excluded, and the controller is null.
        /// </summary>
        public EffectKeyQueryParams(
            CrusadersGame.GameScreen.CrusadersGameController controller = null,
            bool includeFromDeadHeroes = false,
            bool includeBuffs = true,
            bool includeParent = true,
            bool includeBenchedHeroes = false,
            bool withStatus = true,
            Func<EffectKey, bool> filterFunc = null) {
            Controller = controller;
            IncludeFromDeadHeroes = includeFromDeadHeroes;
            IncludeBuffs = includeBuffs;
            IncludeParent = includeParent;
            IncludeBenchedHeroes = includeBenchedHeroes;
            WithStatus = withStatus;
            FilterFunc = filterFunc;
        }
    }
}
