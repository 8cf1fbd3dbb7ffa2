/*
 * Holds six ability-score tiles and arranges them in a three-by-two grid. Init fills them in a
 * fixed STR, DEX, CON, INT, WIS, CHA order from the hero's character details. Layout spreads them
 * evenly over a given area.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoAbilityScoreDisplay : Drawable
    {
        private Hero hero;

        public const int BaseWidth = 250;
        public const int BaseHeight = 140;

        private List<ChampionInfoAbilityScoreBox> abilitys = new List<ChampionInfoAbilityScoreBox>();

        public ChampionInfoAbilityScoreDisplay()
        {
            for (int i = 0; i < 6; i++)
            {
                abilitys.Add(new ChampionInfoAbilityScoreBox());
                addChild(abilitys[i]);
            }
        }

        public void Init(Hero hero)
        {
            this.hero = hero;

            // Only the STR tile of one specific hero gets tooltip text; every other tile passes an
            // empty string, which turns its tooltip off.
            abilitys[0].Init("STR", "" + hero.Def.CharacterDetails.Str, hero.Def.ID == (int)Enums.HeroIDs.AssassinGirl ? "18/93" : string.Empty);
            abilitys[1].Init("DEX", "" + hero.Def.CharacterDetails.Dex);
            abilitys[2].Init("CON", "" + hero.Def.CharacterDetails.Con);
            abilitys[3].Init("INT", "" + hero.Def.CharacterDetails.Int);
            abilitys[4].Init("WIS", "" + hero.Def.CharacterDetails.Wis);
            abilitys[5].Init("CHA", "" + hero.Def.CharacterDetails.Cha);
        }  

        public void Layout(int width, int height)
        {
            // Each box gets padding on both sides, so adjacent boxes sit 2*padding apart. At
            // 250x140, paddingX=(250-138)/6=18 and paddingY=(140-110)/4=7, which gives columns at
            // 18, 100, 182 and rows at 7 and 76.
            int paddingX = (width - (3 * ChampionInfoAbilityScoreBox.BaseWidth)) / 6;
            int paddingY = (height - (2 * ChampionInfoAbilityScoreBox.BaseHeight)) / 4;

            int offsetX = paddingX;
            int offsetY = paddingY;

            for (int i = 0; i < 6; i++)
            {
                abilitys[i].X = offsetX;
                abilitys[i].Y = offsetY;

                // After the third box the cursor wraps back to the left of the next row.
                if (i ==2)
                {
                    offsetX = paddingX;
                    offsetY += ChampionInfoAbilityScoreBox.BaseHeight + (2 * paddingY);
                }
                else
                {
                    offsetX += ChampionInfoAbilityScoreBox.BaseWidth + (2 * paddingX);
                }
            }
        }
    }
}
