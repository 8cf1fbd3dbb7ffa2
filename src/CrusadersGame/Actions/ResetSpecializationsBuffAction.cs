/*
 * Uses one item from a buff's inventory to let the player reset one champion's specialization
 * choices, through a chain of dialogs. Execute lists owned heroes with chosen specializations,
 * sorted by seat ID, and opens a selector. HeroSelected asks for confirmation. Confirm rechecks
 * the inventory count, and only then redoes the choices and decrements the count.
 */
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;



using UnityEngine;


namespace CrusadersGame.Actions
{
    public class ResetSpecializationsBuffAction : GameAction
    {
        private BuffDef buff;

        private CrusadersGameController controller;
        private Hero selectedHero;

        public ResetSpecializationsBuffAction(BuffDef buff)
        {
            this.buff = buff;
        }

        public bool Execute(CrusadersGameController controller)
        {
            var heroesWithSpecs = new List<Hero>(controller.UserData.HeroHandler.Heroes.Where(h => h.Owned && h.GetChosenSpecializationUpgrades().Count > 0).OrderBy(h => h.Def.SeatID));
            // When no hero qualifies, a message is shown and the action still reports success.
            if (heroesWithSpecs.Count == 0)
            {
                GameDialogs.Instance.ShowPrettyMessageBox("You have no Champions with any specializations selected, so you can't use this item!");
                return true;
            }

            this.controller = controller;
            GameDialogs.Instance.ShowHeroSelectorDialog(controller, "Select a Champion to reset Specializations", heroesWithSpecs, HeroSelected);
            return true;
        }

        private void HeroSelected(Hero hero)
        {
            // A null hero from the selector means nothing was chosen, and the chain stops here.
            if (hero != null)
            {
                selectedHero = hero;
                GameDialogs.Instance.ShowPrettyMessageBox("Are you sure you want to reset " + hero.Def.Name + "'s Specialization choices?",
                    "Yes", "No", Confirm);
            }
        }

        private void Confirm(bool ok)
        {
            if (ok)
            {
                var currentBuff = controller.UserData.BuffHandler.GetInventoryBuff(buff.ID, true);
                // The inventory is checked at confirmation time because nothing has been deducted
                // before this point. With a count of 0, the reset is skipped.
                if (currentBuff.InventoryAmount > 0)
                {
                    selectedHero.RedoSpecializationChoices(controller);
                    controller.UserData.BuffHandler.SetBuffInventoryCount(buff.ID, currentBuff.InventoryAmount - 1);
                }
            }
        }
    }
}
