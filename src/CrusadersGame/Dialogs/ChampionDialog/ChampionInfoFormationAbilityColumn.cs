/*
 * Displays one vertical column of up to two formation-ability cards, filled from a shared effect
 * list starting at a given index. Init detaches the old cards and builds new ones, padding with
 * blank cards so the column always holds two; Layout stacks them top to bottom.
 */
using System.Collections.Generic;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoFormationAbilityColumn : Drawable
    {
        private static readonly int maxItems = 2;
        private static readonly int padding = 10;
        public static readonly int BaseWidth = 280;
        /// <summary>
        /// 2 * (155 + 10) = 330: two card heights, each followed by a gap.
        /// </summary>
        public static readonly int BaseHeight = maxItems * (155 + padding);

        private ChampionInfoFormationAbilityItem[] abilityItems = new ChampionInfoFormationAbilityItem[maxItems];

        public ChampionInfoFormationAbilityColumn()
        {
            for (int i = 0; i < abilityItems.Length; i++)
            {
                abilityItems[i] = new ChampionInfoFormationAbilityItem();
            }
        }

        public void Init(List<Effect> allEffects, int startIndex)
        {
            int i = 0;
            for (; i < abilityItems.Length; i++)
            {
                // Detach the current cards before the slots are replaced with new objects below.
                removeChild(abilityItems[i]);
            }
            // With 5 effects and startIndex 4 this creates one real card for effect 4, and the
            // next loop adds one blank card.
            for (i = 0; i < abilityItems.Length && i + startIndex < allEffects.Count; i++)
            {
                ChampionInfoFormationAbilityItem item = new ChampionInfoFormationAbilityItem();
                item.Init(allEffects[i + startIndex]);
                abilityItems[i] = item;
                addChild(abilityItems[i]);
            }
            // Blank cards never receive an effect, so they show only their background box.
            for (; i < maxItems; i++)
            {
                ChampionInfoFormationAbilityItem item = new ChampionInfoFormationAbilityItem();
                abilityItems[i] = item;
                addChild(item);
            }
        }

        public void Layout(int width, int height)
        {
            int yValue = 0;
            for (int i = 0; i < abilityItems.Length; i++)
            {
                // Uses the fixed 280 by 155 card size rather than the parameters; y goes 0, then
                // the first card's Height plus 10.
                abilityItems[i].Layout(BaseWidth, 155);
                abilityItems[i].Y = yValue;
                yValue += (int)(abilityItems[i].Height + padding);
            }
        }
    }
}
