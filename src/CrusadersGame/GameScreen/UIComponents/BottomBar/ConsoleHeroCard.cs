/*
 * Card bound to one hero. Init shows the hero's portrait, loads a still frame of the hero's
 * graphic for dragging, tints the card by whether the hero is benched, and caches the hero's next
 * upgrades, which GetCost uses to price the level-up icon. The same card object is reused across
 * Init calls with different heroes; its handlers subscribe once and always act on the currently
 * bound hero.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GamePad;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleHeroCard : ConsoleCard
    {
        private Hero hero;
        
        private List<UpgradeDef> upgrades;
        private Drawable dragClip = new Drawable();

        public ConsoleHeroCard(CrusadersGameController controller) : base(controller)
        {
            
        }
        
        public Hero Hero
        {
            get
            {
                return hero;
            }
        }

        private bool eventsInited;
        public void Init(Hero hero)
        {
            this.hero = hero;

            if (!eventsInited)
            {
                controller.ActiveCampaignData.EventDispatcher.HeroLeveled += HeroLeveledEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChangedEvent;
                eventsInited = true;
            }
            
            SetHighlight(!this.hero.Benched);

            // Cached before base.Init because base.Init calls SetIndicator, which calls GetCost,
            // which reads upgrades.
            this.upgrades = hero.GetNextUpgrades();

            portrait.SetGraphicByID(hero.HeroPortraitGraphic, 1);
            
            dragClip.LoadFromGraphicID(hero.HeroGraphic);
            // Freezes the clip on its first frame.
            dragClip.SetSequence(0, 0, false);
            dragClip.gotoAndStop(0);

            base.Init();
        }

        public override void Layout()
        {
            base.Layout();
            float scale = SetScale;
            // Centres the drag clip's X on the card.
            dragClip.X = ConsoleCard.BaseWidth * scale / 2f;
        }

        public override double GetCost(int levelAmount)
        {
            var cost = 0d;

            // A level-0 hero always costs its LevelCost, whatever amount is asked for.
            if (hero.Level == 0)
            {
                cost = hero.LevelCost;
            }
            else
            {
                // Upgrade mode prices the levels up to the next upgrade: at level 20 with the next
                // upgrade at 25, this costs FutureLevelCost(5). With no upgrades left it returns
                // double.MaxValue, so the icon never shows.
                if (levelAmount == BottomBar.LEVEL_TO_UPGRADE)
                {
                    if (upgrades.Count == 0)
                    {
                        levelAmount = 0;
                        return double.MaxValue;
                    }
                    levelAmount = hero.Level == 0 ? 1 : upgrades[0].RequiredLevel - hero.Level;
                }
                cost = hero.FutureLevelCost(levelAmount);
            }
            return cost;
        }

        public override bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (button == GamepadButton.Y)
            {
               // Y opens the hero info dialog centred on screen, but the button is still reported
               // as unhandled.
               GameDialogs.Instance.ShowHeroInfoPanelDialog(hero, controller, GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2);
            }

            return false;
        }

        private void HeroLeveledEvent(ActiveCampaignData e, Hero data)
        {
            // Refreshes this card's upgrades on every level-up event, since the event's hero is
            // not compared with the card's.
            upgrades = hero.GetNextUpgrades();
        }

        private void HeroSlotChangedEvent(ActiveCampaignData e, Hero hero)
        {
            // Re-tints from the card's own hero on every slot change, not from the event's hero.
            SetHighlight(!this.hero.Benched);
        }

        public void Drag(bool dragging)
        {
            if(dragging)
            {
                // Attaching the clip shows it and detaching hides it.
                addChild(dragClip);
            }
            else
            {
                removeChild(dragClip);
            }
        }
    }
}
