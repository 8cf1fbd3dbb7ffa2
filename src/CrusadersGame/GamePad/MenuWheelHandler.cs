/*
 * Builds the gamepad menu wheel and opens the dialog for whichever wedge is chosen.
 * GetWheelDetails first sends every pooled display back through Clear. It then makes one wedge per
 * static menu entry through GetWedgeDetails and sorts those by display name. Wedges for starter
 * packs and each special event are appended after the sort, so they stay last. Each wedge carries
 * its MenuItem value as its ID: OnActivated hands that ID to OpenDialog and then closes the wheel,
 * while TryOpenDialog opens the same dialogs and leaves the wheel alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using static UnityGameEngine.GamePad.GamepadUtils;

namespace CrusadersGame.GamePad
{
    public class MenuWheelHandler : WheelHandler
    {
        /// <summary>
        /// These numeric values are the wedge IDs and are compared against the UserOptions D-pad
        /// hotkeys. GetWheelDetails walks the static entries by number from Shop to Adventure, so a
        /// new static entry must fall inside that range.
        /// </summary>
        public enum MenuItem
        {
            Shop = 1,
            Achievements = 2,
            Collections = 3,
            Chests = 4,
            Blessings = 5,
            Journal = 6,
            News = 7,
            ChangeLog = 8,
            Reset = 9,
            Inventory = 10,
            Adventure = 11,
            StarterPacks = 12,
            Promo = 13,
            Event = 14
        }

        private CrusadersGameController controller;
        /// <summary>
        /// Display objects are kept between rebuilds; every one handed out by GetWedgeDetails goes
        /// back through Clear.
        /// </summary>
        private ObjectPool<MenuWheelWedgeDisplay> wedgeItemPool = new ObjectPool<MenuWheelWedgeDisplay>();
        private ObjectPool<MenuWheelCenterDisplay> centerItemPool = new ObjectPool<MenuWheelCenterDisplay>();

        public MenuWheelHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public override int WheelRadius => 275;
        public override int WheelThickness => 100;
        public override Color WheelWedgeTint => GamepadSelectorWheelColors.WedgeBaseMenu;

        protected override void Clear()
        {
            // Return items to the pool
            foreach (var details in wheelDetails)
            {
                // Each display is detached from its parent before it returns to the pool, so a
                // reused object is not still attached where the old wheel placed it.
                details.CenterItem.RemoveFromParent();
                details.WheelItem.RemoveFromParent();
                centerItemPool.ReturnObject(details.CenterItem);
                wedgeItemPool.ReturnObject(details.WheelItem);
            }

            // Refresh the list
            wheelDetails.Clear();
        }

        /// <summary>
        /// Builds one wedge from pooled objects: a center label sized to width and a wedge icon. It
        /// is wired so that activation calls OnActivated with the MenuItem value. iconID keeps its
        /// default of -1 for the static entries; only the dynamic entries pass one.
        /// </summary>
        private GamepadSelectorWheelDetails GetWedgeDetails(MenuItem item, int width, int iconID = -1)
        {
            int menuID = (int)item;

            // Get any hotkey notifications
            MenuWheelCenterDisplay.HotkeyShow hotkeyNumber = MenuWheelCenterDisplay.HotkeyShow.None;
            if (UserOptions.LeftDPadHotkey != menuID)
                hotkeyNumber = MenuWheelCenterDisplay.HotkeyShow.Left;
            if (UserOptions.RightDPadHotkey != menuID)
            {
                if (hotkeyNumber == MenuWheelCenterDisplay.HotkeyShow.Left)
                    hotkeyNumber = MenuWheelCenterDisplay.HotkeyShow.Both;
                else
                    hotkeyNumber = MenuWheelCenterDisplay.HotkeyShow.Right;
            }

            MenuWheelCenterDisplay centerItem = centerItemPool.GetNextObject();
            centerItem.Init(GetNameFromMenuItem(item), width, hotkeyNumber);
            MenuWheelWedgeDisplay wheelItem = wedgeItemPool.GetNextObject();
            // GetGraphicFromMenuItem returns an empty name for StarterPacks, Promo and Event, so
            // for those wedges the passed iconID is the only image given here.
            wheelItem.Init(menuID, GetGraphicFromMenuItem(item), iconID);

            GamepadSelectorWheelDetails details = new GamepadSelectorWheelDetails(centerItem, wheelItem, menuID,
                true, false);
            details.SetCallbacks(OnActivated,
                null,
                wheelItem.OnLayoutFinished);
            return details;
        }

        public override List<GamepadSelectorWheelDetails> GetWheelDetails()
        {
            // The wheel is cleared first so that each rebuild reuses pooled displays instead of
            // adding to the old list. For width, radius 275 and thickness 100 leave an inner
            // radius of 175, so width is (int)(1.414… × 175) = 247. That is the side of a square
            // whose diagonal equals the inner circle's diameter.
            Clear();

            // Perfect square that avoids clipping radial menu
            int width = (int)(Mathf.Sqrt(2) * (WheelRadius - WheelThickness));

            // Static menu items
            for (int i = ((int)MenuItem.Shop); i <= ((int)MenuItem.Adventure); i++)
            {
                // Casting the counter back to MenuItem visits Shop through Adventure, eleven
                // entries, in numeric order before the sort.
                wheelDetails.Add(GetWedgeDetails((MenuItem)i, width));
            }

            // The sort uses the shown name, not the enum name. Reset therefore lands as "Complete
            // Adventure" between Collections and Inventory, and Journal as "Play History" between
            // News and Shop.
            wheelDetails.Sort((a, b) => GetNameFromMenuItem((MenuItem)a.ID).CompareTo(GetNameFromMenuItem((MenuItem)b.ID)));

            // Dynamically listed menu items should come last

            //Starter Packs
            if (controller.UserData.PackageDealsHandler.PackageDeals.Count > 0)
                wheelDetails.Add(GetWedgeDetails(MenuItem.StarterPacks, width, 1145));
            // Each special event adds one wedge. Mini events become Promo wedges and the rest
            // become Event wedges, with the event's NotificationBackground as the icon. Wedges of
            // the same kind share one ID, so OpenDialog resolves any of them to the first matching
            // event in the list.
            foreach (SpecialEventHandler schSpEvHand in controller.UserData.SpecialEvents.Events)
            {
                wheelDetails.Add(GetWedgeDetails(schSpEvHand.IsMiniEvent ? MenuItem.Promo : MenuItem.Event, width, schSpEvHand.NotificationBackground));
            }
            // The returned list is the shared wheelDetails field, which the next Clear empties.
            return wheelDetails;
        }

        /// <summary>
        /// Opens the dialog for a MenuItem value without closing or deactivating the wheel, unlike
        /// OnActivated.
        /// </summary>
        public void TryOpenDialog(int id)
        {
            OpenDialog(id);
        }

        /// <summary>
        /// This is the activation callback registered in GetWedgeDetails; the button is ignored.
        /// Clearing Active after the wheel is removed makes later Refresh calls return early.
        /// </summary>
        protected void OnActivated(int id, GamepadButton button)
        {
            OpenDialog(id);
            // Close the menu
            GamepadManager.Instance.RemoveSelectorWheel();
            Active = false;
        }

        private void OpenDialog(int id)
        {
            // IDs that are not MenuItem values are ignored. Nothing opens while any dialog is
            // already on top, so this menu does not put a second dialog over one that is showing.
            if (!Enum.IsDefined(typeof(MenuItem), id))
                return;
            if (DialogManager.Instance.GetTopDialog() != null)
                return;
            switch ((MenuItem)id)
            {
                case MenuItem.Shop:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowShopDialog(
                        controller.ActiveCampaignData,
                        controller);
                    break;
                case MenuItem.Achievements:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowAchievementsDialog(
                        controller);
                    break;
                case MenuItem.Collections:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowHeroEquipment(
                        controller);
                    break;
                case MenuItem.Chests:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowOpenChestDialog(
                        controller);
                    break;
                case MenuItem.Blessings:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowBlessingsDialog(
                        controller);
                    break;
                case MenuItem.Journal:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowJournalDialog(
                        controller);
                    break;
                case MenuItem.News:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowNewsDialog(
                        controller.UserData);
                    break;
                case MenuItem.ChangeLog:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowChangelogDialog(
                        controller.UserData);
                    break;
                case MenuItem.Reset:
                    // Reset goes through the UserData singleton's reset handler rather than
                    // through the controller.
                    CrusadersGame.User.UserData.Instance.ResetHandler.ShowSoftResetWarningDialog();
                    break;
                case MenuItem.Inventory:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowInventoryDialog(controller);
                    break;
                case MenuItem.Adventure:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowAdventureDetailsDialog(controller);
                    break;
                case MenuItem.StarterPacks:
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowStarterPackDialog(
                        controller.UserData.PackageDealsHandler.PackageDeals, controller,
                        controller.UserData.PackageDealsHandler.StarterPackNotification,
                        false, "Starter Packs");
                    break;
                case MenuItem.Promo:
                    SpecialEventHandler promoEvent = controller.UserData.SpecialEvents.Events.Where((item) => item.IsMiniEvent).ToArray()[0];
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowPromoDialog(controller, promoEvent);
                    break;
                case MenuItem.Event:
                    SpecialEventHandler specialEvent = controller.UserData.SpecialEvents.Events.Where((item) => !item.IsMiniEvent).ToArray()[0];
                    CrusadersGame.Dialogs.GameDialogs.Instance.ShowSpecialEventDialog(specialEvent);
                    break;
            }
        }

        /// <summary>
        /// The menu wheel has no per-frame work; rebuilds happen only through Refresh.
        /// </summary>
        public override void Update(float timeElapsed)
        {
        }

        /// <summary>
        /// Supplies both the wedge labels and the sort key used in GetWheelDetails. Values outside
        /// the enum yield an empty string.
        /// </summary>
        private string GetNameFromMenuItem(MenuItem item)
        {
            switch (item)
            {
                case MenuItem.Shop: return "Shop";
                case MenuItem.Achievements: return "Achievements";
                case MenuItem.Collections: return "Collections";
                case MenuItem.Chests: return "Chests";
                case MenuItem.Blessings: return "Blessings";
                case MenuItem.Journal: return "Play History";
                case MenuItem.News: return "News";
                case MenuItem.ChangeLog: return "Change Log";
                case MenuItem.Reset: return "Complete Adventure";
                case MenuItem.Inventory: return "Inventory";
                case MenuItem.Adventure: return "Adventure Details";
                case MenuItem.StarterPacks: return "Starter Packs";
                case MenuItem.Promo: return "Promo";
                case MenuItem.Event: return "Event";
            }
            return string.Empty;
        }

        /// <summary>
        /// Inventory and Adventure share one graphic. StarterPacks, Promo, Event and any other
        /// value fall through to an empty string.
        /// </summary>
        private string GetGraphicFromMenuItem(MenuItem item)
        {
            switch (item)
            {
                case MenuItem.Shop: return "Icon_Store";
                case MenuItem.Achievements: return "Icon_Achieve";
                case MenuItem.Collections: return "Icon_Collection";
                case MenuItem.Chests: return "Icon_Chests";
                case MenuItem.Blessings: return "Icon_Divine";
                case MenuItem.Journal: return "Icon_Book";
                case MenuItem.News: return "Icon_Social_News";
                case MenuItem.ChangeLog: return "Icon_Social_Forums";
                case MenuItem.Reset: return "Icon_Prestige";
                case MenuItem.Inventory: return "Icon_Pen";
                case MenuItem.Adventure: return "Icon_Pen";
            }
            return string.Empty;
        }
    }
}
