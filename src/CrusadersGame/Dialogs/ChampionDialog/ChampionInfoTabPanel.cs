/*
 * Hosts the champion dialog's four tabs (Status, Equipment, Biography and Upgrades), each pairing
 * a tab button with a content panel, and shows one panel at a time. Init records the hero and
 * reopens whichever tab was last active. Every switch goes through SetPanel, which removes the old
 * panel, inits and adds the new one, restyles the buttons through SetTabs and redoes the layout at
 * the base size. SetPanel, Layout and the gamepad handlers all read the activeTab field. On
 * consoles, bumper glyphs frame the tab row, ShiftSelectedTab steps between tabs, and button and
 * stick input is routed to the active panel.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.GameScreen.UIComponents;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoTabPanel : Drawable
    {
        /// <summary>
        /// ShiftSelectedTab steps through the tabs in this declaration order.
        /// </summary>
        enum TabType
        {
            Status,
            Equipment,
            Biography,
            Upgrades
        }

        /// <summary>
        /// Starts as Status, the first enum value, so the first Init opens the Status tab. It keeps
        /// its value across Init calls, so the dialog reopens on the last tab used.
        /// </summary>
        ChampionInfoTabPanel.TabType activeTab;
        const int tabWidth = 160;
        const int tabHeight = 30;

        CrusadersGameController controller;
        Hero hero;
        Action closeDialog;

        public const int BaseWidth = 900;
        public const int BaseHeight = 640;

        DrawableButton statusTab = new DrawableButton("UI_Tab", string.Empty);
        DrawableButton equipmentTab = new DrawableButton("UI_Tab", string.Empty);
        DrawableButton biographyTab = new DrawableButton("UI_Tab", string.Empty);
        DrawableButton upgradesTab = new DrawableButton("UI_Tab", string.Empty);

        DropShadowText statusTabText = new DropShadowText();
        DropShadowText equipmentTabText = new DropShadowText();
        DropShadowText biographyTabText = new DropShadowText();
        DropShadowText upgradesTabText = new DropShadowText();

        string tabFont = "Tiamat16";
        /// <summary>
        /// Tab buttons in display order; Layout places them left to right in this order.
        /// </summary>
        List<DrawableButton> tabs = new List<DrawableButton>();

        Drawable panelBG = new Drawable("ContainerBox2");
        ChampionInfoStatusPanel statusPanel = new ChampionInfoStatusPanel();
        ChampionInfoEquipmentPanel equipmentPanel = new ChampionInfoEquipmentPanel();
        ChampionInfoBiographyPanel biographyPanel = new ChampionInfoBiographyPanel();
        ChampionInfoUpgradesPanel upgradesPanel = new ChampionInfoUpgradesPanel();

        //Gamepad Support
        ConsoleButton leftTabButton = new ConsoleButton();
        ConsoleButton rightTabButton = new ConsoleButton();
        /// <summary>
        /// Shared empty result returned for tabs that have no gamepad elements.
        /// </summary>
        IGamepadElement[] noElements = new IGamepadElement[0];

        public ChampionInfoTabPanel()
        {
            this.addChild(this.panelBG);
            this.panelBG.NineRect = Drawable.DefaultNineRect;

            this.tabs.Add(this.statusTab);
            this.tabs.Add(this.equipmentTab);
            this.tabs.Add(this.biographyTab);
            this.tabs.Add(this.upgradesTab);

            foreach (DrawableButton tab in tabs)
            {
                tab.SetWidth(ChampionInfoTabPanel.tabWidth);
                tab.ConstrainText = true;
                tab.MatchTextSize = false;
                tab.ShowClickHighlight = false;
                tab.MinimumClickRegionSize = 80;
                this.addChild(tab);
            }

            this.statusTab.addChild(this.statusTabText);
            this.equipmentTab.addChild(this.equipmentTabText);
            this.biographyTab.addChild(this.biographyTabText);
            this.upgradesTab.addChild(this.upgradesTabText);

            // Each text area is 8 pixels narrower than a tab, and Layout insets it by 4 so the
            // text is centred.
            this.statusTabText.TextAreaWidth = this.equipmentTabText.TextAreaWidth = this.biographyTabText.TextAreaWidth = this.upgradesTabText.TextAreaWidth = ChampionInfoTabPanel.tabWidth - 8;

            this.statusTabText.SetText("Status", this.tabFont, "center", 1f);
            this.equipmentTabText.SetText("Equipment", this.tabFont, "center", 1f);
            this.biographyTabText.SetText("Biography", this.tabFont, "center", 1f);
            this.upgradesTabText.SetText("Upgrades", this.tabFont, "center", 1f);

            this.statusTab.OnClick = StatusTabClicked;
            this.equipmentTab.OnClick = EquipmentTabClicked;
            this.biographyTab.OnClick = BiographyTabClicked;
            this.upgradesTab.OnClick = UpgradesTabClicked;

            // Bumper glyphs exist only on consoles, and Layout makes room for them in the tab row.
            if(GameSettings.IsConsole)
            {
                leftTabButton.Init(new ConsoleButtonData(GamepadButton.LeftBump));
                rightTabButton.Init(new ConsoleButtonData(GamepadButton.RightBump));
                this.addChild(leftTabButton);
                this.addChild(rightTabButton);
            }
        }

        public void Init(CrusadersGameController controller, Hero hero, Action closeDialog)
        {
            // The controller and close callback are kept from the first Init only; later calls
            // just change the hero.
            if(this.controller == null)
            {
                this.controller = controller;
                this.closeDialog = closeDialog;
            }
            this.hero = hero;

            // Reopening the active tab re-inits its panel with the new hero. The Upgrades case
            // also catches any other value.
            switch (activeTab)
            {
                case TabType.Status:
                    StatusTabClicked();
                    break;
                case TabType.Equipment:
                    EquipmentTabClicked();
                    break;
                case TabType.Biography:
                    BiographyTabClicked();
                    break;
                case TabType.Upgrades:
                default:
                    UpgradesTabClicked();
                    break;
            }
        }

        /// <summary>
        /// Updates the shared activeTab and restyles the buttons. Every tab goes back to 30 pixels
        /// high and clickable, then the chosen one is raised to 35 and disabled, so clicking it
        /// again does nothing.
        /// </summary>
        void SetTabs(TabType type)
        {
            this.activeTab = type;
            DrawableButton activeTab = null;
            switch(type)
            {
                case TabType.Status:
                    activeTab = this.statusTab;
                    break;
                case TabType.Equipment:
                    activeTab = this.equipmentTab;
                    break;
                case TabType.Biography:
                    activeTab = this.biographyTab;
                    break;
                case TabType.Upgrades:
                    activeTab = this.upgradesTab;
                    break;
            }

            foreach (DrawableButton tab in tabs)
            {
                tab.SetHeight(tabHeight);
                tab.Enabled = true;
            }

            activeTab.SetHeight(35);
            activeTab.Enabled = false;
        }

        void SetPanel(TabType newTab)
        {
            // Reads activeTab before SetTabs updates it, so this removes the panel of the tab
            // being left. Calling SetTabs first would remove the new panel instead. Reselecting
            // the same tab removes its panel and adds it back.
            switch (this.activeTab)
            {
                case TabType.Status:
                    this.removeChild(this.statusPanel);
                    break;
                case TabType.Equipment:
                    this.removeChild(this.equipmentPanel);
                    break;
                case TabType.Biography:
                    this.removeChild(this.biographyPanel);
                    break;
                case TabType.Upgrades:
                    this.removeChild(this.upgradesPanel);
                    break;
            }

            switch (newTab)
            {
                case TabType.Status:
                    // Each panel is re-initialised on every switch, so it shows the current hero's
                    // data.
                    this.statusPanel.Init(this.controller, this.hero);
                    this.addChild(this.statusPanel);
                    break;
                case TabType.Equipment:
                    this.equipmentPanel.Init(this.controller, this.hero, this.closeDialog);
                    this.addChild(this.equipmentPanel);
                    break;
                case TabType.Biography:
                    this.biographyPanel.Init(this.controller, this.hero);
                    this.addChild(this.biographyPanel);
                    break;
                case TabType.Upgrades:
                    this.upgradesPanel.Init(this.controller, this.hero);
                    this.addChild(this.upgradesPanel);
                    break;
            }

            SetTabs(newTab);
            // Always lays out at the base 900 by 640 size, whatever size an earlier Layout call
            // used.
            Layout(BaseWidth, BaseHeight);

            if (GameSettings.IsConsole)
            {
                // The set of gamepad elements depends on the active tab, so the gamepad manager is
                // asked to refresh after each switch.
                GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
            }
        }
        void StatusTabClicked()
        {
            if (this.statusPanel == null) return;
            SetPanel(TabType.Status);
        }
        
        void EquipmentTabClicked()
        {
            if (this.equipmentPanel == null) return;
            SetPanel(TabType.Equipment);
        }
        void BiographyTabClicked()
        {
            if (this.biographyPanel == null) return;
            SetPanel(TabType.Biography);
        }
        void UpgradesTabClicked()
        {
            if (this.upgradesPanel == null) return;
            SetPanel(TabType.Upgrades);
        }

        public void ShiftSelectedTab(int i)
        {
            // Steps through TabType in declaration order and clamps at both ends instead of
            // wrapping. From Equipment (1), a shift of +1 opens Biography (2); from Upgrades (3),
            // a shift of +1 stays at 3 and just reopens Upgrades.
            List<TabType> tabTypes = Enum.GetValues(typeof(TabType)).Cast<TabType>().ToList();
            int currentIndex = tabTypes.IndexOf(this.activeTab);
            int newIndex = Math.Max(0, Math.Min(tabTypes.Count - 1, currentIndex + i));
            
            this.SetPanel(tabTypes[newIndex]);
        }

        public void Hide()
        {
            // Only the status panel is told to hide.
            this.statusPanel.Hide();
        }

        /// <summary>
        /// Lines the tabs up starting 20 pixels right of the background, with 10-pixel gaps, so
        /// with the background at X 0 they start at 20, 190, 360 and 530. The background and the
        /// active panel fill the area under the 30-pixel tab row: 900 by 610 at Y 30 for the base
        /// size. Only the active panel is laid out.
        /// </summary>
        public void Layout(int width, int height)
        {
            float x = panelBG.X + 20;
            float innerPadding = 10;

            foreach (DrawableButton tab in tabs)
            {
                tab.X = x;
                x += tab.Width + innerPadding;
            }
            // (160 - 152) / 2 gives each text an X of 4 inside its tab.
            this.upgradesTabText.X = this.biographyTabText.X = this.equipmentTabText.X = this.statusTabText.X = (ChampionInfoTabPanel.tabWidth - this.statusTabText.TextAreaWidth) / 2f;
            // Text is centred vertically within the 30-pixel tab height, not the 35 used by the
            // active tab.
            this.statusTabText.Y = (ChampionInfoTabPanel.tabHeight - this.statusTabText.TextHeight) / 2f;
            this.equipmentTabText.Y = (ChampionInfoTabPanel.tabHeight - this.equipmentTabText.TextHeight) / 2f;
            this.biographyTabText.Y = (ChampionInfoTabPanel.tabHeight - this.biographyTabText.TextHeight) / 2f;
            this.upgradesTabText.Y = (ChampionInfoTabPanel.tabHeight - this.upgradesTabText.TextHeight) / 2f;

            this.panelBG.Width = width;
            this.panelBG.Height = height - tabHeight;
            this.panelBG.Y = tabHeight;

            switch (this.activeTab)
            {
                case TabType.Status:
                    this.statusPanel.Layout(width, height - tabHeight);
                    this.statusPanel.Y = tabHeight;
                    break;
                case TabType.Equipment:
                    this.equipmentPanel.Layout(width, height - tabHeight);
                    this.equipmentPanel.Y = ChampionInfoTabPanel.tabHeight;
                    break;
                case TabType.Biography:
                    this.biographyPanel.Layout(width, height - tabHeight);
                    this.biographyPanel.Y = ChampionInfoTabPanel.tabHeight;
                    break;
                case TabType.Upgrades:
                    this.upgradesPanel.Layout(width, height - tabHeight);
                    this.upgradesPanel.Y = ChampionInfoTabPanel.tabHeight;
                    break;
            }

            // On consoles the tabs are placed again after the left bumper glyph, replacing the
            // positions set above, and the right bumper glyph follows the last tab.
            if (GameSettings.IsConsole)
            {
                x = panelBG.X + 20;
                this.leftTabButton.X = x;
                x += this.leftTabButton.Width + innerPadding;
                this.leftTabButton.Y = this.tabs[0].Y + (tabHeight - this.leftTabButton.Height) / 2f;

                foreach (DrawableButton tab in tabs)
                {
                    tab.X = x;
                    x += tab.Width + innerPadding;
                }

                this.rightTabButton.X = x;
                this.rightTabButton.Y = this.leftTabButton.Y;
            }
        }

        public IGamepadElement[] AllGamepadElements()
        {
            // Only the Equipment tab exposes gamepad elements; every other tab gets the shared
            // empty array.
            if(this.activeTab == TabType.Equipment)
            {
                return this.equipmentPanel.AllGamepadElements();
            }
            return noElements;
        }

        public IGamepadElement DefaultGamepadElement()
        {
            if (this.activeTab == TabType.Equipment)
            {
                return this.equipmentPanel.DefaultGamepadElement();
            }
            // There is no default element outside the Equipment tab.
            return null;
        }

        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // The equipment panel gets the first chance at every button, whichever tab is active.
            if(this.equipmentPanel.OnGamepadButton(button, mode))
            {
                return true;
            }
            if(mode == GamepadButtonMode.Down)
            {
                // X pressed down toggles abilities on Status or triggers the upgrades button on
                // Upgrades. It is reported as handled on every tab, while other buttons fall
                // through as unhandled.
                if(button == GamepadButton.X)
                {
                    if (this.activeTab == TabType.Status)
                    {
                        this.statusPanel.AbilityDisplay.AbililityToggleButtonClicked();
                    }
                    else if(this.activeTab == TabType.Upgrades)
                    {
                        this.upgradesPanel.ButtonPress();
                    }
                    return true;
                }
            }
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection direction = vector.GetDirectionFromVector();
            // A left push gives a positive delta and any other direction a negative one, scaled by
            // stick magnitude: a left push of 0.8 scrolls by 0.8, and a right push of 0.8 scrolls
            // by -0.8.
            float moveDelta = (direction == AxisDirection.Left ? 1 : -1) * vector.magnitude;
            // Only a held, horizontal push of either stick scrolls, and only on the Status and
            // Upgrades tabs; everything else returns false.
            if(mode == GamepadAxisMode.Sustain)
            {
                if (direction == AxisDirection.Left || direction == AxisDirection.Right)
                {
                    switch (axis)
                    {
                        case GamepadAxis.LeftStick:
                        case GamepadAxis.RightStick:
                            if (this.activeTab == TabType.Status)
                            {
                                this.statusPanel.AbilityDisplay.Scroller.ScrollWindow.ScrollByGamepad(moveDelta);
                                return true;
                            }
                            else if(this.activeTab == TabType.Upgrades)
                            {
                                this.upgradesPanel.Scroller.ScrollWindow.ScrollByGamepad(moveDelta);
                                return true;
                            }
                            break;
                    }
                }
            }
            return false;
        }
    }
}
