/*
 * Shows the adventures of one campaign map location in a two-pane dialog: a scrolling list on the
 * left and a details panel on the right with a start button. Each main objective is listed with
 * its own variants beneath it. Show stores the map dialog, the objective handler and the close
 * callback, then calls SetAdventures. SetAdventures rebuilds the ordered list, refills the scroll
 * pane, lays out the dialog, picks a selection and works out a scroll position. The scroll pane
 * creates list rows on demand through GetListItem and gives them back through ReturnListItem. The
 * two checkboxes write user options and call SetAdventures again, keeping the current selection.
 * Show must run before any click, start or selection handler, because those handlers dereference
 * mapDialog.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.Dialogs.Settings;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
  public class LocationAdventuresDialog : Dialog
  {
    /// <summary>
    /// Fixed size used by UpdateDisplay and by the details panel sizing in AdventureItemSelected;
    /// the width and height passed to Layout are ignored for the list height, which always uses
    /// FixedHeight.
    /// </summary>
    readonly int FixedWidth = 820;
    readonly int FixedHeight = 600;
    static readonly int DividerHeightDiff = 10;
    static readonly int BorderPadding = 8;
    /// <summary>
    /// Fraction of the width that lies left of the divider; with width 820 and a divider 20 wide,
    /// the divider sits at (820 - 20) * 0.4 = 320.
    /// </summary>
    static readonly float DividerOffset = .4f;
    protected Action callbackFunction;

    protected Drawable background = new Drawable("BGThick_Solid");
    protected Drawable divider = new Drawable("BGThick_Solid_BreakLine");
    protected Drawable horzDivider = new Drawable("BGThick_Solid_BreakLineHorz");
    protected Drawable title = new Drawable("UIPhone_CampaignObjectivesTitle");
    protected DrawableButton close = new DrawableButton("CornerCloseButton", string.Empty);
    protected TitledCheckbox hideCompleteVariants = new TitledCheckbox(true);
    protected TitledCheckbox hideLockedVariants = new TitledCheckbox(true);
    /// <summary>
    /// The list is keyed by AdventureDef; the drawable rows are supplied and taken back through the
    /// DisplayItemSource and DisplayItemReturn delegates set in the constructor.
    /// </summary>
    ScrollWindow<AdventureDef> scrollPane = new ScrollWindow<AdventureDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

    protected CampaignObjectiveDetailsPanel detailsPanel = new CampaignObjectiveDetailsPanel();

    ObjectPool<LocationAdventureListItem> itemPool = new ObjectPool<LocationAdventureListItem>();
    /// <summary>
    /// Holds the rows currently handed out to the scroll pane, so that a selection change can
    /// re-highlight every visible row.
    /// </summary>
    List<LocationAdventureListItem> activeItems = new List<LocationAdventureListItem>();
    /// <summary>
    /// Gap below each row; the larger gap follows the last variant of a group. UpdateAdventures and
    /// SetAdventures must add the same heights and gaps, or the computed scroll position drifts
    /// away from the row.
    /// </summary>
    const int item_padding_y = 5;
    const int item_padding_y_lastvar = 13;
    List<AdventureDef> allAdventures = new List<AdventureDef>();
    List<AdventureDef> availableAdventures = new List<AdventureDef>();
    AdventureDef selectedAdventure;
    UserObjectiveHandler objectiveHandler;

    int ScrollItemWidth;
    /// <summary>
    /// Scratch lists filled by SortAdventures. subsequentVariants holds the IDs of variants that
    /// are not the first under their main. lastVariants holds the ID of the last variant of each
    /// main, or 0 for a main without variants.
    /// </summary>
    List<AdventureDef> mains = new List<AdventureDef>();
    List<AdventureDef> variants = new List<AdventureDef>();
    HashSet<int> subsequentVariants = new HashSet<int>();
    HashSet<int> lastVariants = new HashSet<int>();
    CampaignMapDialog mapDialog;
    /// <summary>
    /// Fraction from 0 to 1 of the total list height at which the selected row starts; it is
    /// written at the end of SetAdventures and applied by UpdateAdventures.
    /// </summary>
    float newScrollPercent;

    public Action OnNewObjectiveStarted;

    public LocationAdventuresDialog(Drawable parentClip)
      : base(parentClip)
    {
      title = new Drawable();
      title.Tint = Color.yellow;
      title.SetText("Campaign Map", "Tiamat36", "left", 1);
      name = "Location Adventure Dialog";
      background.NineRect = Drawable.DefaultNineRect;
      divider.NineRect = Drawable.DefaultNineRect;
      horzDivider.NineRect = Drawable.DefaultNineRect;

      addChild(background);
      addChild(divider);
      addChild(horzDivider);
      addChild(close);
      addChild(detailsPanel);
      addChild(scrollPane);
      addChild(hideCompleteVariants);
      addChild(hideLockedVariants);

      scrollPane.IsGamepadTraversible = true;

      detailsPanel.OnStart = StartSelectedAdventure;
      close.OnClick += CloseClicked;

      hideCompleteVariants.OnClick = HideCompleteClicked;
      hideCompleteVariants.Selected = UserOptions.HideCompletedVariants;

      hideLockedVariants.OnClick = HideLockedClicked;
      hideLockedVariants.Selected = UserOptions.HideLockedVariants;

      scrollPane.DisplayItemSource = GetListItem;
      scrollPane.DisplayItemReturn = ReturnListItem;

      // On console the close button is removed and a bottom bar holding only the default buttons
      // is added; Layout places that bar below the dialog.
      if (GameSettings.IsConsole)
      {
        // No close button on console
        removeChild(close);

        // Setup the gamepad button bar
        var contextMenuData = new ConsoleButtonData[]
        {
        };

        // Add in the default buttons
        SetBottomContextMenu(contextMenuData, true);
        addChild(bottomContextMenu);
      }
    }

    public DrawableButton StartButton
    {
      get { return detailsPanel.StartButton; }
    }

    void HideCompleteClicked()
    {
      UserOptions.HideCompletedVariants = hideCompleteVariants.Selected;
      // Persists the choice and rebuilds the list with false, so the current selection is kept if
      // it is still listed.
      UserOptions.SkipHideCompletedVariantsNextLoad = true;
      SetAdventures(false);
    }

    void HideLockedClicked()
    {
      UserOptions.HideLockedVariants = hideLockedVariants.Selected;
      UserOptions.SkipHideLockedVariantsNextLoad = true;
      SetAdventures(false);
    }

    void StartSelectedAdventure()
    {
      // The DPS message is disabled before the guards below, so it happens even when the start is
      // refused.
      if (GameSettings.IsConsole && mapDialog.Controller != null)
      {
        mapDialog.Controller.GameScreen.UIController.BottomBar.DpsMessageSetEnabled(false);
      }

      if (mapDialog.Waiting)
      {
        return;
      }

      // Event adventures need enough event tokens; EventTokenCost is read with .Value, so it must
      // be set whenever EventID is set.
      if (selectedAdventure.EventID != null)
      {
        var eventHandler = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(selectedAdventure.EventID.Value);
        if (selectedAdventure.EventTokenCost.Value > eventHandler.EventToken.UserCount)
        {
          GameDialogs.Instance.ShowPrettyMessageBox("You do not have enough "
              + eventHandler.EventToken.NamePlural + " to start this objective.",
              "Aww", "Shucks");
          return;
        }
      }
      // An adventure is started only when none is in progress; Hide then also runs the close
      // callback given to Show.
      if (objectiveHandler.CurrentAdventure == null)
      {
        objectiveHandler.SelectAdventure(selectedAdventure, AdventureStarted);
        Hide();
      }
      else
      {
        DialogManager.Instance.ShowMessageBox("TODO: Add message here about having to reset before starting a new objective.", "OK", "Right");
      }
    }

    /// <summary>
    /// The success flag is not checked; the reset handler is notified and OnNewObjectiveStarted is
    /// raised in either case.
    /// </summary>
    void AdventureStarted(bool success)
    {
      CrusadersGame.User.UserData.Instance.ResetHandler.NewObjectiveSelected();
      if (OnNewObjectiveStarted != null)
      {
        OnNewObjectiveStarted.Invoke();
      }
    }

    public void UpdateAdventures()
    {
      // Row width is the left pane width minus the scroll bar and one and a half paddings; for
      // example, with a divider 20 wide and a scroll bar 16 wide: (int)(800 * 0.4) - 16 - 12 =
      // 292.
      LocationAdventureListItem.BoxWidth = (int)((FixedWidth - divider.Width) * DividerOffset) - (int)scrollPane.ScrollBar.Width - 3 * BorderPadding / 2;
      scrollPane.Clear();
      foreach (AdventureDef def in availableAdventures)
      {
        // Variant rows use the variant height and main rows the standard height, and each row adds
        // its gap; SetAdventures sums exactly these values.
        var itemHeight = def.VariantAdventureID > 0 ? LocationAdventureListItem.BoxVariantHeight : LocationAdventureListItem.BoxHeight;
        var itemPadding = lastVariants.Contains(def.ID) ? item_padding_y_lastvar : item_padding_y;
        scrollPane.AddItem(def, LocationAdventureListItem.BoxWidth, itemHeight + itemPadding);
      }
      scrollPane.SetScrollPercent(newScrollPercent);
    }

    void ReturnListItem(Drawable returnItem)
    {
      // The row is removed from activeItems before it is pooled, so later selection updates touch
      // only rows that are on screen.
      activeItems.Remove((LocationAdventureListItem)returnItem);
      itemPool.ReturnObject((LocationAdventureListItem)returnItem);
    }

    Drawable GetListItem(AdventureDef def)
    {
      LocationAdventureListItem listItem = itemPool.GetNextObject();

      listItem.SetBounds(scrollPane.Mask);
      // The third argument marks variants that are not the first of their group, as recorded by
      // SortAdventures.
      listItem.Init(def, AdventureItemSelected, subsequentVariants.Contains(def.ID));
      listItem.SetSelected(def == selectedAdventure);
      activeItems.Add(listItem);

      return listItem;
    }

    public void AdventureItemSelected(AdventureDef def)
    {
      AdventureItemSelected(def, false);
    }

    /// <summary>
    /// force bypasses only the tutorial guard; while the map dialog is waiting, every selection is
    /// ignored. The details panel gets the area right of the divider: 820 - (int)(820 * 0.4) - 4 =
    /// 488 wide and 600 - 16 = 584 high.
    /// </summary>
    public void AdventureItemSelected(AdventureDef def, bool force)
    {
      if (mapDialog.Waiting) { return; }
      if (mapDialog.TutorialState != null && !force) { return; }

      foreach (LocationAdventureListItem item in activeItems)
      {
        item.SetSelected(item.currentDef == def);
      }

      selectedAdventure = def;
      var width = FixedWidth - (int)(FixedWidth * DividerOffset) - BorderPadding / 2;
      var height = FixedHeight - (2 * BorderPadding);
      detailsPanel.Init(def, false, width: width, height: height, campaignsForRequirements: mapDialog.UserCampaignDefs);
    }

    public void CloseClicked()
    {
      if (mapDialog.Waiting) { return; }
      if (mapDialog.TutorialState != null) { return; }

      Hide();
    }

    /// <summary>
    /// Every path that closes the dialog runs the callback from Show first, including starting an
    /// adventure.
    /// </summary>
    public override void Hide(bool instant = false)
    {
      if (callbackFunction != null)
      {
        callbackFunction();
      }

      base.Hide(instant);
    }

    public LocationDef LocationDef { get; private set; }

    public virtual void Show(
        CampaignMapDialog mapDialog,
        LocationDef locationDef, List<AdventureDef> availableAdventures,
        UserObjectiveHandler objectiveHandler,
        bool selectFirstAvailable,
        Action callbackFunction)
    {
      LocationDef = locationDef;
      this.mapDialog = mapDialog;
      this.callbackFunction = callbackFunction;
      this.objectiveHandler = objectiveHandler;
      allAdventures = availableAdventures;

      title.SetText(locationDef.Name, "Tiamat36", "left", 1.0f);

      var checkboxTextColor = new Color(0.8f, 0.8f, 0.8f);
      hideCompleteVariants.Init("Hide Completed", "Verdana14");
      hideCompleteVariants.SetTextTint(checkboxTextColor);
      hideLockedVariants.Init("Hide Locked", "Verdana14");
      hideLockedVariants.SetTextTint(checkboxTextColor);

      if (GameSettings.IsConsole)
      {
        hideCompleteVariants.Init("Hide Completed", "Tiamat14");
        hideLockedVariants.Init("Hide Locked", "Tiamat14");
      }

      hideCompleteVariants.Selected = UserOptions.HideCompletedVariants;
      hideLockedVariants.Selected = UserOptions.HideLockedVariants;

      // The list is built and laid out before the dialog is attached to its parent and shown.
      SetAdventures(selectFirstAvailable);

      Active = true;
      parentClip.addChild(this);
      ShowDialog();
      DialogManager.Instance.AddDialogToUpdate(this);
    }

    public override void FinishSlide()
    {
      // The map dialog is told once the slide-in animation completes.
      mapDialog.LocationDialogShown(this);
      base.FinishSlide();
    }

    void SetAdventures(bool selectFirstAvailable)
    {
      SortAdventures();
      UpdateAdventures();
      UpdateDisplay();

      AdventureDef selectDef = null;

      // With selectFirstAvailable, the first listed adventure that is unlocked, not already
      // completed unless repeatable, and affordable is chosen. Otherwise the previous selection is
      // kept if it is still listed; if a hide filter removed it, its main objective (the entry
      // whose ID equals its VariantAdventureID) is chosen instead.
      if (selectFirstAvailable)
        selectDef = availableAdventures.FirstOrDefault(a => !a.Locked && (!a.PreviouslyCompleted || a.Repeatable) && a.UserSatisfiesCosts());
      else if (selectedAdventure != null)
      {
        if (availableAdventures.Contains(selectedAdventure))
          selectDef = selectedAdventure;
        else
          selectDef = availableAdventures.FirstOrDefault(a => selectedAdventure.VariantAdventureID == a.ID);
      }

      // The final fallback is the first entry, so the list needs at least one adventure; an empty
      // list throws here.
      if (selectDef == null)
        selectDef = availableAdventures[0];

      // force is true so that a tutorial state does not block the selection that Show or the
      // checkboxes need.
      AdventureItemSelected(selectDef, true);

      // Find the scroll percent to display the same def that was selected before the reset
      var scrollTo = 0f;
      var totalHeight = 0f;
      var foundSelected = false;
      // Sums row heights and gaps in display order up to the selected row. For example, with main
      // A (height H, no variants, gap 5) followed by main B (height H), selecting B gives scrollTo
      // = H + 5.
      foreach (var def in availableAdventures)
      {
        if (def == selectedAdventure && !foundSelected)
        {
          scrollTo = totalHeight;
          foundSelected = true;
        }

        totalHeight += def.VariantAdventureID > 0 ? LocationAdventureListItem.BoxVariantHeight : LocationAdventureListItem.BoxHeight;
        totalHeight += lastVariants.Contains(def.ID) ? item_padding_y_lastvar : item_padding_y;
      }

      newScrollPercent = scrollTo / totalHeight;
    }
    void SortAdventures()
    {
      availableAdventures.Clear();
      mains.Clear();
      variants.Clear();
      subsequentVariants.Clear();
      lastVariants.Clear();

      // Get all available adventures
      foreach (AdventureDef def in allAdventures)
      {
        // A VariantAdventureID of 0 or less marks a main objective, and mains are never filtered.
        // Variants are dropped when completed or locked and the matching option is on, unless they
        // are free play.
        if (def.VariantAdventureID <= 0)
        {
          mains.Add(def);
        }
        else
        {
          bool hideForComplete = def.PreviouslyCompleted && UserOptions.HideCompletedVariants;
          bool hideForLocked = def.Locked && UserOptions.HideLockedVariants;
          if (def.IsFreePlay || (!hideForComplete && !hideForLocked))
            variants.Add(def);
        }
      }

      // Sort by ID
      mains.Sort(delegate(AdventureDef a, AdventureDef b) { return a.ID.CompareTo(b.ID); });
      variants.Sort(delegate(AdventureDef a, AdventureDef b) { return a.ID.CompareTo(b.ID); });

      // Add sorted list to the display list
      foreach (AdventureDef def in mains)
      {
        availableAdventures.Add(def);
        var isFirstVariant = true;
        var lastVariant = 0;
        foreach (AdventureDef variant in variants)
        {
          if (variant.VariantAdventureID == def.ID)
          {
            availableAdventures.Add(variant);
            if (!isFirstVariant) { subsequentVariants.Add(variant.ID); }
            isFirstVariant = false;
            lastVariant = variant.ID;
          }
        }
        // A main without variants adds 0 here.
        lastVariants.Add(lastVariant);
      }
    }

    public virtual void UpdateDisplay()
    {
      Layout(FixedWidth, FixedHeight);
    }

    public virtual void Layout(int width, int height)
    {
      DialogWidth = width;
      DialogHeight = height;

      close.X = width - close.Width;
      close.Y = 0;
      background.Width = width;
      background.Height = height;

      // The divider is inset by half of DividerHeightDiff at the top and bottom; the details panel
      // starts one padding to its right.
      divider.Height = height - DividerHeightDiff - 1;
      divider.X = (int)((width - divider.Width) * DividerOffset);
      divider.Y = DividerHeightDiff / 2;

      detailsPanel.X = divider.X + BorderPadding;
      detailsPanel.Y = BorderPadding;

      var scrollW = (int)divider.X - BorderPadding - 3;
      // The list height leaves a 35-pixel strip at the bottom for the checkboxes, for example 600
      // - 16 - 6 - 35 = 543; the horizontal divider sits at the top of that strip.
      var scrollH = FixedHeight - (2 * BorderPadding) - 6 - 35;
      scrollPane.Layout(scrollW, scrollH, 1);
      scrollPane.X = BorderPadding + 3;
      scrollPane.Y = BorderPadding + 3;
      scrollPane.Enabled = true;

      horzDivider.Width = scrollW + 11;
      horzDivider.X = scrollPane.X - 6;
      horzDivider.Y = scrollPane.Y + scrollH;
      // Each checkbox is centred in one half of the list width and vertically within the strip
      // below the horizontal divider.
      hideCompleteVariants.X = scrollPane.X + (scrollW / 2 - hideCompleteVariants.Width) / 2;
      hideCompleteVariants.Y = horzDivider.Y + horzDivider.Height + (35 - BorderPadding - hideCompleteVariants.Height) / 2;
      hideLockedVariants.X = scrollPane.X + (scrollW / 2) + (scrollW / 2 - hideLockedVariants.Width) / 2;
      hideLockedVariants.Y = hideCompleteVariants.Y;
      
      if (GameSettings.IsConsole)
      {
        // The 60-pixel console bar sits below the dialog's height, and DialogHeight grows to
        // include it.
        bottomContextMenu.Layout(width, 60);
        bottomContextMenu.Y = height;
        DialogHeight = (int)(bottomContextMenu.Y + bottomContextMenu.Height);
      }
    }

    public override void Update(float timeElapsed)
    {
      base.Update(timeElapsed);
    }

    #region IGamepadElementOwner

    public override IGamepadElement[] GetAllGamepadElements()
    {
      return base.GetAllGamepadElements();
    }

    public override IGamepadElement GetDefaultGamepadElement()
    {
      IGamepadElement[] elements = GetAllGamepadElements();
      // Returns null when there are no gamepad elements.
      return elements.Length > 0 ? elements[0] : null;
    }

    public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (mode == GamepadButtonMode.Down)
      {
        switch (button)
        {
          case GamepadButton.A:
            {
              // Delegate to the start button if it's available
              if (GamepadManager.Instance.SelectedElement is LocationAdventureListItem
                  && CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure == null
                  && !selectedAdventure.Locked
                  && (selectedAdventure.Repeatable || !selectedAdventure.PreviouslyCompleted)
                  && (selectedAdventure.EventID == null
                      || selectedAdventure.EventTokenCost.Value <= CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(selectedAdventure.EventID.Value).EventToken.UserCount))
              {
                // Controls are locked before the start is triggered.
                GamepadManager.Instance.AddControlsLock();
                detailsPanel.StartClicked();
                return true;
              }
              break;
            }
        }
      }

      return base.OnGamepadOwnerButton(button, mode);
    }

    public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);

      if (mode == GamepadAxisMode.Impulse)
      {
        switch (dir)
        {
          case AxisDirection.Left:
          case AxisDirection.Right:
            {
              if (axis == GamepadAxis.LeftStick)
              {
                // A left or right tap on the left stick moves the gamepad selection; a tap in
                // another direction falls through to the base handler.
                GamepadManager.Instance.SelectNextElement(vector);
                return true;
              }
              break;
            }
        }
      }
      else if (mode == GamepadAxisMode.Sustain)
      {
        switch (dir)
        {
          case AxisDirection.Up:
          case AxisDirection.Down:
            {
              if (axis == GamepadAxis.RightStick)
              {
                // Scroll up or down with the right stick
                float speed = dir == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
                scrollPane.ScrollByGamepad(speed);
                return true;
              }
              break;
            }
        }
      }

      return base.OnGamepadOwnerAxis(axis, mode, vector);
    }

    #endregion

    protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
    {
      base.ChangeFocusEvent(newOwner);

      // The details panel's console buttons are enabled only while this dialog owns gamepad focus.
      detailsPanel.EnableConsoleButtons(this == newOwner);
    }

  }
}
