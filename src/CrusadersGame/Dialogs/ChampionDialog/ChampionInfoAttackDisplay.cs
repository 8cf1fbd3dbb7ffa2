/*
 * Shows a hero's base and ultimate attacks as two stacked damage boxes, both centred horizontally
 * within the area given to Layout.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs.HeroDialog;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoAttackDisplay : Drawable
    {
        public const int BaseWidth = 190;
        public const int BaseHeight = 390;

        private HeroInfoDamageBoxItem primaryAttack = new HeroInfoDamageBoxItem();
        private HeroInfoDamageBoxItem secondaryAttack = new HeroInfoDamageBoxItem();

        public ChampionInfoAttackDisplay()
        {
            addChild(primaryAttack);
            addChild(secondaryAttack);
        }

        public void Init(Hero hero)
        {
            primaryAttack.Init(hero, hero.BaseAttack, "Base");
            secondaryAttack.Init(hero, hero.UltimateAttack, "Ultimate");
        }

        public void Layout(int width, int height)
        {
            int offsetX = (int)((width - primaryAttack.Width) / 2);
            // The leftover height is split so the gap between the boxes is twice the margin above
            // the first box, with the same margin below the second.
            int paddingY = (int)((height - (2 * primaryAttack.Height)) / 4);

            primaryAttack.X = offsetX;
            primaryAttack.Y = paddingY;

            secondaryAttack.X = offsetX;
            secondaryAttack.Y = (primaryAttack.Y + primaryAttack.Height + (2 * paddingY));
        }
    }
}
