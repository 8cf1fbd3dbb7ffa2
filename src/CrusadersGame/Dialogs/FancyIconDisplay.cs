/*
 * A framed dialog with an icon seated in a holder above its top edge, a centered title,
 * sub-description and description, an optional embedded graphic, an optional immediate-mode text
 * field, and up to three mouse buttons plus a console button row tied to gamepad buttons. Callers
 * fill it through Init, SetTexts and the button setters, then call Layout, which derives the
 * dialog size from the measured text and the attached children and stacks them top to bottom. A
 * button row or the text field counts only if that child has a parent, so attach or detach before
 * laying out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    public class FancyIconDisplay : Drawable
    {
        /// <summary>
        /// Invoked by Clicked when the background or icon holder is pressed; it stays null until
        /// Init supplies one, and while null clicks do nothing.
        /// </summary>
        private System.Action OnClick;

        /// <summary>
        /// Optional graphic placed between the sub-description and the description; Layout reserves
        /// its MaxHeight plus padding, and Init detaches and clears it.
        /// </summary>
        public UniformScaledGraphic Content;

        /// <summary>
        /// Guards AddTextField and RemoveTextField so the GUI callback is registered at most once,
        /// and tells Layout to reserve room for the field.
        /// </summary>
        private bool hasTextField;

        private Drawable background = new Drawable("ContainerBox2");

        private Drawable iconHolder = new Drawable("AchievementNotificationIconHolder");
        /// <summary>
        /// Fixed 50 by 50 area whose graphic is set by ID in Init and repositioned once it has
        /// loaded.
        /// </summary>
        private UniformScaledGraphic icon = new UniformScaledGraphic(50, 50);
        private Drawable borderFlareLeft = new Drawable("Achievement_Flair");
        private Drawable borderFlareRight = new Drawable("Achievement_Flair");

        /// <summary>
        /// Size computed by the last Layout call and returned by GetWidth and GetHeight; both are
        /// zero before the first Layout.
        /// </summary>
        private int dialogWidth;
        private int dialogHeight;

        private Drawable titleText = new Drawable();
        private Drawable subDescription = new Drawable();
        private Drawable descriptionText = new Drawable();

        private Drawable textFieldHolder = new Drawable("QuestBar_QuestProgressBorder");

        /// <summary>
        /// Mouse buttons; which of them are attached depends on the count passed to SetButtons, and
        /// Layout positions only the attached ones.
        /// </summary>
        private DrawableButton bottomLeftButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        private DrawableButton bottomMiddleButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        private DrawableButton bottomRightButton = new DrawableButton("Button_SimpleGreen", string.Empty);

        /// <summary>
        /// Gamepad counterparts, laid out only on console; their presses are dispatched through
        /// consoleButtonActions rather than click handlers.
        /// </summary>
        private ConsoleButton consoleBottomLeftButton = new ConsoleButton();
        private ConsoleButton consoleBottomMiddleButton = new ConsoleButton();
        private ConsoleButton consoleBottomRightButton = new ConsoleButton();

        /// <summary>
        /// Fonts used whenever text is set; the console branch of the constructor enlarges them and
        /// SetFonts replaces them.
        /// </summary>
        private string titleFont = "Tiamat16";
        private string subDescriptionFont = "Tiamat10";
        private string descriptionFont = "Tiamat10";

        /// <summary>
        /// Maps each gamepad button named in SetConsoleButtons to its action; rebuilt on every
        /// SetConsoleButtons call.
        /// </summary>
        private Dictionary<GamepadButton, System.Action> consoleButtonActions = new Dictionary<GamepadButton, Action>();

        /// <summary>
        /// Holds the field's contents between GUI passes; OnGUI both reads and overwrites it.
        /// </summary>
        private string textFieldText = string.Empty;

        /// <summary>
        /// Reused each GUI pass to hold the text field's screen rectangle.
        /// </summary>
        private Rect textfieldRect = new Rect();

        public FancyIconDisplay()
        {
            background.NineRect = Drawable.DefaultNineRect;

            titleText.Tint = new Color(1, .8117647f, .023529412f); //FFCF06
            descriptionText.Tint = new Color(1, .666666667f, 0);   //FFAA00

            // Presses on the frame or on the icon holder both route to Clicked, so the whole card
            // acts as one clickable area.
            background.Events.MouseDown += Clicked;
            iconHolder.Events.MouseDown += Clicked;

            icon.OnGraphicLoaded += AchievementIcon_OnGraphicLoaded;

            textFieldHolder.NineRect = Drawable.DefaultNineRect;
            textFieldHolder.Height = 26;

            icon.MouseEnabled = false;
            icon.MouseChildren = false;

            titleText.MouseEnabled = false;
            descriptionText.MouseEnabled = false;

            // Mirrors the left flare horizontally so the two copies of the same graphic face
            // opposite ways.
            borderFlareLeft.ScaleX *= -1;

            // Gives all three texts a 290-wide wrap area; with the default padding of 10 on each
            // side, Layout with no width then yields a 310-wide dialog.
            SetTextAreaWidths(290);

            addChild(background);
            addChild(iconHolder);
            addChild(titleText);
            addChild(subDescription);
            addChild(descriptionText);
            addChild(icon);
            addChild(borderFlareLeft);
            addChild(borderFlareRight);

            // The larger console fonts are assigned after the constructor's text setup, so they
            // apply from the next SetTexts or SetFonts.
            if (GameSettings.IsConsole)
            {
                isGamepadTraversible = true;
                titleFont = "Tiamat22";
                subDescriptionFont = "Tiamat16";
                descriptionFont = "Tiamat16";
            }
        }

        /// <summary>
        /// Runs when the icon's graphic has loaded, placing it against the holder's current
        /// position.
        /// </summary>
        void AchievementIcon_OnGraphicLoaded(Drawable obj)
        {
            LayoutIcon();
        }

        /// <summary>
        /// Changes only the tints; the constructor sets defaults for the title and description
        /// only.
        /// </summary>
        public void SetColors(Color title, Color subDescription, Color description)
        {
            titleText.Tint = title;
            descriptionText.Tint = description;
            this.subDescription.Tint = subDescription;
        }

        /// <summary>
        /// Stores the new fonts and re-sets each text with its current contents so they apply at
        /// once; call Layout afterwards because text heights can change.
        /// </summary>
        public void SetFonts(string titleFont, string subDescriptionFont, string descriptionFont)
        {
            this.titleFont = titleFont;
            this.subDescriptionFont = subDescriptionFont;
            this.descriptionFont = descriptionFont;

            SetTexts(titleText.GetText(), subDescription.GetText(), descriptionText.GetText());
        }

        /// <summary>
        /// Each text is centered within its TextAreaWidth; nothing is relaid out here.
        /// </summary>
        public void SetTexts(string title, string subDescription, string description)
        {
            titleText.SetText(title, titleFont, "center");
            this.subDescription.SetText(subDescription, subDescriptionFont, "center");
            descriptionText.SetText(description, descriptionFont, "center");
        }

        public void SetDescription(string description)
        {
            descriptionText.SetText(description, descriptionFont, "center");
        }

        public void SetSubDescription(string subDescription)
        {
            this.subDescription.SetText(subDescription, subDescriptionFont, "center");
        }

        /// <summary>
        /// Resets the dialog for new content: replaces the click callback (null disables clicking),
        /// detaches any embedded Content, sets all three texts and sets the icon by ID. Buttons and
        /// the text field are left as they were, and Layout must still be called.
        /// </summary>
        public void Init(int iconID, string title, string subDescription = "", string description = "", System.Action OnClick = null)
        {
            this.OnClick = OnClick;

            if (this.Content != null)
            {
                this.Content.RemoveFromParent();
                this.Content = null;
            }

            this.SetTexts(title, subDescription, description);

            icon.SetGraphicByID(iconID);
        }

        /// <summary>
        /// Swaps the mouse handlers for no-ops while leaving the buttons shown; gamepad actions in
        /// consoleButtonActions are unaffected.
        /// </summary>
        public void DisableButtons()
        {
            bottomLeftButton.OnClick = () => { };
            bottomMiddleButton.OnClick = () => { };
            bottomRightButton.OnClick = () => { };
        }

        /// <summary>
        /// Parallel lists: buttons[i] is a label and buttonActions[i] its action. One entry goes to
        /// the middle button, two to left and right, three to left, middle and right in order.
        /// </summary>
        public void SetButtons(List<string> buttons, List<Action> buttonActions)
        {
            // Detaching all three first keeps buttons from an earlier call from lingering; every
            // early return below therefore leaves no mouse buttons shown.
            bottomLeftButton.RemoveFromParent();
            bottomMiddleButton.RemoveFromParent();
            bottomRightButton.RemoveFromParent();

            // An empty list returns before Layout, so the stored size keeps any earlier button row
            // until the next Layout.
            if (buttons.Count == 0)
            {
                return;
            }
            if (buttons.Count != buttonActions.Count)
            {
                Debug.LogError("Buttons and actions aren't the same size when they should be.");
                return;
            }

            if (buttons.Count == 1)
            {
                addChild(bottomMiddleButton);
                bottomMiddleButton.SetButtonText(buttons[0], "Tiamat14");
                // The handlers index the caller's list when clicked, so its contents are read at
                // click time rather than copied here.
                bottomMiddleButton.OnClick = () => { buttonActions[0](); };
            }
            else if (buttons.Count == 2)
            {
                addChild(bottomLeftButton);
                addChild(bottomRightButton);
                bottomLeftButton.SetButtonText(buttons[0], "Tiamat14");
                bottomRightButton.SetButtonText(buttons[1], "Tiamat14");
                bottomLeftButton.OnClick = () => { buttonActions[0](); };
                bottomRightButton.OnClick = () => { buttonActions[1](); };
            }
            else if (buttons.Count == 3)
            {
                addChild(bottomLeftButton);
                addChild(bottomMiddleButton);
                addChild(bottomRightButton);
                bottomLeftButton.SetButtonText(buttons[0], "Tiamat14");
                bottomMiddleButton.SetButtonText(buttons[1], "Tiamat14");
                bottomRightButton.SetButtonText(buttons[2], "Tiamat14");
                bottomLeftButton.OnClick = () => { buttonActions[0](); };
                bottomMiddleButton.OnClick = () => { buttonActions[1](); };
                bottomRightButton.OnClick = () => { buttonActions[2](); };
            }
            else
            {
                Debug.LogError("Too many buttons for the fancy icon display! :(");
                return;
            }

            Layout();
        }

        /// <summary>
        /// Same mapping as SetButtons, with consoleButton[i] naming the gamepad button that fires
        /// buttonActions[i]; consoleButton needs at least as many entries as buttons. Each label is
        /// prefixed with "$" before going into ConsoleButtonData.
        /// </summary>
        public void SetConsoleButtons(List<string> buttons, List<Action> buttonActions, List<GamepadButton> consoleButton)
        {
            consoleBottomLeftButton.RemoveFromParent();
            consoleBottomMiddleButton.RemoveFromParent();
            consoleBottomRightButton.RemoveFromParent();

            // Clearing first means that after an empty or rejected call no gamepad press finds an
            // action.
            consoleButtonActions.Clear();

            if (buttons.Count == 0)
            {
                return;
            }
            if (buttons.Count != buttonActions.Count)
            {
                Debug.LogError("Buttons and actions aren't the same size when they should be.");
                return;
            }

            if (buttons.Count == 1)
            {
                addChild(consoleBottomMiddleButton);
                consoleBottomMiddleButton.Init(new ConsoleButtonData(consoleButton[0], "$" + buttons[0], "Tiamat14"));
                // Indexer assignment means a gamepad button listed twice keeps only its last
                // action.
                consoleButtonActions[consoleButton[0]] = buttonActions[0];
            }
            else if (buttons.Count == 2)
            {
                addChild(consoleBottomLeftButton);
                addChild(consoleBottomRightButton);
                consoleBottomLeftButton.Init(new ConsoleButtonData(consoleButton[0], "$" + buttons[0], "Tiamat14"));
                consoleBottomRightButton.Init(new ConsoleButtonData(consoleButton[1], "$" + buttons[1], "Tiamat14"));
                consoleButtonActions[consoleButton[0]] = buttonActions[0];
                consoleButtonActions[consoleButton[1]] = buttonActions[1];
            }
            else if (buttons.Count == 3)
            {
                addChild(consoleBottomLeftButton);
                addChild(consoleBottomMiddleButton);
                addChild(consoleBottomRightButton);
                consoleBottomLeftButton.Init(new ConsoleButtonData(consoleButton[0], "$" + buttons[0], "Tiamat14"));
                consoleBottomMiddleButton.Init(new ConsoleButtonData(consoleButton[1], "$" + buttons[1], "Tiamat14"));
                consoleBottomRightButton.Init(new ConsoleButtonData(consoleButton[2], "$" + buttons[2], "Tiamat14"));
                consoleButtonActions[consoleButton[0]] = buttonActions[0];
                consoleButtonActions[consoleButton[1]] = buttonActions[1];
                consoleButtonActions[consoleButton[2]] = buttonActions[2];
            }
            else
            {
                Debug.LogError("Too many buttons for the fancy icon display! :(");
                return;
            }

            Layout();
        }

        /// <summary>
        /// Mouse-down handler for the background and icon holder; the Drawable argument is not
        /// used.
        /// </summary>
        public void Clicked(Drawable d)
        {
            if (OnClick != null)
            {
                OnClick();
            }
        }

        public int GetHeight()
        {
            return this.dialogHeight;
        }

        public int GetWidth()
        {
            return this.dialogWidth;
        }

        /// <summary>
        /// Attaches the holder graphic and registers OnGUI with the GUI manager so Unity's
        /// immediate-mode GUI draws the field each pass; call Layout afterwards to place the holder
        /// and grow the dialog.
        /// </summary>
        public void AddTextField()
        {
            if (hasTextField)
            {
                return;
            }

            GUIManager.Instance.Add(this, OnGUI);

            hasTextField = true;

            addChild(textFieldHolder);
        }

        /// <summary>
        /// Undoes AddTextField; the last entered text stays in textFieldText.
        /// </summary>
        public void RemoveTextField()
        {
            if (!hasTextField)
            {
                return;
            }

            GUIManager.Instance.Remove(this);
            textFieldHolder.RemoveFromParent();

            hasTextField = false;
        }

        public string GetTextFromTextField()
        {
            return textFieldText;
        }

        public void SetTextFieldText(string text)
        {
            textFieldText = text;
        }

        /// <summary>
        /// Clears the skin's text field backgrounds in every state so the holder graphic shows
        /// behind the field.
        /// </summary>
        private void OnGUI()
        {
            GUI.skin.textField.normal.background = null;
            GUI.skin.textField.active.background = null;
            GUI.skin.textField.onHover.background = null;
            GUI.skin.textField.hover.background = null;
            GUI.skin.textField.onFocused.background = null;
            GUI.skin.textField.focused.background = null;

            // Holder coordinates are in stage units and GUI rectangles in screen pixels, so
            // position and width are multiplied by the camera scale after insetting 3 across and 2
            // down. Example: scale 2, holder at (10, 200) and 290 wide gives x 26, y 404, width
            // 568.
            float stageScale = UnityGameEngine.Core.EngineSettings.Default2DCamera.scale;

            GUI.SetNextControlName("Newsletter email input");
            textfieldRect.Set(
               stageScale * (textFieldHolder.ScreenX + 3),
               stageScale * (textFieldHolder.ScreenY + 2),
               stageScale * (textFieldHolder.Width - 6),
               textFieldHolder.Height - 4);

            // GUI.TextField returns the edited string, so assigning it back is what keeps typed
            // characters.
            textFieldText = GUI.TextField(textfieldRect, textFieldText);
        }

        /// <summary>
        /// Setting TextAreaWidth alone does not rewrap, so each text is re-set with its own current
        /// text and font to reflow at the new width.
        /// </summary>
        private void SetTextAreaWidths(int width)
        {
            titleText.TextAreaWidth = width;
            subDescription.TextAreaWidth = width;
            descriptionText.TextAreaWidth = width;

            titleText.SetText(titleText.GetText(), titleText.GetFont(), "center");
            subDescription.SetText(subDescription.GetText(), subDescription.GetFont(), "center");
            descriptionText.SetText(descriptionText.GetText(), descriptionText.GetFont(), "center");

        }

        /// <summary>
        /// Sizes the dialog and positions every child. A width of -1 keeps the current text area
        /// width and adds the padding on both sides; any other width resizes the text areas to
        /// width minus twice the padding. Height is always computed from the content.
        /// </summary>
        public void Layout(int width = -1, int height = -1, int textPadding = -1)
        {
            if (textPadding == -1)
            {
                textPadding = 10;
            }

            if (width == -1)
            {
                width = (int)(textPadding + titleText.TextAreaWidth + textPadding);
            }
            else
            {
                SetTextAreaWidths(width - textPadding * 2);
            }

            // Sums a 20 top margin, the three text heights and 10, then the field plus 5, one
            // button row, Content plus 10, and a final 10. Example: texts 20, 14 and 28 give 92; a
            // 26-high field adds 31, a 40-high row adds 40, making 163, and the last 10 gives 173.
            height = (int)(20 + titleText.TextHeight + subDescription.TextHeight + descriptionText.TextHeight + 10);

            height += hasTextField ? (int)textFieldHolder.Height + 5: 0;
            // Checking middle or left suffices because every button count attaches one of them;
            // the middle button's height stands in for the row.
            height += bottomMiddleButton.HasParent || bottomLeftButton.HasParent ? (int)(bottomMiddleButton.Height) : 0;

            if (GameSettings.IsConsole)
            {
                if (consoleBottomMiddleButton.HasParent)
                {
                    height += (int)consoleBottomMiddleButton.Height;
                }
                else if (consoleBottomLeftButton.HasParent)
                {
                    height += (int)consoleBottomLeftButton.Height;
                }
            }

            height += Content != null ? Content.MaxHeight + 10 : 0;

            height += 10;

            dialogWidth = width;
            dialogHeight = height;

            background.Width = width;
            background.Height = height;

            // Centers the holder across the width, 2 left of true center, and 47 above this
            // display's top so it overlaps the frame; the title then starts at the holder's
            // bottom.
            iconHolder.X = (width - iconHolder.Width) / 2.0f - 2;
            iconHolder.Y = -35 - 12;

            LayoutIcon();

            titleText.X = textPadding + 1;
            titleText.Y = iconHolder.Y + iconHolder.Height;

            subDescription.X = titleText.X;
            subDescription.Y = titleText.Y + titleText.TextHeight;

            if (Content != null)
            {
                Content.X = background.X + ((background.Width - Content.MaxWidth) / 2);
                Content.Y = subDescription.Y + subDescription.TextHeight + 5;

                descriptionText.X = titleText.X;
                descriptionText.Y = Content.Y + Content.MaxHeight + 5;
            }
            else
            {
                descriptionText.X = titleText.X;
                descriptionText.Y = subDescription.Y + subDescription.TextHeight;
            }

            if (hasTextField)
            {
                textFieldHolder.X = 10;
                textFieldHolder.Y = descriptionText.Y + descriptionText.TextHeight + 5;
                textFieldHolder.Width = width - 20;
                // bottomLeftButton.Y is the row's top for every button count; LayoutButtons copies
                // it to the middle and right buttons, and the console row copies it as well.
                bottomLeftButton.Y = textFieldHolder.Y + textFieldHolder.Height + 5;
            }
            else
            {
                bottomLeftButton.Y = descriptionText.Y + descriptionText.TextHeight + 5;
            }

            LayoutButtons(width, textPadding);

            if (GameSettings.IsConsole)
            {
                consoleBottomLeftButton.Y = bottomLeftButton.Y;

                LayoutConsoleButtons(width, textPadding);
            }

            // Flares sit at fixed offsets of 121 and 92 from the holder's X, level with its top.
            borderFlareRight.X = iconHolder.X + 121;
            borderFlareRight.Y = iconHolder.Y;

            borderFlareLeft.X = iconHolder.X + 92;
            borderFlareLeft.Y = iconHolder.Y;
        }

        /// <summary>
        /// Counts attached buttons, widens all three to the widest attached one, then spreads them
        /// with equal gaps. Example: width 310, widest 80, three buttons: gap (310 - 240) / 4 = 17
        /// by integer division, so X is 17, 114 and 211; two buttons: (310 - 160) / 3 = 50, so X is
        /// 50 and 180.
        /// </summary>
        private void LayoutButtons(int width, int textPadding)
        {
            int buttonCount = 0;

            if (bottomMiddleButton.HasParent)
                buttonCount++;
            if (bottomLeftButton.HasParent)
                buttonCount++;
            if (bottomRightButton.HasParent)
                buttonCount++;

            int bottomLeftWidth = bottomLeftButton.HasParent ? (int)bottomLeftButton.Width : 0;
            int bottomMiddleWidth = bottomMiddleButton.HasParent ? (int)bottomMiddleButton.Width : 0;
            int bottomRightWidth = bottomRightButton.HasParent ? (int)bottomRightButton.Width : 0;

            int maxWidth = Math.Max(Math.Max(bottomLeftWidth, bottomMiddleWidth), bottomRightWidth);

            bottomLeftButton.SetWidth(maxWidth);
            bottomRightButton.SetWidth(maxWidth);
            bottomMiddleButton.SetWidth(maxWidth);

            if (buttonCount == 3)
            {
                int buffer = (width - (maxWidth * 3)) / 4;
                bottomLeftButton.X = buffer;
                bottomMiddleButton.X = (bottomLeftButton.X + maxWidth + buffer);
                bottomMiddleButton.Y = bottomLeftButton.Y;
                bottomRightButton.X = bottomMiddleButton.X + maxWidth + buffer;
                bottomRightButton.Y = bottomLeftButton.Y;
            }
            else if (buttonCount == 2)
            {
                int buffer = (width - (maxWidth * 2)) / 3;
                bottomLeftButton.X = buffer;
                bottomRightButton.X = (bottomLeftButton.X + maxWidth + buffer);
                bottomRightButton.Y = bottomLeftButton.Y;
            }
            if (buttonCount == 1)
            {
                // A lone button is centered on its own width.
                bottomMiddleButton.X = (width - bottomMiddleButton.Width) / 2.0f;
                bottomMiddleButton.Y = bottomLeftButton.Y;
            }
        }

        /// <summary>
        /// Same spacing as LayoutButtons, but console button widths are left as measured, with the
        /// gap computed from the widest one.
        /// </summary>
        private void LayoutConsoleButtons(int width, int textPadding)
        {
            int buttonCount = 0;

            if (consoleBottomMiddleButton.HasParent)
                buttonCount++;
            if (consoleBottomLeftButton.HasParent)
                buttonCount++;
            if (consoleBottomRightButton.HasParent)
                buttonCount++;

            int bottomLeftWidth = consoleBottomLeftButton.HasParent ? (int)consoleBottomLeftButton.Width : 0;
            int bottomMiddleWidth = consoleBottomMiddleButton.HasParent ? (int)consoleBottomMiddleButton.Width : 0;
            int bottomRightWidth = consoleBottomRightButton.HasParent ? (int)consoleBottomRightButton.Width : 0;

            int maxWidth = Math.Max(Math.Max(bottomLeftWidth, bottomMiddleWidth), bottomRightWidth);

            if (buttonCount == 3)
            {
                int buffer = (width - (maxWidth * 3)) / 4;
                consoleBottomLeftButton.X = buffer;
                consoleBottomMiddleButton.X = (consoleBottomLeftButton.X + maxWidth + buffer);
                consoleBottomMiddleButton.Y = consoleBottomLeftButton.Y;
                consoleBottomRightButton.X = consoleBottomMiddleButton.X + maxWidth + buffer;
                consoleBottomRightButton.Y = consoleBottomLeftButton.Y;
            }
            else if (buttonCount == 2)
            {
                int buffer = (width - (maxWidth * 2)) / 3;
                consoleBottomLeftButton.X = buffer;
                consoleBottomRightButton.X = (consoleBottomLeftButton.X + maxWidth + buffer);
                consoleBottomRightButton.Y = consoleBottomLeftButton.Y;
            }
            if (buttonCount == 1)
            {
                consoleBottomMiddleButton.X = (width - consoleBottomMiddleButton.Width) / 2.0f;
                consoleBottomMiddleButton.Y = consoleBottomLeftButton.Y;
            }

        }

        /// <summary>
        /// Seats the icon 82 across and 10 down inside the holder; run by Layout and again when the
        /// graphic loads.
        /// </summary>
        private void LayoutIcon()
        {
            icon.X = iconHolder.X + 74 + 8;
            icon.Y = iconHolder.Y + 2 + 8;
        }

        #region console / gamepad

        /// <summary>
        /// Callback for GamepadButton events.
        /// </summary>
        /// 
        /// <param name="button">The gamepad button</param>
        /// <param name="mode">The user's interaction with the button</param>
        /// 
        /// <returns>Whether or not the button was handled.</returns>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Only a Down press fires, and only for buttons registered by the latest
            // SetConsoleButtons call; other modes and unknown buttons fall through unhandled.
            if (mode == GamepadButtonMode.Down && consoleButtonActions.ContainsKey(button))
            {
                consoleButtonActions[button]();
                return true;
            }

            return false;
        }

        #endregion

    }
}
