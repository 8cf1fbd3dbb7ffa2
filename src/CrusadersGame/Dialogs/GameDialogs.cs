/*
 * Provides a single shared entry point for opening the game's dialogs, popups and tooltip. Each
 * Show method asks UnityGameEngine's DialogManager for a dialog of one concrete type on either the
 * Dialogs layer or the Over layer, passes the caller's data and callbacks to it, and usually
 * returns it so the caller can hold a handle. Some methods pick between two dialog types using
 * GameSettings.IsConsole or a UISettings flag. On console, the inventory, buffs and blessings
 * requests all go through ShowConsoleModalMenuDialog. The colored tooltip is the one piece of
 * state the class owns: a single instance shared by ShowColoredToolTip and HideColoredToolTip.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Dialogs.PackageDeals;
using CrusadersGame.Dialogs.Event;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.ChatHandler;
using CrusadersGame.Dialogs.HeroSelector;
using CrusadersGame.Dialogs.CardUpgrade;
using UnityEngine;
using CrusadersGame.Dialogs.TermsOfService;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// Lazily created process-wide singleton. The constructor is private, so callers must go
    /// through Instance.
    /// </summary>
    class GameDialogs
    {
        /// <summary>
        /// Marked volatile so the double-checked read in Instance cannot see a reference to a
        /// half-built object.
        /// </summary>
        static volatile GameDialogs _instance;
        /// <summary>
        /// Guards the first creation in Instance. It is assigned in the static constructor, which
        /// the runtime runs before Instance is first used, so lock never gets a null.
        /// </summary>
        static object _lock;
        /// <summary>
        /// The one tooltip object shared by every ShowColoredToolTip and HideColoredToolTip call.
        /// Showing a new tooltip re-initializes this same object, so at most one colored tooltip
        /// comes from this class at a time.
        /// </summary>
        private ColoredGameToolTip ColoredGameToolTip = new ColoredGameToolTip();
        /// <summary>
        /// Double-checked locking. The first null test skips the lock once the instance exists. The
        /// second test, inside the lock, stops two threads that both passed the first test from
        /// each creating an instance.
        /// </summary>
        public static GameDialogs Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Checked again under the lock, because another thread may have created
                        // the instance while this one waited.
                        if (_instance == null)
                        {
                            _instance = new GameDialogs();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs once before any static member of the class is used, which guarantees _lock exists
        /// before Instance first locks on it.
        /// </summary>
        static GameDialogs()
        {
            _lock = new object();
        }
        private GameDialogs()
        {

        }
        #region DialogFactory

        /// <summary>
        /// Shows a plain message box in one of two styles, chosen by UISettings.UseLargeMessageBox.
        /// overLayer selects the Over layer instead of the Dialogs layer. callbackFunction is
        /// forwarded unchanged to the box. okText defaults to empty and closeText to "Ok", and both
        /// are passed through as given.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowPrettyMessageBox(string message, string okText = "", string closeText = "Ok", Action<bool> callbackFunction = null, CrusadersGameController controller = null, bool overLayer = false)
        {
            UnityGameEngine.Dialogs.Dialog dialog;

            // Both branches take the same Show arguments. Only the concrete dialog type differs,
            // and the method returns it as the base Dialog type.
            if (UISettings.UseLargeMessageBox)
            {
                dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<UnityGameEngine.Dialogs.MessageBoxLarge>(overLayer ? UnityGameEngine.Dialogs.DialogManager.UseLayer.Over : UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                ((UnityGameEngine.Dialogs.MessageBoxLarge)dialog).Show(message, okText, closeText, callbackFunction);

            }
            else
            {
                dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<PrettyMessageBox>(overLayer ? UnityGameEngine.Dialogs.DialogManager.UseLayer.Over : UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                ((PrettyMessageBox)dialog).Show(message, okText, closeText, callbackFunction);
            }

            return dialog;

        }
        /// <summary>
        /// Opens the new-adventure notification for the given adventure and returns it typed as
        /// NewAdventureNotification, so the caller can use members specific to that type.
        /// </summary>
        public NewAdventureNotification ShowNewAdventureNotification(AdventureDef adventure, Action callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<NewAdventureNotification>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(adventure, callback);

            return dialog;
        }

        /// <summary>
        /// Passes the controller, the adventure and the optional confirm callback to the soft-reset
        /// reminder. The result keeps its concrete type.
        /// </summary>
        public SoftReset.SoftResetReminderDialog ShowSoftResetReminderDialog(CrusadersGameController controller, AdventureDef adventure, Action confirmCallback = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SoftReset.SoftResetReminderDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(controller, adventure, confirmCallback);

            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowDisclaimerDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<DisclaimerDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// Init receives the user data and Show takes no arguments, so the Init-then-Show order
        /// used here is what gets that data to the dialog. The same pattern appears in several
        /// methods below.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowChangelogDialog(UserData userData)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ChangelogDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(userData);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// Shows the loading error dialog with the given message text on the normal Dialogs layer.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowLoadingError(string message)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<LoadingExceptionDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(message);
            return dialog;
        }

        /// <summary>
        /// Opens the news dialog on the Over layer rather than the Dialogs layer, and passes the
        /// user data straight to Show.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowNewsDialog(UserData userData)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<News.NewsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
            dialog.Show(userData);
            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowJournalDialog(CrusadersGameController controller)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<JournalDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller);
            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowGuidebookDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<GuidebookDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// The callback gets a bool result from the abandon-campaign dialog. This class does not
        /// interpret it.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowAbandonCampaignDialog(Action<bool> callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<AbandonCampaignDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(callback);

            return dialog;
        }

        /// <summary>
        /// Hands the specialization choices to the dialog together with the callback that later
        /// receives the chosen UpgradeDef. Show takes the controller last, unlike this method's own
        /// parameter order.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSpecializationDialog(CrusadersGameController controller, List<UpgradeDef> choices, Action<UpgradeDef> callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<Specialization.SpecializationDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(choices, callback, controller);

            return dialog;
        }
        /// <summary>
        /// Shows the soft-reset warning for the given reset info. forceComplete defaults to false
        /// and is forwarded unchanged.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSoftResetWarningBox(UserResetHandler.ResetInfo resetInfo, Action<bool> callback, bool forceComplete = false)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SoftReset.SoftResetWarningDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(resetInfo, callback, forceComplete);
            return dialog;
        }
        /// <summary>
        /// Fetches the soft-reset warning dialog type on the same Dialogs layer that
        /// ShowSoftResetWarningBox uses, and calls Hide(false) on it. This pairs it with that show
        /// call.
        /// </summary>
        public void HideSoftResetWarningBox()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SoftReset.SoftResetWarningDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Hide(false);
        }
        
        /// <summary>
        /// Unlike ShowPrettyMessageBox, this box takes a title, and okText has no default.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowGuidebookMessageBox(string title, string message, string okText, Action<bool> callbackFunction = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<GuidebookMessageBox>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(title, message, okText, callbackFunction);
            return dialog;

        }
        /// <summary>
        /// On console the hero info is shown as a ChampionInfoDialog; elsewhere as a
        /// HeroInfoDialogPanel. Both get Init(hero, gameController) followed by Show(x, y) at the
        /// given screen position.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowHeroInfoPanelDialog(Hero hero, CrusadersGameController gameController, float x, float y, Action<Hero> heroInitCallback = null)
        {

            if (GameSettings.IsConsole)
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ChampionInfoDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                dialog.Init(hero, gameController);
                dialog.Show(x, y);
                return dialog;
            }
            else
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<HeroInfoDialogPanel>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                dialog.Init(hero, gameController);
                dialog.Show(x, y);
                return dialog;
            }
        }
        /// <summary>
        /// The full settings dialog opens on the Over layer and is initialized with the controller
        /// before it is shown.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSettingsDialog(CrusadersGameController gameController)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SettingsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
            dialog.Init(gameController);
            dialog.Show();
            return dialog;
        }

        public UnityGameEngine.Dialogs.Dialog ShowLinkedAccountDialog(CrusadersGameController controller)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<LinkedAccountDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(controller);
            dialog.Show();
            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowLinkInfoDialog(UserData userData)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<LinkInfoDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(userData);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// OnCloseCallback goes to Init, not to Show, so it is fixed before the achievements dialog
        /// appears.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowAchievementsDialog(CrusadersGameController gameController, Action OnCloseCallback = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<Achievements.AchievementsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController, OnCloseCallback);
            dialog.Show();
            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowAdventureDetailsDialog(CrusadersGameController gameController)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<Adventure.AdventureDetailsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(gameController);
            dialog.Show();
            return dialog;
        }
        public UnityGameEngine.Dialogs.Dialog ShowCreditsDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CreditsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Init stores the title and the callback that will receive the entered string. Show then
        /// displays the box.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSingleLineInputBox(string title, Action<string> callbackFunction = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SingleLineInputBox>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(title, callbackFunction);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// allowClose defaults to false and is forwarded to the campaign map with the controller,
        /// the objective handler and the optional callback.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowCampaignMapDialog(CrusadersGameController controller, UserObjectiveHandler objectiveHandler, Action callbackFunction = null, bool allowClose = false)
        {
            CampaignMap.CampaignMapDialog dialog = null;

            dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CampaignMap.CampaignMapDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(controller, objectiveHandler, callbackFunction, allowClose);

            return dialog;

        }
        /// <summary>
        /// Passes the number of available auto-credit coupons straight to the dialog. This class
        /// does not check or clamp the count.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowAutoCreditCoupon(CrusadersGameController controller, int numAutoCreditCouponsAvailable)
        {
            AutoCreditCouponDialog dialog = null;

            dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<AutoCreditCouponDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(controller, numAutoCreditCouponsAvailable);

            return dialog;
        }
        /// <summary>
        /// Opens a location's adventure list with a reference back to the campaign map dialog that
        /// launched it. selectFirstAvailable is forwarded unchanged.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowLocationAdventuresDialog(CampaignMap.CampaignMapDialog mapDialog, LocationDef locationDef, List<AdventureDef> adventures, UserObjectiveHandler objectiveHandler, bool selectFirstAvailable, Action callback)
        {
            CampaignMap.LocationAdventuresDialog dialog = null;

            dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CampaignMap.LocationAdventuresDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);

            dialog.Show(mapDialog, locationDef, adventures, objectiveHandler, selectFirstAvailable, callback);

            return dialog;

        }

        /// <summary>
        /// Shows SettingsDialog on the Dialogs layer with a bare Show call. ShowSettingsDialog
        /// instead uses the Over layer and calls Init(gameController) first.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSettingsDropDownDialog(float x, float y, Action<bool> callbackFunction = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SettingsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// packPurchased receives the deal details back from the package deals dialog.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowPackageDealsDialog(UserPackageDealsHandler.PackageDealDetails def, Action<UserPackageDealsHandler.PackageDealDetails> packPurchased, CrusadersGameController controller)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<PackageDealsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(def, packPurchased, controller);
            return dialog;

        }


        /// <summary>
        /// Picks the shop variant with UISettings.LargeShopDialog. The result is held in a
        /// ShopDialog variable, so ShopDialogFullScreen must derive from ShopDialog, which lets
        /// both variants share the single Show call below. loadForEvent and chestDialog default to
        /// null and are forwarded unchanged.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowShopDialog(ActiveCampaignData activeCampaign, CrusadersGameController gameController, SpecialEventHandler loadForEvent = null, OpenChestDialog chestDialog = null)
        {
            ShopDialog dialog;
            if(UISettings.LargeShopDialog)
            {
                dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ShopDialogFullScreen>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            }
            else
            {
                dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ShopDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            }

            dialog.Show(activeCampaign, gameController, loadForEvent, chestDialog);
            return dialog;
        }
        /// <summary>
        /// Reuses DontShowAgainDialog with "Ok" and "Cancel" buttons. posX and posY stay nullable
        /// and are passed through. The two callbacks are separate: one receives the button choice
        /// and the other the toggle state.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowShopSoftPurchaseWarningDialog(string bodyText, int? posX = null, int? posY = null, Action<bool> buttonCallback = null, Action<bool> toggleCallback = null)
        {
            DontShowAgainDialog dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<DontShowAgainDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(bodyText, posX, posY, buttonCallback, toggleCallback, "Ok", "Cancel");
            return dialog;
        }

        /// <summary>
        /// Same DontShowAgainDialog as the soft-purchase warning, but with null positions and
        /// "Yep"/"Nope" button labels. Here the button callback is required.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowResetUpgradeWarningMessage(string bodyText, Action<bool> buttonCallback, Action<bool> toggleCallback = null)
        {
            DontShowAgainDialog dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<DontShowAgainDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(bodyText, null, null, buttonCallback, toggleCallback, "Yep", "Nope");
            return dialog;
        }

         

        /// <summary>
        /// loot defaults to null and is forwarded unchanged. The chest dialog is returned typed as
        /// OpenChestDialog, which is the type ShowShopDialog accepts as its chestDialog argument.
        /// </summary>
        public OpenChestDialog ShowOpenChestDialog(CrusadersGameController controller, List<UserLootHandler.ChestLootDetails> loot = null)
        {
            OpenChestDialog dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<OpenChestDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, loot);
            return dialog;

        }
        /// <summary>
        /// On console, inventory opens as the Inventory mode of the console modal menu rather than
        /// as an InventoryDialog. The ConsoleModalMenuDialog result is returned as a Dialog, so
        /// either way the caller gets the base type.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowInventoryDialog(CrusadersGameController controller)
        {
            if (GameSettings.IsConsole)
            {
                return ShowConsoleModalMenuDialog(controller, ConsoleModalMenuDialog.Mode.Inventory);
            }
            else
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<InventoryDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                dialog.Show(controller);
                return dialog;
            }
        }
        /// <summary>
        /// Only console has a buffs dialog here. On any other platform no dialog is opened and the
        /// method returns null, so callers must null-check the result.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowBuffsDialog(CrusadersGameController controller)
        {
            if (GameSettings.IsConsole)
            {
                return ShowConsoleModalMenuDialog(controller, ConsoleModalMenuDialog.Mode.Buffs);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// startX and startY are nullable positions passed through unchanged. confirmCallback
        /// receives an int from the item select dialog.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowInventoryItemSelectDialog(InventoryItemData data, int? startX = null, int? startY = null, Action<int> confirmCallback = null, Action cancelCallback = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<InventoryItemSelectDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(data, startX, startY, confirmCallback, cancelCallback);
            return dialog;
        }

        /// <summary>
        /// A general yes/no dialog with many optional settings. Every argument is forwarded in the
        /// same order to GenericConfirmationDialog.Show. yesText defaults to "Ok" and noText to
        /// empty. highlightColor and autoConfirmTimer stay null unless the caller sets them.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowGenericConfirmationDialog(string bodyText, string titleText = "", string yesText = "Ok", string noText = "", string iconGraphicName = "", int? startX = null, int? startY = null, Action confirmCallback = null, Action cancelCallback = null, Color? highlightColor = null, float? autoConfirmTimer = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<GenericConfirmationDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(bodyText, titleText, yesText, noText, iconGraphicName, startX, startY, confirmCallback, cancelCallback, highlightColor, autoConfirmTimer);

            return dialog;
        }



        /// <summary>
        /// After Show, the special event dialog is also registered with
        /// DialogManager.AddDialogToUpdate. It is the only dialog this class registers that way.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSpecialEventDialog(SpecialEventHandler specialEvent)
        {
            var specialEventDialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SpecialEventDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            specialEventDialog.Show(specialEvent);
            UnityGameEngine.Dialogs.DialogManager.Instance.AddDialogToUpdate(specialEventDialog);
            return specialEventDialog;
        }
        /// <summary>
        /// The FAQ gets the event through Init and then a parameterless Show, unlike
        /// ShowSpecialEventDialog, which passes the event to Show directly.
        /// </summary>
        public UnityGameEngine.Dialogs.Dialog ShowSpecialEventFAQDialog(SpecialEventHandler specialEvent)
        {
            var specialEventFAQDialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<EventFAQDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            specialEventFAQDialog.Init(specialEvent);
            specialEventFAQDialog.Show();
            return specialEventFAQDialog;
        }

        #endregion
        #region ToolTips
        /// <summary>
        /// Re-initializes the shared tooltip with the data and alignment (Init's third argument is
        /// fixed to true), then shows it on the UI layer from DialogManager at x, y. By default it
        /// is placed Above that point. A second call reuses the same object instead of opening
        /// another tooltip.
        /// </summary>
        public void ShowColoredToolTip(ToolTipData data, int x, int y, string textAlignment = null, ColoredGameToolTip.Position position = ColoredGameToolTip.Position.Above)
        {
            ColoredGameToolTip.Init(data, textAlignment, true);
            ColoredGameToolTip.Show(UnityGameEngine.Dialogs.DialogManager.Instance.GetUILayer(), x, y, position);
        }
        #endregion
        #region MiscPopups
        /// <summary>
        /// Shows the gold-doubled popup for the given gold amount and returns it with its concrete
        /// type.
        /// </summary>
        public GoldDoubledMessage ShowGoldDoubledMessage(double gold)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<GoldDoubledMessage>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(gold);
            return dialog;

        }

        /// <summary>
        /// Passes both idol amounts and the bool callback to the ad buff prompt unchanged.
        /// </summary>
        public IdlesAdBuffPrompt ShowIdlesAdBuffPrompt(int idols, int adIdols, Action<bool> callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<IdlesAdBuffPrompt>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(idols, adIdols, callback);
            return dialog;
        }

        /// <summary>
        /// secondsAway and goldAmount are forwarded as given. This class does no conversion or
        /// formatting of them.
        /// </summary>
        public WelcomeBackDialog ShowWelcomeBackDialog(int secondsAway, double goldAmount)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<WelcomeBackDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(secondsAway, goldAmount);
            return dialog;
        }

        #endregion
        #region Admin
        /// <summary>
        /// Opens the admin dialog with no arguments and returns its concrete type.
        /// </summary>
        public CrusadersGame.Dialogs.Admin.AdminDialog ShowAdminDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.Admin.AdminDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
            return dialog;
        }
        /// <summary>
        /// Opens the debug report dialog. The callback is handed to the dialog's Show.
        /// </summary>
        public CrusadersGame.Dialogs.DebugReport.DebugReportDialog ShowDebugReportDialog(Action callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.DebugReport.DebugReportDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(callback);
            return dialog;
        }
        public CrusadersGame.Dialogs.Admin.TestingDialog ShowTestingDialog(CrusadersGameController controller)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.Admin.TestingDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller);
            return dialog;
        }

        /// <summary>
        /// Passes both the controller and the Game instance to the dialog.
        /// </summary>
        public Alpha.AlphaDialog ShowAlphaDialog(CrusadersGameController controller, Game game)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.Alpha.AlphaDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, game);
            return dialog;
        }
        #endregion

        /// <summary>
        /// Hides the same tooltip instance that ShowColoredToolTip initializes and shows.
        /// </summary>
        public void HideColoredToolTip()
        {
            ColoredGameToolTip.Hide();
        }

        /// <summary>
        /// From here on, most methods return void, so callers get no handle to the dialog they
        /// opened.
        /// </summary>
        public void ShowStatsDialog(ActiveCampaignData activeCampaignData)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<StatsDialogLarge>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(activeCampaignData);
        }

        public void ShowPromoDialog(CrusadersGameController gameController, SpecialEventHandler specialEvent)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<PromoDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(gameController, specialEvent);
        }
        /// <summary>
        /// Forwards the chest type, the amount and the loot list to the multi-chest dialog. The
        /// callback is passed to its Show.
        /// </summary>
        public void ShowMultiChestOpenDialog(ChestTypeDef chestTypeId, int amount, List<UserLootHandler.ChestLootDetails> loot, Action callbackFunction)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<MultiChestOpenDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(chestTypeId, amount, loot, callbackFunction);
        }

        public void ShowBuffUpDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<BuffUpDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
        }

        public void ShowSelectLanguageDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<SelectLanguageDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
        }

        /// <summary>
        /// Both permission dialogs report through a PermissionsDialog.PermissionsDialogResult
        /// callback. This one receives the key of the description text.
        /// </summary>
        public void ShowPermissionsDialog(CrusadersGameController controller, string descTextKey, Action<PermissionsDialog.PermissionsDialogResult> callbackFunction)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<PermissionsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, descTextKey, callbackFunction);
        }

        /// <summary>
        /// Counterpart of ShowPermissionsDialog. It opens the risks dialog with the key of the
        /// risks text and uses the same result type for its callback.
        /// </summary>
        public void ShowPermissionsRisksDialog(CrusadersGameController controller, string risksTextKey, Action<PermissionsDialog.PermissionsDialogResult> callbackFunction)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<PermissionsRisksDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, risksTextKey, callbackFunction);
        }

        public void ShowGameCenterRequiredDialog(Action<bool> callbackFunction)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<GameCenterRequiredDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(callbackFunction);
        }

        /// <summary>
        /// On console, blessings open as the Blessings mode of the console modal menu. ForceConvert
        /// is applied only after the menu is shown, and only when forceConvert is true. Elsewhere,
        /// the blessings store receives both force values directly in Show. forceConvertCurrency
        /// may be null when the caller leaves the default.
        /// </summary>
        public void ShowBlessingsDialog(CrusadersGameController controller, bool forceConvert = false, ResetCurrencyDef forceConvertCurrency = null)
        {
            if (GameSettings.IsConsole)
            {
                var dialog = ShowConsoleModalMenuDialog(controller, ConsoleModalMenuDialog.Mode.Blessings);
                if (forceConvert)
                {
                    dialog.ForceConvert(forceConvertCurrency);
                }
            }
            else
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.BlessingsStore.BlessingsStoreDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
                dialog.Show(controller, forceConvert, forceConvertCurrency);
            }
        }

        /// <summary>
        /// message defaults to null and is forwarded to the chat user message dialog with the user
        /// and the chat handler.
        /// </summary>
        public void ShowUserMessageDialog(ChatUserDef user, ChatHandler.ChatHandler handler, ChatMessageDef message = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ChatUserMessageDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(user, handler, message);
        }

        /// <summary>
        /// On both platforms the main menu goes on the Over layer. Console uses
        /// ConsoleMainMenuDialog, and other platforms use MainMenuDialog.
        /// </summary>
        public void ShowMainMenuDialog(CrusadersGameController controller)
        {
            if (GameSettings.IsConsole)
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ConsoleMainMenuDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
                dialog.Show(controller);
            }
            else
            {
                var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<MainMenuDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
                dialog.Show(controller);
            }
        }

        /// <summary>
        /// Shared entry for the console modal menu, used by ShowInventoryDialog, ShowBuffsDialog
        /// and ShowBlessingsDialog with their own modes. When no mode is given it opens in
        /// Inventory mode.
        /// </summary>
        public ConsoleModalMenuDialog ShowConsoleModalMenuDialog(CrusadersGameController controller, ConsoleModalMenuDialog.Mode mode = ConsoleModalMenuDialog.Mode.Inventory)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ConsoleModalMenuDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, mode);
            return dialog;
        }

        public void ShowHeroEquipment(CrusadersGameController controller)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<EquipmentCollectionDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller);
        }

        /// <summary>
        /// The callback passed in is handed to the terms of service dialog as its only argument.
        /// </summary>
        public void ShowTermsOfServiceDialog(Action<bool> birthdayConfirmedAction)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<TermsOfServiceDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(birthdayConfirmedAction);
        }

        /// <summary>
        /// Delegates straight to DialogManager. This class keeps no list of open dialogs of its
        /// own.
        /// </summary>
        public void DismissReloadDialogs()
        {
            UnityGameEngine.Dialogs.DialogManager.Instance.DismissReloadDialogs();
        }

        public void ShowNewsletterDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<NewsletterDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
            dialog.Show();
        }

        /// <summary>
        /// Init receives the packs, the controller, the top notification and the layout settings,
        /// and Show then displays the dialog. title defaults to "Starter Packs" when the caller
        /// does not supply one.
        /// </summary>
        public void ShowStarterPackDialog(List<UserPackageDealsHandler.PackageDealDetails> data, CrusadersGameController controller, TopNotification<List<UserPackageDealsHandler.PackageDealDetails>> notifications, bool isInnerContainer = false, string title = "Starter Packs")
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<StarterPackDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Init(data, controller, notifications, isInnerContainer, title);
            dialog.Show();
        }

        public void ShowRateUsDialog()
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<RateUsDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show();
        }

        /// <summary>
        /// The referral dialog opens on the Over layer with the reward def and the promotion def.
        /// </summary>
        public void ShowReferralsDialog(ReferralRewardDef def, MarketingPromotionDef promo)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CrusadersGame.Dialogs.Referrals.RecruitAFriendDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Over);
            dialog.Show(def, promo);
        }

        /// <summary>
        /// Forwards the hero list, callback and display options to the selector. By default it uses
        /// LargeHero display with loot and specializations hidden.
        /// </summary>
        public void ShowHeroSelectorDialog(CrusadersGameController controller, string descText, IEnumerable<Hero> heroes, Action<Hero> callback, HeroSelectorItem.DisplayType mode = HeroSelectorItem.DisplayType.LargeHero, bool showLoot = false, bool showSpecializations = false)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<HeroSelectorDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, descText, heroes, callback, mode, showLoot, showSpecializations);
        }

        /// <summary>
        /// bgModeData is passed as an untyped object next to bgMode. This class does not check that
        /// the two match.
        /// </summary>
        public CardUpgradeDialog ShowCardUpgradeDailog(CrusadersGameController controller, string title, string desc, string confirmText, CardUpgradeDialog.BGMode bgMode, object bgModeData, Action callback)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<CardUpgradeDialog>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(controller, title, desc, confirmText, bgMode, bgModeData, callback);
            return dialog;
        }

        /// <summary>
        /// The familiar purchase confirmation takes optional start coordinates and a bool confirm
        /// callback, all forwarded to its Show.
        /// </summary>
        public ConfirmPurchaseFamiliar ShowConfirmPurchaseFamiliarDialog(FamiliarDef data, int? startX = null, int? startY = null, Action<bool> confirmCallback = null)
        {
            var dialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetDialog<ConfirmPurchaseFamiliar>(UnityGameEngine.Dialogs.DialogManager.UseLayer.Dialogs);
            dialog.Show(data, startX, startY, confirmCallback);
            return dialog;
        }
    }
}
