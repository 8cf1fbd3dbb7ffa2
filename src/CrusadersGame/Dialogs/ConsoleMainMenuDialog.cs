/*
 * A full-screen menu for gamepad play: a logo with a column of buttons on the left, a vertical
 * divider, and a content area on the right that holds one panel at a time. Show stores the
 * controller, blurs the game screen, initialises the news and settings panels from controller
 * data, puts the news panel in the content area, lays everything out and opens the dialog. Hide
 * lifts the blur and clears IsOpen only after the hide finishes. Button clicks go through
 * ShowPanel, which swaps the content panel and sets currentMode. currentMode then decides which
 * gamepad elements are exposed, which panel gets button and axis input first, and what B does.
 */
using UnityEngine;
using System.Collections.Generic;

using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using UnityGameEngine.Core;


using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using CrusadersGame.Dialogs.News;

using CrusadersGame.GameScreen;

using System.Linq;
using CrusadersGame.Dialogs.Settings;

namespace CrusadersGame.Dialogs {
	class ConsoleMainMenuDialog : Dialog {

        /// <summary>
        /// Static so other code can tell whether the menu is up; set in Show and cleared only in
        /// the hide-finished callback.
        /// </summary>
        public static bool IsOpen = false;

        protected Drawable logo = new Drawable("GameMenuLogo");

        protected HoverButton resume = new HoverButton("RESUME", "Tiamat20");
        protected HoverButton news = new HoverButton("NEWS", "Tiamat20");
        protected HoverButton changelog = new HoverButton("CHANGELOG", "Tiamat20");
        protected HoverButton settings = new HoverButton("SETTINGS", "Tiamat20");
        protected HoverButton newsLetter = new HoverButton("NEWSLETTER", "Tiamat20");
        protected HoverButton credits = new HoverButton("CREDITS", "Tiamat20");
        protected HoverButton support = new HoverButton("SUPPORT", "Tiamat20");

        protected Drawable versionNumber = new Drawable();

        /// <summary>
        /// List order is both the top-to-bottom order used in Layout and the gamepad element order;
        /// index 0 is the default selection on the main menu.
        /// </summary>
        protected List<HoverButton> buttons;
        
        /// <summary>
        /// The panels are built once in the constructor and reused; at most one of them is a child
        /// of showPanel at a time.
        /// </summary>
        private NewsPanel newsPanel = null;
        private ChangelogList changelogPanel = null;
        private SettingsPanel settingsPanel = null;

        private NewsletterPanel newsletterPanel = null;

        private CreditsPanel creditsPanel = null;

        /// <summary>
        /// Black box covering the whole dialog at 40% alpha, inserted only while a sub-panel is
        /// showing.
        /// </summary>
        Drawable menuBlocker = new Drawable();

        /// <summary>
        /// Drives panel choice, gamepad element lists and B/Start handling; MainMenu means the news
        /// panel (or nothing) fills the content area.
        /// </summary>
        Mode currentMode = Mode.MainMenu;

        Drawable verticalLine = new Drawable("LineFadeVertical");

        /// <summary>
        /// Container for the active panel; its children are cleared on every mode change, and panel
        /// positions in Layout are relative to it.
        /// </summary>
        Drawable showPanel = new Drawable();

        /// <summary>
        /// Null until Show is called, and Show accepts null, so every use is guarded.
        /// </summary>
        CrusadersGameController controller;

        /// <summary>
        /// Gap in pixels at the 1920-wide reference size; Layout multiplies it by width /
        /// BaseWidth.
        /// </summary>
        int logoPadding = 50;

        public enum Mode
        {
            MainMenu,
            Changelog,
            Settings,
            Newsletter,
            Credits,
            Support
        }

        /// <summary>
        /// Last size passed to Layout(int, int), reused by the parameterless Layout.
        /// </summary>
        int width, height;

        int BaseWidth = 1920;

		/// <summary>
		/// Children are added in draw order: logo, buttons, version text, content area, divider.
		/// The panels are created here but attached only on demand by Show or ShowPanel.
		/// </summary>
		public ConsoleMainMenuDialog(Drawable parentClip) : base(parentClip) {

            BlockerInfo.BlockerColor = new Color(0f, 0, 0, 0.8f);

            buttons = new List<HoverButton>{ resume, changelog, settings, newsLetter, credits, support };
            // Every button in the list gets the same highlight look.
            foreach (HoverButton b in buttons) b.SetHighlightColors("FancyInnerContainerBox", Color.red, Color.white);

            // Resume takes the same path as pressing B on the main menu.
            resume.OnClick = Resume;
            changelog.OnClick = ShowChangelog;
            settings.OnClick = ShowSettings;
            newsLetter.OnClick = ShowNewsLetter;
            credits.OnClick = ShowCredits;
            support.OnClick = ShowSupport;

            addChild(logo);
            buttons.ForEach(b => addChild(b));
            addChild(versionNumber);

            menuBlocker.Alpha = 0.4f;

            addChild(showPanel);
            addChild(verticalLine);
            // Nine-slice rect so the divider can be stretched to the height Layout gives it.
            verticalLine.NineRect = Drawable.DefaultNineRect;



            newsPanel = new NewsPanel();
            changelogPanel = new ChangelogList();

            settingsPanel = new SettingsPanel(controller);

            newsletterPanel = new NewsletterPanel();
            // Hands the newsletter panel this dialog's Layout method.
            newsletterPanel.ParentLayout = Layout;

            creditsPanel = new CreditsPanel();


        }

        public void Show(CrusadersGameController controller)
        {
            IsOpen = true;

            this.controller = controller;

            if (controller != null) {
                controller.GameScreen.BlurGameScreen(true);
            }

            // Text is set before Layout below, so the version label's width is known when it is
            // centred under the logo.
            versionNumber.SetText("v0." + GameSettings.MobileClientVersion, "Verdana9");

            // With a null controller the news and settings panels are not initialised from user or
            // campaign data.
            if (controller != null) {
                newsPanel.Init(controller.UserData);
                settingsPanel.Init(controller.ActiveCampaignData);
            }

            // The news panel is what the content area shows in MainMenu mode.
            showPanel.addChild(newsPanel);

            Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

            ShowDialog();
        }

        public override void Hide(bool instant = false) {

            // Assigned on every Hide so the unblur and IsOpen reset run when the hide completes,
            // for both instant and animated hides.
            OnHideFinish = () => {
                if (controller != null) {
                    controller.GameScreen.BlurGameScreen(false);
                }
                IsOpen = false;
            };

            base.Hide(instant);
        }

        void Layout() {
            Layout(width, height);
        }

        /// <summary>
        /// Positions are scaled only through logoPadding; button and panel sizes come from their
        /// own Layout calls. Example at 1280x720: scale = 1280 / 1920 ≈ 0.667, so logo.X =
        /// UnsafeSpaceSide + 33.3. With a logo 100 high, logo.Y = (720 / 3 - 100) / 2 = 70, then
        /// raised to UnsafeSpaceEnd if that is larger.
        /// </summary>
        public void Layout(int width, int height) {

            this.width = width;
            this.height = height;

            this.DialogWidth = width;
            this.DialogHeight = height;

            var scale = (float)width / BaseWidth;

            logo.X = GameSettings.UnsafeSpaceSide + logoPadding * scale;
            logo.Y = ((height / 3) - logo.Height) / 2;

            if (logo.Y < GameSettings.UnsafeSpaceEnd) {
                logo.Y = GameSettings.UnsafeSpaceEnd;
            }

            // Buttons start 50 px below the logo and are stacked with a 10 px gap. With 35-high
            // buttons each one is placed 45 px below the previous one, centred under the logo.
            var buttonY = (int)(logo.Y + logo.Height + 50);
            for (int i = 0; i < buttons.Count; i++) {
                var button = buttons[i];
                button.Layout(175, 35);
                button.X = logo.X + (logo.Width - button.Width) / 2;
                button.Y = buttonY;

                buttonY = (int) (button.Y + button.Height + 10);
            }

            versionNumber.X = logo.X + (logo.Width - versionNumber.Width) / 2;
            // Bottom-aligned inside the lower safe margin, using the text height rather than the
            // drawable height.
            versionNumber.Y = height - GameSettings.UnsafeSpaceEnd - versionNumber.TextHeight;

            // The blocker is resized on every layout so it always covers the full dialog size.
            menuBlocker.GetSprite().SetAsBox(width, height, Color.black, Color.black);

            verticalLine.X = logo.X + logo.Width + logoPadding * scale;
            verticalLine.Y = GameSettings.UnsafeSpaceEnd;
            // The divider spans the screen between the top and bottom safe margins.
            verticalLine.Height = height - 2 * GameSettings.UnsafeSpaceEnd;

            showPanel.X = verticalLine.X + verticalLine.Width + logoPadding * scale;
            showPanel.Y = GameSettings.UnsafeSpaceEnd;
            // The content area runs from just right of the divider to the right safe margin. Its
            // size is passed to the panels that take one.
            var showPanelWidth = width - showPanel.X - GameSettings.UnsafeSpaceSide;
            var showPanelHeight = height - 2 * GameSettings.UnsafeSpaceEnd;

            newsPanel.Layout();
            // News and settings are centred in both directions within the content area; changelog
            // and credits are centred horizontally and pinned to the top.
            newsPanel.X = (showPanelWidth - newsPanel.Width) / 2;
            newsPanel.Y = (showPanelHeight - newsPanel.Height) / 2;

            changelogPanel.Layout((int) showPanelWidth, (int) showPanelHeight);
            changelogPanel.X = (showPanelWidth - changelogPanel.Width) / 2;
            changelogPanel.Y = 0;

            settingsPanel.Layout((int) showPanelWidth, (int) showPanelHeight);
            settingsPanel.X = (showPanelWidth - settingsPanel.Width) / 2;
            settingsPanel.Y = (showPanelHeight- settingsPanel.Height) / 2;

            // The newsletter panel is centred using its current size without a Layout call here.
            newsletterPanel.X = (showPanelWidth - newsletterPanel.Width) / 2;
            newsletterPanel.Y = (showPanelHeight - newsletterPanel.Height) / 2;

            creditsPanel.Layout((int) showPanelWidth, (int) showPanelHeight);
            creditsPanel.X = (showPanelWidth - creditsPanel.Width) / 2;
            creditsPanel.Y = 0;
        }

        public override void ResolutionChanged(int width, int height) {
            Layout(width, height);
        }

        void Resume() {
            OnGamepadOwnerButton(GamepadButton.B, GamepadButtonMode.Down);
        }

        void ShowChangelog() {
            ShowPanel(Mode.Changelog);
        }

        void ShowSettings() {
            ShowPanel(Mode.Settings);
        }

        void ShowNewsLetter() {
            ShowPanel(Mode.Newsletter);
        }

        void ShowCredits() {
            ShowPanel(Mode.Credits);
        }

        /// <summary>
        /// Only asks for confirmation and opens the support URL when the player chooses Ok;
        /// currentMode and the content area are left unchanged.
        /// </summary>
        void ShowSupport() {
            GameDialogs.Instance.ShowPrettyMessageBox("Support will open a new browser tab", "Ok", "Cancel", ok => {
                if (ok) {
                    Application.OpenURL(GameSettings.SupportLinkURL);
                }
            }, overLayer: true);
        }

        /// <summary>
        /// Gamepad selection captured when leaving the main menu, restored when ShowPanel returns
        /// to MainMenu.
        /// </summary>
        IGamepadElement savedElement;
        
        void ShowPanel(Mode nextMode) {

            // Saved only when leaving MainMenu, so moving from one sub-panel to another keeps the
            // original menu button for the return trip.
            if(currentMode == Mode.MainMenu) {
                savedElement = GamepadManager.Instance.SelectedElement;
            }

            showPanel.RemoveAllChildren();

            currentMode = nextMode;

            // Runs after currentMode is updated, so anything it reads from this dialog's gamepad
            // overrides reflects the new mode.
            GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);

            switch (currentMode) {
                case Mode.MainMenu:
                    showPanel.addChild(newsPanel);
                    GamepadManager.Instance.SelectElement(savedElement);

                    break;
                case Mode.Changelog:

                    showPanel.addChild(changelogPanel);
                    break;
                case Mode.Credits:
                    // Credits are started before being attached; OnGamepadOwnerButton stops them
                    // when B leaves the panel.
                    creditsPanel.Start();
                    showPanel.addChild(creditsPanel);

                    break;
                case Mode.Newsletter:
                    // The newsletter panel is re-initialised every time it is opened.
                    newsletterPanel.Init();
                    showPanel.addChild(newsletterPanel);

                    break;
                case Mode.Settings:
                    showPanel.addChild(settingsPanel);

                    break;

                // Support mode attaches nothing, so the content area stays empty.
                case Mode.Support:
                    break;
            }

            

            if(currentMode == Mode.MainMenu) {
                removeChild(menuBlocker);
            } else {
                // Inserted at the content area's child index, below the content area but above the
                // logo, buttons and version text that were added earlier, so the left menu is
                // dimmed while a panel is open.
                addChildAt(menuBlocker, getChildIndex(showPanel));
            }
        }

        /// <summary>
        /// Shared empty result for modes with no selectable elements (Changelog, Credits, Support),
        /// so no array is allocated on each call.
        /// </summary>
        IGamepadElement[] noElements = new IGamepadElement[0]; 

        public override IGamepadElement[] GetAllGamepadElements() {
            switch (currentMode) {
                case Mode.MainMenu:
                    return buttons.ToArray();
                case Mode.Newsletter:
                    var children = GamepadManager.Instance.GetAllChildrenElements(newsletterPanel);
                    return children.ToArray();
                case Mode.Settings:
                    children = GamepadManager.Instance.GetAllChildrenElements(settingsPanel);
                    return children.ToArray();
            }
            return noElements;
        }

        /// <summary>
        /// Returns the first menu button, or the first element found in the newsletter or settings
        /// panel, or null when there is none.
        /// </summary>
        public override IGamepadElement GetDefaultGamepadElement() {
            switch (currentMode) {
                case Mode.MainMenu:
                    return buttons[0];

                case Mode.Newsletter:
                    var children = GamepadManager.Instance.GetAllChildrenElements(newsletterPanel);
                    return children.Count() > 0 ? children.ToList()[0] : null;

                case Mode.Settings:
                    children = GamepadManager.Instance.GetAllChildrenElements(settingsPanel);
                    return children.Count() > 0 ? children.ToList()[0] : null;
            }

            return null;
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode) {

            // The news and newsletter panels get the first chance at a button; if one of them
            // handles it, nothing below runs.
            switch (currentMode) {
                case Mode.MainMenu:
                    if (newsPanel.OnGamepadButton(button, mode)) return true;
                    break;
                case Mode.Newsletter:
                    if (newsletterPanel.OnGamepadButton(button, mode)) return true;
                    break;
                default:
                    break;
            }

            if (button == GamepadButton.B && mode == GamepadButtonMode.Down) {
                switch (this.currentMode) {

                    // On the main menu, B clears the content area and then falls through to the
                    // base handler instead of returning.
                    case Mode.MainMenu:

                        showPanel.RemoveAllChildren();
                        break;

                    // From any sub-panel, B stops credits if they are attached, returns to the
                    // main menu and consumes the button.
                    default:
                        if (creditsPanel.HasParent) {
                            creditsPanel.Stop();
                        }

                        ShowPanel(Mode.MainMenu);

                        return true;
                }
            }

            // Start, in any button mode, acts as two B presses. From a sub-panel the first press
            // returns to the main menu and the second clears the content area and reaches the base
            // handler.
            if(button == GamepadButton.Start) {
                OnGamepadOwnerButton(GamepadButton.B, GamepadButtonMode.Down);
                OnGamepadOwnerButton(GamepadButton.B, GamepadButtonMode.Down);
                return true;
            }



            return base.OnGamepadOwnerButton(button, mode);
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
            // Only the changelog panel takes axis input, and only while it is shown; everything
            // else goes to the base handler.
            switch (currentMode) {
                case Mode.Changelog:
                    if (changelogPanel.OnGamepadAxis(axis, mode, vector)) return true;
                    break;
                default:

                    break;
            }
            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
