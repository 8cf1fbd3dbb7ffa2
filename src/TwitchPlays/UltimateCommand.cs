/*
 * A text command that queues a hero's ultimate attack, picking the hero either by 1-based position
 * among formation heroes that have an ultimate or by hero name. Parse stores the position or
 * resolves the named hero; Execute rechecks the hero's state and readiness, queues the ultimate
 * and refreshes the ultimates bar, setting success only then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;

namespace TwitchPlays
{
    public class UltimateCommand : TwitchPlaysCommand
    {
        public UltimateCommand(CrusadersGameController controller) : base(controller)
        {
        }

        /// <summary>
        /// The 1-based position taken from the second token; -1 when it is missing or not numeric.
        /// </summary>
        private int ultimateIndexPlusOne = -1;

        private Hero hero;

        public override void Execute()
        {
            this.success = false;

            if (!this.controller.CurrentRules.AllowUltimates)
            {
                return;
            }

            if (this.ultimateIndexPlusOne > 0)
            {
                int utlIdx = ultimateIndexPlusOne - 1;
                // Only slots holding a hero of type Hero with an ultimate count, ordered by seat
                // ID; e.g. token "2" gives utlIdx 1, the second-lowest seat.
                List<Hero> heroes = controller.Formation.Slots.Where(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().UltimateAttack != null)
                    .Select(slot => slot.GetHero()).OrderBy(h => h.Def.SeatID).ToList();

                if (heroes.Count > utlIdx && heroes[utlIdx].UltimateAttack.Ready)
                {
                    this.hero = heroes[utlIdx];
                }
            }

            // Checked again at execution because state may have changed since Parse; a hero chosen
            // by name must also be ready here.
            if (null != this.hero && this.hero.Owned && this.hero.InSeat && !this.hero.Benched && this.hero.Alive && this.hero.UltimateAttack != null && this.hero.UltimateAttack.Ready)
            {
                this.hero.UltimateAttack.Queue();
                this.controller.GameScreen.UIController.UltimatesBar.HeroUltimateAttackChanged(this.controller.ActiveCampaignData, this.hero, this.hero.UltimateAttack);
                success = true;
            }
        }

        public override void Parse(string[] tokens)
        {
            this.ultimateIndexPlusOne = -1;
            this.hero = null;
            if (tokens.Length < 2)
            {
                return;
            }
            string tok = tokens[1];
            lastTokenParsed = 1;

            // TryParse writes 0 on failure, so the field is set back to -1; a numeric 0 or a
            // negative value is ignored by Execute.
            if (!int.TryParse(tok, out this.ultimateIndexPlusOne))
            {
                this.ultimateIndexPlusOne = -1;

                int heroID = this.parser.GetHeroIDFromName(tokens[1]);
                Dictionary<int, Hero> heroesById = this.controller.ActiveCampaignData.HeroHandler.HeroesByID;
                this.hero = heroesById.ContainsKey(heroID) ? heroesById[heroID] : null;

                if (null == this.hero || !this.hero.Owned || !this.hero.InSeat || this.hero.Benched || !this.hero.Alive)
                {
                    this.hero = null;
                }
            }
        }
    }
}
