/*
 * Compact spell-damage card in the bottom bar that prices click-damage levels, mapping the
 * level-to-upgrade choice to one level, as the selected spell card does.
 */
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    using CrusadersGame;

    public class ConsoleSpellCard : ConsoleCard
    {
        private bool eventsInited;

        public ConsoleSpellCard(CrusadersGameController controller) : base(controller)
        {
        }

        public override void Init()
        {
            base.SetHighlight(true);
            this.portrait.SetGraphicByName("Icon_ClickDamage", 1);
            base.Init();
        }

        /// <summary>
        /// LEVEL_TO_UPGRADE is priced as FutureClickLevelCost(1); any other amount is passed as
        /// given.
        /// </summary>
        public override double GetCost(int levelAmount)
        {
            if (levelAmount == BottomBar.LEVEL_TO_UPGRADE)
            {
                levelAmount = 1;
            }
            return this.controller.ActiveCampaignData.FutureClickLevelCost(levelAmount);
        }
    }
}
