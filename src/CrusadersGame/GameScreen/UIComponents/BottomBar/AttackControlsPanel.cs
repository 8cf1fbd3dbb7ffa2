/*
 * Shows the attack-mode gamepad prompts as four ConsoleButtons in a two-by-two grid: attack (A),
 * pick up (Y), a level-up purchase (X) in slot 2, and change level-up amount (DPadUp). Init prices
 * the purchase against the active campaign's gold and rebuilds the buttons. setButtons reuses the
 * same ConsoleButton instances on every rebuild. Focus and wheel events from the shared
 * GamepadManager dispatcher set menuShowing and rebuild, so every prompt is disabled while another
 * owner has focus or the wheel is open. Layout only positions buttons that a rebuild has already
 * created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GamePad;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class AttackControlsPanel : Drawable
    {
        //view
        private CrusadersGameController controller;
        private ConsoleAttackPanel parentPanel;
        private IGamepadElementOwner elementOwner;
        /// <summary>
        /// Reference width for scaling: Layout divides the given width by it, so a width of 370
        /// gives a scale of 0.5.
        /// </summary>
        public int BaseWidth = 740;
        public int BaseHeight = 110;

        public bool menuShowing;
        
        private int embedHeight;
        
        private List<ConsoleButton> buttons = new List<ConsoleButton>();
        
        List<ConsoleButtonData> attackOptions = new List<ConsoleButtonData>();
        private ConsoleButtonData levelButtonData;
        private bool levelAffordable = true;




        public AttackControlsPanel(ConsoleAttackPanel parentPanel, CrusadersGameController controller)
        {
            this.controller = controller;
            this.parentPanel = parentPanel;
     
            embedHeight = 52;
                      
            // Placeholder for slot 2 until Init replaces it with a priced entry.
            levelButtonData = new ConsoleButtonData(GamepadButton.X, "$Lvl Spell Dmg +1 Gold 1", "Tiamat26", embedHeight, null);
            attackOptions.Add(new ConsoleButtonData(GamepadButton.A, "$Attack Enemy", "Tiamat26", embedHeight, null));
            attackOptions.Add(new ConsoleButtonData(GamepadButton.Y, "$Pickup Items", "Tiamat26", embedHeight, null));
            // The level-up entry must stay at index 2, because Init and setButtons both address it
            // by that index.
            attackOptions.Add(levelButtonData);
            attackOptions.Add(new ConsoleButtonData(GamepadButton.DPadUp, "$Change Level Up Amount", "Tiamat26", embedHeight, null));
            // The game screen is the owner whose focus means no menu is showing; the cast throws
            // if GameScreen is of another type.
            elementOwner = (ConsoleCrusadersGameScreen)controller.GameScreen;
            GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
            GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
            menuShowing = false;
        }

        public void Init(int levelUpAmount )
        {

            int amount = levelUpAmount;
            // The cost of buying amount levels drives both the yellow or red tint and whether slot
            // 2 is enabled.
            double cost = controller.ActiveCampaignData.GetFutureCostOfLevels(amount);

            bool canAfford = controller.ActiveCampaignData != null && controller.ActiveCampaignData.Gold >= cost;
            
            string buyMessage = "$Level +" + amount + " for [DPSBar_Coin]{" + Utils.FormatBigNumber(cost) + "}";
            levelButtonData = new ConsoleButtonData(GamepadButton.X, buyMessage, "Tiamat26", embedHeight, canAfford ? Color.yellow : Color.red);
            levelAffordable = canAfford;
            // Replaced in place so the slot order, and the index-2 rules in setButtons, still
            // hold.
            attackOptions[2] = levelButtonData; 

            setButtons(attackOptions);
        }
        
        private void setButtons(List<ConsoleButtonData> options)
        {
            // Detaches every button, then re-adds one per option; the list only grows, so buttons
            // past options.Count stay detached.
            buttons.ForEach(b => b.RemoveFromParent());
            
            for (int i = 0; i < options.Count; i++)
            {
                if (buttons.Count <= i)
                {
                    buttons.Add(new ConsoleButton());
                }

                buttons[i].Init(options[i]);
                // All buttons are disabled while a menu or the wheel is up; slot 2 also needs the
                // level-up to be affordable.
                buttons[i].Enabled = !menuShowing && (i != 2 || levelAffordable);
                addChild(buttons[i]);
            }
            
            // Only an enabled level-up button pulses; reading buttons[2] requires at least three
            // options.
            if (options == attackOptions && buttons[2].Enabled)
                buttons[2].StartPulseEmbed();
            else
                buttons[2].StopPulseEmbed();
        }
        
        public void Layout(int width, int height)
        {
            float scale = (float)width / (float)BaseWidth;
            
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].ScaleX = buttons[i].ScaleY = scale;
                // Centres a button within its half of the height: height 110 with a button 35 high
                // gives (55 − 35) / 2 = 10.
                float paddingV = (height / 2f - buttons[i].Height) / 2f;
                float x;
                // Even indices go in the left column and odd ones in the right, 10 scaled units
                // past the middle; width 740 gives x = 370 + 10 = 380.
                if (i % 2 == 0)  
                    x = 0;
                else
                    x = width / 2 + 10 * scale;
                    
                
                float y;
                // Indices 0 and 1 form the top row and indices 2 and 3 the bottom row.
                if (i < 2)
                    y = paddingV;
                else 
                    y = height / 2 + paddingV; 
                
                buttons[i].X = x;
                buttons[i].Y = y;
            }
        }
        
        private void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            // Any owner other than the game screen counts as a menu showing.
            menuShowing = elementOwner != newOwner;
            setButtons(attackOptions);
        }
        
        private void WheelShownEvent(bool shown)
        {
            menuShowing = shown;
            setButtons(attackOptions);
        }
    }
}
