/*
 * Displays one news item at a time from the game data set, with a web-loaded image, a title, date
 * and content text, optional action buttons, and a row of selector boxes. Init sorts the news by
 * timestamp, shows the newest one and records it as seen. It also rebuilds the selector row,
 * reusing box drawables across calls. Selecting a box, by mouse or by the gamepad bumpers on
 * console, calls ShowNews. ShowNews refills the texts and the pooled buttons, relays out this
 * panel and then asks the parent dialog to relayout through ParentLayout. Button actions either
 * open the changelog through the ShowChangeLog callback or open a URL after a confirmation box.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using System.Collections.Generic;
using CrusadersGame.User;
using System;

namespace CrusadersGame.Dialogs.News
{
    public class NewsPanel : Drawable
    {
        private readonly int FixedWidth = 620;
        private readonly int OriginalHeight = 585;

        private int imageWidth = 550;
        private int imageHeight = 212;

        private int imagePadding = 3;

        private Drawable textBG = new Drawable("BGThin");
        private Drawable imageBG = new Drawable("BGThin");
        private Drawable imageMask = new Drawable("BGThin");

        private DrawableWebGraphic newsImage = new DrawableWebGraphic(string.Empty);

        private Drawable titleText = new Drawable();
        private Drawable dateText = new Drawable();
        private Drawable contentsText = new Drawable();

        /// <summary>
        /// Selector boxes, one per news item; they persist across Init calls and are reused by
        /// index.
        /// </summary>
        private List<Drawable> newsOptions = new List<Drawable>();

        /// <summary>
        /// Pool of action buttons reused by index; only the first Buttons.Count entries of the
        /// current news item are parented.
        /// </summary>
        private List<NewsButton> buttons = new List<NewsButton>();

        private int selectedNews = 0;
        private UserData userData;

        private List<NewsDef> newsDefs;

        public Action ParentLayout;

        private NewsDef activeNews;

        private const int button_width = 100;
        private const int button_height = 35;
        private const int button_spacing = 8;

        public Action ShowChangeLog;

        private ConsoleButton leftBump = new ConsoleButton();
        private ConsoleButton rightBump = new ConsoleButton();

        public NewsPanel()
        {
            imageBG.NineRect = DefaultNineRect;
            imageMask.NineRect = DefaultNineRect;
            textBG.NineRect = CenterNineRect;
            // The mask clips the web image to the inner image area, leaving the BGThin frame
            // around it visible.
            imageMask.SetMask((int)DrawableMask.MaskType.Mask_Left_Right_Top);
            newsImage.SetMaskedBy(imageMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            this.addChild(imageMask);
            this.addChild(imageBG);
            this.addChild(textBG);
            this.addChild(newsImage);
            this.addChild(titleText);
            this.addChild(dateText);
            this.addChild(contentsText);
            // Placeholder texts remain when there is no news, since ShowNews is never called in
            // that case.
            titleText.SetText("There's no news to display!", "Tiamat22", "left", 1);
            titleText.Tint = Color.yellow;

            dateText.SetText("00/00/0000", "Verdana14", "left", 1);
            dateText.Tint = Color.gray;
            contentsText.SetText("Sorry!", "Verdana14", "left", 1);

            // Bumper icons are only added on console, where the bumpers step through the news
            // items.
            if (GameSettings.IsConsole)
            {
                leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
                rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));

                addChild(leftBump);
                addChild(rightBump);
            }
        }

        public void Init(UserData userData)
        {
            this.userData = userData;

            newsDefs = CrusadersGameDataSet.Instance.NewsDefines;
            // Ascending timestamp order puts the newest item last, which is why the last index is
            // shown, marked as seen and selected below.
            newsDefs.Sort((NewsDef a, NewsDef b) => { return a.Timestamp.CompareTo(b.Timestamp); });

            if(newsDefs.Count > 0)
            {
                ShowNews(newsDefs[newsDefs.Count - 1]);
                userData.SetLastNewsSeen(newsDefs[newsDefs.Count - 1].ID, null);
            }

            // The selector row sits 3 below the image frame, inside the 45 gap that Layout leaves
            // between the image and the text box.
            int ypos = (int)(imageBG.Y + imageBG.Height + 3);
            int size = 46;
            // Centres the row of 46-wide boxes within 620; with 5 items startx is (620 - 230) / 2
            // = 195.
            int startx = (FixedWidth - (newsDefs.Count*size))/2;

            // Removes every old box first, so boxes beyond the current news count stay detached
            // while remaining in the list.
            for (int i = 0; i < newsOptions.Count; i++)
            {
                removeChild(newsOptions[i]);
            }

            for(int i = 0; i < newsDefs.Count; i++)
            {
                Drawable box = null;
                if(newsOptions.Count > i)
                    box = newsOptions[i];
                else
                {
                    box = new Drawable("UIPhone_Missions_EquipmentBox");
                    newsOptions.Add(box);

                    // The mouse handler is attached only when a box is created, so reused boxes
                    // are not subscribed twice.
                    box.Events.MouseDown += NewsItemClicked;
                }

                box.X = startx + i * size;
                box.Y = ypos;
                
                this.addChild(box);
            }

            // With no news a placeholder drawable is added and selected; its index 0 is not below
            // Count, so no news is shown.
            if(newsDefs.Count == 0)
            {
                newsOptions.Add(new Drawable("BGThin"));
                NewsItemClicked(newsOptions[0]);
            }
            else
            {
                NewsItemClicked(newsOptions[newsDefs.Count-1]);
                selectedNews = newsDefs.Count - 1;
            }

            Layout();
        }

        /// <summary>
        /// Finds the clicked box's index and shows the matching news if the index is in range. It
        /// then sets every box to frame 0 and the clicked one to frame 1 to mark the selection, and
        /// stores the index for the bumper navigation.
        /// </summary>
        private void NewsItemClicked(Drawable e)
        {
            int index = newsOptions.IndexOf(e);
            if(index >= 0 && index < newsDefs.Count)
            {
                ShowNews(newsDefs[index]);
            }

            for(int i = 0; i < newsOptions.Count; i++)
            {
                newsOptions[i].gotoAndStop(0);
            }
            e.gotoAndStop(1);

            selectedNews = index;
        }

        public void ShowNews(NewsDef def)
        {
            activeNews = def;
            newsImage.LoadFromURL(def.PictureURL);
            titleText.SetText(def.Title, "Tiamat22", "left", 1);
            dateText.SetText(def.StartDate, "Verdana18", "left", 1);
            contentsText.SetText(def.Content, "Verdana14", "left", 1);

            // On console the content text is re-set in a larger font.
            if(GameSettings.IsConsole)
                contentsText.SetText(contentsText.GetText(), "Verdana18", "left", 1);

            //Clear old buttons
            foreach (NewsButton b in buttons)
                this.removeChild(b);

            for(int i = 0; i < def.Buttons.Count; i++)
            {
                if(buttons.Count <= i)
                {
                    buttons.Add(new NewsButton("Button_SimpleBlue", string.Empty));
                    buttons[i].MatchTextSize = false;
                    buttons[i].UseDropShadow = true;
                    buttons[i].DropShadowTint = UIConstants.ButtonColors.BlueShadow;
                    buttons[i].SetDimensions(button_width, button_height);
                    buttons[i].ClickCallback = NewsButtonClicked;
                    buttons[i].OnClick = buttons[i].OnClicked;
                }

                buttons[i].details = def.Buttons[i];
                // Button captions longer than 7 characters make the button size itself to the
                // text; shorter ones keep the fixed 100 by 35 size.
                buttons[i].MatchTextSize = buttons[i].details.Text.Length > 7;
                buttons[i].SetButtonText(buttons[i].details.Text, "Tiamat14", "left", 1);
                this.addChild(buttons[i]);
            }

            if(GameSettings.IsConsole)
            {
                // Action buttons are not shown on console, so all of them are detached again.
                foreach (NewsButton btn in buttons)
                    removeChild(btn);
            }

            Layout();

            // The panel's size may have changed, so the parent dialog relayouts after this panel
            // has.
            if (ParentLayout != null)
                ParentLayout();
        }

        public void Layout()
        {
            // With the default sizes the frame is 556 by 218 and the mask is 544 by 206 at (6, 6),
            // so the image sits inset inside the frame.
            imageBG.Width = imageWidth + imagePadding*2;
            imageBG.Height = imageHeight + imagePadding*2;
            imageBG.X = 0;
            imageBG.Y = 0;
            imageMask.Width = imageWidth - imagePadding * 2;
            imageMask.Height = imageHeight - imagePadding * 2;
            imageMask.X = imageBG.X + imagePadding * 2;
            imageMask.Y = imageBG.Y + imagePadding * 2;
            newsImage.X = imageMask.X;
            newsImage.Y = imageMask.Y;

            textBG.Width = imageBG.Width;
            textBG.X = imageBG.X;
            // The text box starts 45 below the image frame, at 263 with the default sizes, leaving
            // room for the selector row.
            textBG.Y = imageBG.Y + imageBG.Height + 45;

            titleText.X = textBG.X + (imagePadding * 2);
            titleText.Y = textBG.Y + 3;
            dateText.X = textBG.X + (imagePadding * 2);
            dateText.Y = titleText.Y + titleText.TextHeight;
            contentsText.X = textBG.X + (imagePadding * 2);
            contentsText.Y = dateText.Y + dateText.TextHeight;
            // Content wraps to the frame width less 12, and ReSetText reflows it so TextHeight is
            // current for the height calculation below.
            contentsText.TextAreaWidth = imageBG.Width - imagePadding*4;
            contentsText.ReSetText();

            // The text box is at least 235 tall and otherwise grows to fit the content plus 3.
            textBG.Height = Math.Max(235, contentsText.Y - textBG.Y + contentsText.TextHeight + 3);
            int x = (int)textBG.X;
            foreach(NewsButton b in buttons)
            {
                // Parented buttons are always the leading entries of the pool, so the first
                // unparented one ends the row.
                if(!b.HasParent)
                    break;

                b.X = x;
                b.Y = textBG.Y + textBG.Height + 8;
                // Buttons are placed left to right, 8 apart, below the text box.
                x += (int)b.Width + button_spacing;
            }

            // The bumper icons flank the first and last selector boxes, vertically centred on the
            // row.
            if(GameSettings.IsConsole && newsOptions.Count > 0)
            {
                leftBump.X = newsOptions[0].X - leftBump.Width - 8;
                leftBump.Y = newsOptions[0].Y + (newsOptions[0].Height - leftBump.Height) / 2;

                rightBump.X = newsOptions[newsOptions.Count - 1].X + newsOptions[newsOptions.Count - 1].Width + 8;
                rightBump.Y = leftBump.Y;
            }
        }

        private void NewsButtonClicked(NewsDef.ButtonDetails details)
        {
            // Only the two action strings below are handled; any other action does nothing.
            switch(details.Action)
            {
                case "openChangeLog":
                    if (ShowChangeLog != null)
                        ShowChangeLog();
                    break;
                case "openURL":
                    // Opens the URL only when the user confirms the message box.
                    GameDialogs.Instance.ShowPrettyMessageBox("Link will open a new browser tab", "Ok", "Cancel",
                                                              (bool ok) =>
                    {
                        if(ok)
                        {
                            userData.ActiveCampaignData.GameController.Game.OpenURL(details.URL);
                        }
                    }, null, true);
                    break;
            }
        }

        private class NewsButton : DrawableButton
        {
            public NewsDef.ButtonDetails details;
            public Action<NewsDef.ButtonDetails> ClickCallback;

            public NewsButton(string graphic = "", string text = "")
                : base(graphic, text)
            {
                // Init runs only when a graphic name is given; the default empty graphic skips it.
                if(graphic != string.Empty)
                    this.Init(graphic, text, "Tiamat14");
            }

            public void OnClicked()
            {
                if (ClickCallback != null)
                    ClickCallback(details);
            }
        }

        #region Gamepad
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Only button releases are handled, so each press steps once.
            if(mode == GamepadButtonMode.Up)
            {
                switch(button)
                {
                    case GamepadButton.LeftBump:
                        // Steps one item left or right and clamps at the ends; with selectedNews
                        // 0, LeftBump reselects box 0. Returning true marks the button as
                        // consumed.
                        int pos = Math.Max(selectedNews - 1, 0);
                        NewsItemClicked(newsOptions[pos]);
                        return true;
                    case GamepadButton.RightBump:
                        pos = Math.Min(selectedNews + 1, newsOptions.Count - 1);
                        NewsItemClicked(newsOptions[pos]);
                        return true;
                }
            }
            return false;
        }

        public void ChangeFocusEvent(bool isFocused)
        {
            leftBump.Enabled = rightBump.Enabled = isFocused;
        }
        #endregion
    }
}
