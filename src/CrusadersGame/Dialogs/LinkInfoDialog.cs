/*
 * A dialog that lists the user's linked accounts in a masked, scrolling list. Init stores the
 * UserData. Show then attaches the dialog, lays it out, fills the recycling scroll pane from
 * LinkedAccounts, subscribes global mouse handlers for scrolling, and opens. Hide unsubscribes
 * those handlers. Rows are pooled: the pane borrows a LinkInfoItem through GetLinkInfoListItem and
 * hands it back through ReturnLinkInfoListItem. LinkInfoItem draws one account's name and network,
 * plus optional main-account and playing-here tags.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityGameEngine.Utilities;

using UnityGameEngine.Display;

using UnityGameEngine.Dialogs;
using CrusadersGame.User;
using UnityGameEngine.Core;
using CrusadersGame.GameScreen;


using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs{
    class LinkInfoDialog : Dialog{
        Drawable background = new Drawable("BGStandard");
        Drawable titleBackground = new Drawable("InventoryItemBoxBG");
        DrawableButton closeButton = new DrawableButton("UI_CloseButton");
        Drawable panelMask = new Drawable();
        Drawable titleText = new Drawable();
        /// <summary>
        /// Recycling pane keyed by each account dictionary; row drawables exist only while visible
        /// and are drawn from linkInfoItemPool.
        /// </summary>
        protected ScrollPaneVHRecycling<Dictionary<string,object>, LinkInfoItem> linkInfoScrollPane = new ScrollPaneVHRecycling<Dictionary<string,object>, LinkInfoItem>();
        /// <summary>
        /// Scroll bar bound to the pane in the constructor; the mouse handlers forward touch and
        /// flick input to it.
        /// </summary>
        protected ScrollBar scrollPaneController = new ScrollBar();

        List<LinkInfoItem> linkInfoItems = new List<LinkInfoItem>();

        ObjectPool<LinkInfoItem> linkInfoItemPool = new ObjectPool<LinkInfoItem>();

        UserData userData;

        public LinkInfoDialog(Drawable parentClip) : base(parentClip) {
            addChild(background);
            addChild(titleBackground);
            addChild(closeButton);
            addChild(titleText);
            addChild(panelMask);
            addChild(linkInfoScrollPane);

            scrollPaneController.SetScrollPane(linkInfoScrollPane);
            scrollPaneController.Init("ScrollButtonUp", "ScrollBG", "InventoryScroller", false, 450);

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            // Sized from the screen at construction time to 70% of each dimension; Layout
            // positions elements relative to these values.
            background.Width = GameSettings.ScreenWidth * 0.7f;
            background.Height = GameSettings.ScreenHeight * 0.7f;

            titleBackground.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);

            // This width is also the width of each list row and of the mask.
            titleBackground.Width = background.Width * 0.9f;

            closeButton.OnClick += OnCloseButtonClicked;
            closeButton.MinimumClickRegionSize = 80;

            titleText.SetTint(new Color(1f, 0.917f, 0f));

            titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_info_dialog_title"), "Tiamat26");

            panelMask.SetMask(2);
        }

        /// <summary>
        /// Clears the pane, then queues one 55-high recycled entry per account, each carrying the
        /// borrow and return callbacks. An empty list leaves the pane empty.
        /// </summary>
        public void SetLinkInfoItems(List<Dictionary<string,object>> linkItems) {
            
            linkInfoScrollPane.ClearPane();

            for (int i = 0; i < linkItems.Count; i++) {
                linkInfoScrollPane.AddItem(new RecycledScrollItem<Dictionary<string,object>, LinkInfoItem>(linkItems[i], (int)titleBackground.Width, 55, GetLinkInfoListItem, ReturnLinkInfoListItem));
            }
        }

        /// <summary>
        /// The `as` cast yields null for any drawable that is not a LinkInfoItem.
        /// </summary>
        void ReturnLinkInfoListItem(Drawable returnItem) {
            linkInfoItemPool.ReturnObject(returnItem as LinkInfoItem);
        }

        /// <summary>
        /// Borrows a pooled row, clips it to panelMask so rows outside the visible area are hidden,
        /// and fills it for this account.
        /// </summary>
        LinkInfoItem GetLinkInfoListItem(Dictionary<string, object> linkedAccount) {
            var linkInfoItem = linkInfoItemPool.GetNextObject();
            linkInfoItem.SetMaskedBy(panelMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            linkInfoItem.Init(linkedAccount, titleBackground.Width);
            return linkInfoItem;
        }

        /// <summary>
        /// Guards both subscribe and unsubscribe, so repeated Show calls never add the handlers
        /// twice and Hide without Show removes nothing.
        /// </summary>
        bool hasScrollListeners = false;
        void AddScrollListeners() {
            if (hasScrollListeners) return;
            MouseUpdater.Instance.MouseDown += GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;

            hasScrollListeners = true;
        }

        void RemoveScrollListeners() {
            if (!hasScrollListeners) return;
            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

            hasScrollListeners = false;
        }

        /// <summary>
        /// Reacts only when the current mouse position is inside the dialog; the flick vector is
        /// passed on to the scroll bar.
        /// </summary>
        void GlobalMouseFlick(Vector2 e) {
            if(ScreenRect.Contains(MouseUpdater.MousePos))
                scrollPaneController.Flicked(null, e);
        }

        /// <summary>
        /// A press inside the dialog's screen rect starts touch scrolling.
        /// </summary>
        void GlobalMouseDown(Vector2 e) {
            if(ScreenRect.Contains(e))
                scrollPaneController.BeginTouchScroll(null);
        }

        public override void Hide(bool instant = false) {

            RemoveScrollListeners();

            base.Hide(instant);
        }

        void OnCloseButtonClicked() {
            Hide();
        }
        
        public void Init(UserData userData) {

            this.userData = userData;

        }

        /// <summary>
        /// Needs Init to have been called first, since LinkedAccounts is read from userData here.
        /// </summary>
        public void Show() {
            parentClip.addChild(this);

            Layout();

            SetLinkInfoItems(userData.LinkedAccounts);
            AddScrollListeners();

            ShowDialog();
        }

        /// <summary>
        /// Lays everything out inside the background. The close button sits 15 px in from the right
        /// and 12 px down. The title bar is the text height plus 5 px padding on each side. The
        /// pane and its mask start 10 px below the title, with height background.Height - title
        /// height - 50. Example: a 756-high background and a 36-high title give a 670-high pane.
        /// </summary>
        public void Layout() {
            var padding = 5;

            closeButton.X = background.X + background.Width - closeButton.Width - 15;
            closeButton.Y = background.Y + 12;

            titleBackground.X = (background.Width - titleBackground.Width) / 2;
            titleBackground.Y = 20;

            titleBackground.Height = titleText.TextHeight + padding * 2;
            titleText.X = titleBackground.X + (titleBackground.Width - titleText.TextWidth) / 2;
            titleText.Y = titleBackground.Y + (titleBackground.Height - titleText.TextHeight) / 2;

            for (int i = 0; i < linkInfoItems.Count; i++) {
                linkInfoItems[i].X = titleBackground.X;
                linkInfoItems[i].Y = titleBackground.Y + titleBackground.Height + 10 + linkInfoItems[i].Height * i;
            }

            var scrollPaneHeight = background.Height - titleBackground.Height - 50;
            scrollPaneController.SetHeight((int)scrollPaneHeight);
            linkInfoScrollPane.Init((int)scrollPaneHeight);

            linkInfoScrollPane.UpdateItemPositions();

            linkInfoScrollPane.X = titleBackground.X;
            linkInfoScrollPane.Y = titleBackground.Y + titleBackground.Height + 10;

            //setup the mask
            panelMask.GetSprite().SetAsBox((int)titleBackground.Width, (int)scrollPaneHeight, Color.blue, Color.red);
            panelMask.X = linkInfoScrollPane.X;
            panelMask.Y = linkInfoScrollPane.Y;


        }
    }


    /// <summary>
    /// One list row: a light box with "name on network" and, on a second line, optional bracketed
    /// tags.
    /// </summary>
    class LinkInfoItem : Drawable {
        Drawable background = new Drawable("UIPhone_Event_LightBox");
        Drawable infoText = new Drawable();
        Drawable mainAccountText = new Drawable();
        Drawable playingOnText = new Drawable();

        /// <summary>
        /// Records whether the main-account tag is shown, so Layout can place the playing-here tag
        /// beside it instead of at the left edge.
        /// </summary>
        bool mainTextVisible = false;

        public LinkInfoItem() {
            addChild(background);
            addChild(infoText);

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);

            // Tag texts are built once; Init attaches or detaches them per account.
            mainAccountText.SetText("(" + CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_main_account_text") + ")", "Verdana12");
            playingOnText.SetText("(" + CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_playing_here_text") + ")", "Verdana12");

        }

        /// <summary>
        /// hostUserId defaults to GameSettings.UserID. The dictionary must contain name, network
        /// and internal_user_id, or the Dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public void Init(Dictionary<string,object> linkAccountInfo, float width, int? hostUserId = null) {
            if (!hostUserId.HasValue) hostUserId = GameSettings.UserID;

            background.Width = width;

            // Pooled rows are reused, so both tags are removed before deciding which ones this
            // account needs.
            this.removeChild(mainAccountText);
            this.removeChild(playingOnText);

            mainTextVisible = false;

            infoText.SetText(linkAccountInfo["name"].ToString() + " on " + linkAccountInfo["network"].ToString(), "Tiamat16");

            // Convert.ToInt32 accepts boxed numbers or numeric strings. Both tags can appear
            // together if the id matches both the host id and UnlinkedUserID.
            if (Convert.ToInt32(linkAccountInfo["internal_user_id"]) == hostUserId.Value) {
                this.addChild(mainAccountText);
                mainTextVisible = true;
            }

            if (Convert.ToInt32(linkAccountInfo["internal_user_id"]) == GameSettings.UnlinkedUserID) {
                this.addChild(playingOnText);
            }

            Layout();
        }

        public void Layout() {
            var padding = 5;

            // Height always reserves a tag line, shown or not. Example: 20-high name text and
            // 15-high tag text give 20 + 15 + 10 = 45.
            background.Height = infoText.TextHeight + mainAccountText.TextHeight + padding*2;

            infoText.X = padding;
            infoText.Y = padding;

            mainAccountText.X = padding;
            mainAccountText.Y = infoText.Y + infoText.TextHeight;

            // Placed 20 px to the right of the main-account tag when that tag is visible,
            // otherwise at the left padding.
            playingOnText.X = mainTextVisible ? mainAccountText.X + mainAccountText.TextWidth + 20 : padding;
            playingOnText.Y = mainAccountText.Y;
        }


    }
}
