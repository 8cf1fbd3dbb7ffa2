/*
 * Shows a hero's equipment as a three-by-two grid of six framed slots, with a chest card in each
 * slot the hero has loot for. Init swaps the cards to match the hero's current loot. Layout sets
 * slot sizes and positions, and those sizes also feed the Width and Height properties. Only filled
 * slots are offered to gamepad navigation, in slot order.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoEquipmentDisplay : Drawable
    {
        private int cardBaseWidth = 200;
        private int cardBaseHeight = 280;

        private int padding = 10;
        private int cardBGpadding = 5;

        /// <summary>
        /// Set by Layout; until then these are zero.
        /// </summary>
        private int cardWidth;
        private int cardHeight;
        private int cardBGWidth;
        private int cardBGHeight;

        private Drawable[] backgrounds = new Drawable[6];
        /// <summary>
        /// Cards are created once and reused; a card is a child only while its slot is filled.
        /// </summary>
        private ChampionInfoChestCard[] equipments = new ChampionInfoChestCard[6];

        private ConsoleButton dpadButton = new ConsoleButton();

        public ChampionInfoEquipmentDisplay()
        {
            for (int i = 0; i < backgrounds.Length; i++)
            {
                backgrounds[i] = new Drawable("ContainerBox1");
                addChild(backgrounds[i]);

                backgrounds[i].NineRect = DefaultNineRect;
            }

            for (int i = 0; i < equipments.Length; i++)
            {
                equipments[i] = new ChampionInfoChestCard();            
            }

            if (GameSettings.IsConsole)
            {
                dpadButton.Init(new ConsoleButtonData(GamepadButton.DPadLeft));
                addChild(dpadButton);
            }
        }

        /// <summary>
        /// Derived from the sizes Layout computes. With the default 210x290 frames this is
        /// 3*210+2*10=650 wide and 2*290+10=590 tall; before Layout it is only 20 by 10.
        /// </summary>
        public float Width
        {
            get { return (3 * cardBGWidth) + (2 * padding); }
        }

        public float Height
        {
            get { return (2 * cardBGHeight) + (padding); }
        }

        public void Init(CrusadersGameController controller, Hero hero)
        {
            // Every card is detached and marked empty first, so slots from a previously shown hero
            // do not linger.
            for (int i = 0; i < backgrounds.Length; i++)
            {
                removeChild(equipments[i]);
                equipments[i].IsSet = false;
            }

            foreach (LootDef def in hero.Loot)
            {
                // Slot IDs are 1-based, so a SlotID outside 1 to 6 makes the array index throw.
                int index = def.SlotID - 1;

                equipments[index].Init(def.GetChestCardDef(controller.ActiveCampaignData), true);
                equipments[index].IsSet = true;

                addChild(equipments[index]);
            }

            if (GameSettings.IsConsole)
            {
                // Removing and re-adding the prompt keeps it after the newly added cards in the
                // child order.
                removeChild(dpadButton);
                addChild(dpadButton);
            }
        }

        public void Layout()
        {
            cardWidth = cardBaseWidth;
            cardHeight = cardBaseHeight;
            cardBGWidth = (int)(cardWidth + (2 * cardBGpadding));
            cardBGHeight = (int)(cardHeight + (2 * cardBGpadding));

            int offsetX = 0;
            int offsetY = 0;

            for (int i = 0; i < backgrounds.Length; i++)
            {
                backgrounds[i].Width = cardBGWidth;
                backgrounds[i].Height = cardBGHeight;
                backgrounds[i].X = offsetX;
                backgrounds[i].Y = offsetY;

                // The card's X and Y are the centre point of the inner card area, inset from the
                // frame by the frame padding.
                equipments[i].X = offsetX + cardBGpadding + (cardWidth / 2);
                equipments[i].Y = offsetY + cardBGpadding + (cardHeight / 2);

                if (i == 2)
                {
                    offsetX = 0;
                    offsetY += cardBGHeight + padding;
                }
                else
                {
                    offsetX += cardBGWidth + padding;
                }
            }

            if (GameSettings.IsConsole)
            {
                // After the loop offsetX is 3*(210+10)=660 with default sizes. Taking off the
                // trailing padding gives 650, the grid's right edge, and the prompt is anchored
                // from there.
                offsetX -= padding;
                dpadButton.X = offsetX - dpadButton.Width * 3f / 4;
                dpadButton.Y = -dpadButton.Height / 4;
            }
        }

        public IGamepadElement[] AllGamepadElements()
        {
            List<ChampionInfoChestCard> elements = new List<ChampionInfoChestCard>();

            foreach (ChampionInfoChestCard card in equipments)
            {
                if (card.IsSet)
                    elements.Add(card);
            }

            return elements.ToArray();
        }

        /// <summary>
        /// Returns the first filled slot, or null when the hero has no loot.
        /// </summary>
        public IGamepadElement DefaultGamepadElement()
        {
            var elements = AllGamepadElements();
            if (elements.Length > 0)
                return elements[0];
            return null;
        }
    }
}
