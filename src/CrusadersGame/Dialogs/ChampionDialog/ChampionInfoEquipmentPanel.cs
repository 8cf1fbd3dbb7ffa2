/*
 * Hosts the equipment tab of the champion popup with four sub-displays: current equipment, buying,
 * levelling and the collection. One display sits on the left, and the other three form a column on
 * the right. currentSection selects which display the gamepad navigates, starting at the first
 * enum value, current equipment. A D-pad press switches sections, attaches a shared outline effect
 * to the newly chosen display and asks GamepadManager to refresh its owner. The element queries
 * below always answer for the current section. On console the outline is configured in the
 * constructor and applied to the current-equipment display, matching the starting section.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using System;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.GamePad;
using UnityEngine;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    /// <summary>
    /// This panel shows the Equipment Panel in the Champion modal popup
    /// </summary>
    public class ChampionInfoEquipmentPanel : Drawable
    {
        public const int BaseWidth = 900;
        public const int BaseHeight = 610;

        private ChampionInfoEquipmentDisplay equipmentDisplay = new ChampionInfoEquipmentDisplay();
        private ChampionInfoBuyEquipmentDisplay buyEquipmentDisplay = new ChampionInfoBuyEquipmentDisplay();
        private ChampionInfoLevelEquipmentDisplay levelEquipmentDisplay = new ChampionInfoLevelEquipmentDisplay();
        private ChampionInfoEquipmentCollectionDisplay equipmentCollectionDisplay = new ChampionInfoEquipmentCollectionDisplay();

        /// <summary>
        /// Defaults to CurrentEquipment (value 0) until a D-pad press changes it; both gamepad
        /// element queries switch on it.
        /// </summary>
        private Sections currentSection;

        private int padding = 10;

        enum Sections
        {
            CurrentEquipment = 0,
            BuyEquipment = 1,
            LevelEquipment = 2,
            EquipmentCollection = 3
        }

        /// <summary>
        /// Shared empty result for a section value outside the enum, so no new array is built per
        /// call.
        /// </summary>
        private IGamepadElement[] noElement = new IGamepadElement[0];
        /// <summary>
        /// One outline instance, attached to whichever display a D-pad press selects.
        /// </summary>
        private OutlineEffect effect = new OutlineEffect();

        public ChampionInfoEquipmentPanel()
        {
            addChild(buyEquipmentDisplay);
            addChild(levelEquipmentDisplay);
            addChild(equipmentCollectionDisplay);
            addChild(equipmentDisplay);

            isGamepadTraversible = true;
            // Outline settings are applied only on console, where the current-equipment display is
            // outlined from the start.
            if (GameSettings.IsConsole)
            {
                effect.Color.Value = Color.white;
                effect.Passes.Value = 2;
                effect.AlphaCutoff.Value = 0.5f;
                equipmentDisplay.AddLiveEffect(effect);
            }
        }

        /// <summary>
        /// Only the buy and collection displays receive the closeDialog callback; the
        /// current-equipment and level displays get the hero instead.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, Action closeDialog)
        {
            equipmentDisplay.Init(controller, hero);
            buyEquipmentDisplay.Init(controller, closeDialog);
            levelEquipmentDisplay.Init(controller, hero);
            equipmentCollectionDisplay.Init(controller, closeDialog);
        }

        public void Layout(int width, int height)
        {
            // The current-equipment display sizes itself, so its Width is read only afterwards to
            // place the right column.
            equipmentDisplay.Layout();
            equipmentDisplay.X = padding;
            equipmentDisplay.Y = padding;

            buyEquipmentDisplay.Layout(220, 190);
            buyEquipmentDisplay.X = equipmentDisplay.X + equipmentDisplay.Width + padding;
            buyEquipmentDisplay.Y = equipmentDisplay.Y;

            levelEquipmentDisplay.Layout(220, 220);
            levelEquipmentDisplay.X = buyEquipmentDisplay.X;
            // The right column is stacked with the fixed heights passed to Layout (190, 220, 160),
            // not measured heights. Buy sits at Y 10, level at 10 + 190 + 10 = 210 and collection
            // at 210 + 220 + 10 = 440, ending at 600 inside the 610 base height.
            levelEquipmentDisplay.Y = buyEquipmentDisplay.Y + 190 + padding;

            equipmentCollectionDisplay.Layout(220, 160);
            equipmentCollectionDisplay.X = levelEquipmentDisplay.X;
            equipmentCollectionDisplay.Y = levelEquipmentDisplay.Y + 220 + padding;
        }

        /// <summary>
        /// Returns the gamepad elements of the current section only. The current-equipment display
        /// supplies its own list, and the other three are collected from their children through the
        /// gamepad manager.
        /// </summary>
        public IGamepadElement[] AllGamepadElements()
        {
            switch (currentSection)
            {
                case Sections.CurrentEquipment:
                    return equipmentDisplay.AllGamepadElements();
                case Sections.BuyEquipment:
                    return GamepadManager.Instance.GetAllChildrenElements(buyEquipmentDisplay).ToArray();
                case Sections.LevelEquipment:
                    return GamepadManager.Instance.GetAllChildrenElements(levelEquipmentDisplay).ToArray();
                case Sections.EquipmentCollection:
                    return GamepadManager.Instance.GetAllChildrenElements(equipmentCollectionDisplay).ToArray();
                default:
                    return noElement;
            }
        }

        /// <summary>
        /// For the three child-based sections this returns the first collected element, so each of
        /// those displays must expose at least one gamepad element. A section outside the enum
        /// gives null.
        /// </summary>
        public IGamepadElement DefaultGamepadElement()
        {
            switch (currentSection)
            {
                case Sections.CurrentEquipment:
                    return equipmentDisplay.DefaultGamepadElement();
                case Sections.BuyEquipment:
                    return GamepadManager.Instance.GetAllChildrenElements(buyEquipmentDisplay).ToArray()[0];
                case Sections.LevelEquipment:
                    return GamepadManager.Instance.GetAllChildrenElements(levelEquipmentDisplay).ToArray()[0];
                case Sections.EquipmentCollection:
                    return GamepadManager.Instance.GetAllChildrenElements(equipmentCollectionDisplay).ToArray()[0];
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reacts only to button-down presses. Each D-pad direction selects one section (left
        /// current, up buy, right level, down collection) and returns true so the press counts as
        /// handled. Pressing toward the section already selected, any other button or any other
        /// mode returns false.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.DPadLeft:
                        if (currentSection != Sections.CurrentEquipment)
                        {
                            currentSection = Sections.CurrentEquipment;
                            equipmentDisplay.AddLiveEffect(effect);
                            GamepadManager.Instance.RefreshOwner();
                            return true;
                        }
                        break;
                    case GamepadButton.DPadUp:
                        if (currentSection != Sections.BuyEquipment)
                        {
                            currentSection = Sections.BuyEquipment;
                            buyEquipmentDisplay.AddLiveEffect(effect);
                            GamepadManager.Instance.RefreshOwner();
                            return true;
                        }
                        break;
                    case GamepadButton.DPadRight:
                        if (currentSection != Sections.LevelEquipment)
                        {
                            currentSection = Sections.LevelEquipment;
                            levelEquipmentDisplay.AddLiveEffect(effect);
                            GamepadManager.Instance.RefreshOwner();
                            return true;
                        }
                        break;
                    case GamepadButton.DPadDown:
                        if (currentSection != Sections.EquipmentCollection)
                        {
                            currentSection = Sections.EquipmentCollection;
                            equipmentCollectionDisplay.AddLiveEffect(effect);
                            GamepadManager.Instance.RefreshOwner();
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
    }
}
