/*
 * Builds the status tab of the champion popup from four displays. Formation abilities and tips are
 * stacked in a left column, and attack and specialization in a right one. Init hands the hero to
 * each display, and Layout sizes and places them. Hide only stops the specialization display's
 * timers.
 */
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    /// <summary>
    /// This panel shows the Status Panel in the Champion modal popup
    /// </summary>
    public class ChampionInfoStatusPanel : Drawable
    {
        public const int BaseWidth = 900;
        public const int BaseHeight = 610;
        
        private ChampionInfoFormationAbilityDisplay abilityDisplay = new ChampionInfoFormationAbilityDisplay();
        private ChampionInfoChampionTipsDisplay tipsDisplay = new ChampionInfoChampionTipsDisplay();
        private ChampionInfoAttackDisplay attackDisplay = new ChampionInfoAttackDisplay();
        private ChampionInfoSpecializationDisplay specializationDisplay = new ChampionInfoSpecializationDisplay();
        
        private int padding = 10;

        public ChampionInfoStatusPanel()
        {
            addChild(abilityDisplay);
            addChild(tipsDisplay);
            addChild(attackDisplay);
            addChild(specializationDisplay);
        }
        
        public ChampionInfoFormationAbilityDisplay AbilityDisplay
        {
            get { return abilityDisplay; }
        }

        public void Init(CrusadersGameController controller, Hero hero)
        {
            abilityDisplay.Init(hero);
            tipsDisplay.Init(hero);
            attackDisplay.Init(hero);
            specializationDisplay.Init(hero);
        }

        /// <summary>
        /// The left column is 680 wide and the right 190, so with three 10-pixel gaps the row spans
        /// 10 + 680 + 10 + 190 + 10 = 900, the base width, provided Layout gives the ability
        /// display the width it asks for.
        /// </summary>
        public void Layout(int width, int height)
        {
            abilityDisplay.Layout(680, 420);
            abilityDisplay.X = padding;
            abilityDisplay.Y = padding;

            tipsDisplay.Layout(680, 160);
            tipsDisplay.X = abilityDisplay.X;
            tipsDisplay.Y = abilityDisplay.Y + abilityDisplay.Height + padding;
            
            attackDisplay.Layout(190, 390);
            attackDisplay.X = abilityDisplay.X + abilityDisplay.Width + padding;
            attackDisplay.Y = abilityDisplay.Y;
            
            specializationDisplay.Layout(190, 190);
            specializationDisplay.X = attackDisplay.X;
            // Placed from the fixed 390 height given to the attack display rather than its
            // measured Height.
            specializationDisplay.Y = attackDisplay.Y + 390 + padding;
        }

        internal void Hide()
        {
            specializationDisplay.StopTimers();
        }
    }
}
