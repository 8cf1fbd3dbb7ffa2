/*
 * Builds a small box in the champion dialog that offers a chest and a link to package deals. The
 * constructor adds a title strip, a caption, a ChampionInfoChestItem and a green button, plus a
 * D-pad up glyph on consoles. Init then stores the controller and a close callback and loads the
 * chest icon, and Layout stacks everything vertically. Either click opens another dialog through
 * GameDialogs and then runs the close callback, so Init must run before any click.
 */
using System;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Display;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Loot;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoBuyEquipmentDisplay : Drawable
    {
        Drawable background = new Drawable("ContainerBox1");

        Drawable titleBG = new Drawable("ContainerBox1");
        Drawable title = new Drawable();
        Drawable chestType = new Drawable();
        /// <summary>
        /// Created in the constructor rather than as a field initializer because it needs
        /// ChestClicked as its callback.
        /// </summary>
        ChampionInfoChestItem chestIcon;
        DrawableButton packageButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        Drawable packageButtonText = new Drawable();

        CrusadersGameController controller;
        /// <summary>
        /// Run after a shop or pack dialog is opened so the calling dialog closes. It is invoked
        /// null-safely, so nothing closes if Init was never called.
        /// </summary>
        Action closeDialog;

        public const int BaseWidth = 220;
        public const int BaseHeight = 190;

        int outerPadding = 10;
        int innerPadding = 5;

        ConsoleButton dpadButton = new ConsoleButton();

        public ChampionInfoBuyEquipmentDisplay()
        {
            this.chestIcon = new ChampionInfoChestItem(this.ChestClicked);
            addChild(background);
            addChild(titleBG);
            addChild(title);
            addChild(chestType);
            addChild(chestIcon);
            addChild(packageButton);
            addChild(packageButtonText);

            this.background.NineRect = Drawable.DefaultNineRect;
            this.titleBG.NineRect = Drawable.DefaultNineRect;

            this.title.SetText("Get Better Equipment", "Verdana12", "left", 1f);
            this.chestType.SetText("Normal Gold Chests", "Verdana12", "left", 1f);
            this.packageButtonText.SetText("See Packages", "Verdana12", "left", 1f);

            this.packageButton.OnClick = StoreButtonClicked;

            this.isGamepadTraversible = true;

            // The D-pad up glyph is created only on consoles, and Layout positions it only there.
            if(GameSettings.IsConsole)
            {
                dpadButton.Init(new ConsoleButtonData(GamepadButton.DPadUp));
                this.addChild(dpadButton);
            }
        }

        public ChampionInfoChestItem ChestIcon {
            get
            {
                return this.chestIcon;
            }
        }

        public void Init(CrusadersGameController controller, Action closeDialog)
        {
            this.controller = controller;
            this.closeDialog = closeDialog;
            // Loads the chest item with a fixed chest type ID from the game data. This also lays
            // out the chest item's own children before Layout centres it.
            this.chestIcon.Init(this.controller, CrusadersGameDataSet.Instance.GetChestTypeDefByID(2));
        }

        void ChestClicked(Drawable e)
        {
            // The open-chest dialog is shown first so it can be passed to the shop dialog as its
            // last argument.
            OpenChestDialog openChestDialog = GameDialogs.Instance.ShowOpenChestDialog(this.controller);
            GameDialogs.Instance.ShowShopDialog(this.controller.ActiveCampaignData, this.controller, null, openChestDialog);
            this.closeDialog?.Invoke();
        }

        void StoreButtonClicked()
        {
            // Shows the starter pack dialog, titled "Starter Packs", with the user's current
            // package deals and starter pack notification.
            GameDialogs.Instance.ShowStarterPackDialog(this.controller.UserData.PackageDealsHandler.PackageDeals, this.controller, this.controller.UserData.PackageDealsHandler.StarterPackNotification, false, "Starter Packs");
            this.closeDialog?.Invoke();
        }

        /// <summary>
        /// Stacks from the top: title strip, chest caption, chest icon, then a 100 by 50 button,
        /// each 5 pixels below the last. For width 220 with the background at X 0, the title strip
        /// is 200 wide at (10, 10), the caption starts at Y 35 and the button sits at X 60.
        /// </summary>
        public void Layout(int width, int height)
        {
            this.background.Width = width;
            this.background.Height = height;
            
            this.titleBG.Width = width - 2 * outerPadding;
            this.titleBG.Height = 20;
            this.titleBG.X = this.outerPadding;
            this.titleBG.Y = this.outerPadding;

            this.title.X = this.titleBG.X + (this.titleBG.Width - this.title.TextWidth) / 2f;
            this.title.Y = this.titleBG.Y + (this.titleBG.Height - this.title.TextHeight) / 2f;

            this.chestType.X = this.background.X + (this.background.Width - this.chestType.Width) / 2;
            this.chestType.Y = this.titleBG.Y + this.titleBG.Height + this.innerPadding;

            this.chestIcon.X = this.background.X + (this.background.Width - this.chestIcon.Width) / 2;
            this.chestIcon.Y = this.chestType.Y + this.chestType.TextHeight + this.innerPadding;

            this.packageButton.SetWidth(100);
            this.packageButton.SetHeight(50);
            this.packageButton.X = this.background.X + (this.background.Width - this.packageButton.Width) / 2;
            this.packageButton.Y = this.chestIcon.Y + this.chestIcon.Height + this.innerPadding;

            this.packageButtonText.X = this.packageButton.X + (this.packageButton.Width - this.packageButtonText.TextWidth) / 2;
            this.packageButtonText.Y = this.packageButton.Y + (this.packageButton.Height - this.packageButtonText.TextHeight) / 2;

            if(GameSettings.IsConsole)
            {
                // The glyph overhangs the top-right corner by a quarter of its size in each
                // direction.
                this.dpadButton.X = width - this.dpadButton.Width * 3f / 4;
                this.dpadButton.Y = -this.dpadButton.Height / 4f;
            }
        }
    }
}
