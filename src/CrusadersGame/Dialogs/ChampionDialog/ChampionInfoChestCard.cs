/*
 * Adapts the loot ChestCard for the champion dialog. When the gamepad selects a card, it grows to
 * 1.5 scale and moves to a high child index; when deselected, it shrinks back and returns to its
 * old index. Each change regenerates the card's properties and re-runs Init with its current loot
 * def and flip state, so the new scale takes effect.
 */
using UnityGameEngine.Display;
using UnityEngine;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoChestCard : ChestCard
    {
        /// <summary>
        /// Saved on selection and restored on deselection. If a deselection arrives first, the card
        /// moves to index 0.
        /// </summary>
        int childIndex = 0;
        public bool IsSet = false;
        public ChampionInfoChestCard()
        {
            if(GameSettings.IsConsole)
            {
                this.cardScale = 1.0f;
                this.cardIconScale = 1.0f;
            }
        }

        public override bool OnGamepadSelectionChanged(bool wasSelected)
        {
            base.OnGamepadSelectionChanged(wasSelected);
            if (wasSelected)
            {
                this.cardScale = 1.5f;
                this.cardIconScale = 1.5f;
                if (this.parent != null)
                {
                    this.childIndex = this.parent.getChildIndex(this);
                    this.parent.setChildIndex(this, 100);
                }
            }
            else
            {
                this.cardScale = 1.0f;
                this.cardIconScale = 1.0f;
                if (this.parent != null)
                {
                    this.parent.setChildIndex(this, this.childIndex);
                }
            }
            this.GenerateProperties();
            this.Init(this.lootDef, this.flipped);
            // Every selection change is reported as handled.
            return true;
        }
    }
}
