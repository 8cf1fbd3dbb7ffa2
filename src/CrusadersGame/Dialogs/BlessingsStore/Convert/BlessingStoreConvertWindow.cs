/*
 * Hosts the conversion screen for one currency and picks what it shows: the result of the last
 * conversion, the picker panel, or a come-back message. ReInit chooses the view from the
 * currency's amount, last conversion and cooldown, keeps only that view attached, and then sets
 * the note and whether converting is allowed. A per-frame update repeats the note check about once
 * a second so the countdowns stay current. Gamepad calls reach the picker only while it is
 * attached.
 */
namespace CrusadersGame.Dialogs.BlessingsStore.Convert
{
  using System;
  using System.Linq;
  using UnityGameEngine.Core;
  using UnityGameEngine.Display;
  using UnityGameEngine.GamePad;
  using CrusadersGame.Defs;
  using CrusadersGame.GameUtils;
  using CrusadersGame.User;
  using UnityGameEngine.Utilities;
  using UnityEngine;

  class BlessingStoreConvertWindow : Drawable
  {
    private Action<ResetCurrencyDef, ResetCurrencyDef> onConvertClicked;
    private ResetCurrencyDef eventCurrency;
    private Drawable background = new Drawable("FancyInnerContainerBox");
    private Drawable nothingToShowText = new Drawable();
    private BlessingConvertPanel convertPanel = new BlessingConvertPanel();
    private BlessingConvertedPanel convertedPanel = new BlessingConvertedPanel();
    private bool showingMostRecentConvert;
    /// <summary>
    /// Seconds left until the next note refresh.
    /// </summary>
    float noteTimer = 1.0f;

    public BlessingStoreConvertWindow()
    {
      addChild(background);
      addChild(convertPanel);
      background.NineRect = Drawable.DefaultNineRect;
      // After the outside handler runs, the window rebuilds with the same source and target so the
      // picker keeps the target just used.
      convertPanel.OnConvert = (a, b) =>
      {
        this.onConvertClicked(a, b);
        ReInit(a, b);
      };
      // Registers Update with the frame manager, which drives the note refresh timer.
      EnterFrameManager.Instance.Add(this, Update);

      if (GameSettings.IsConsole)
        background.RemoveFromParent();
    }

    public BlessingConvertPanel ConvertPanel {
      get { return convertPanel; }
    }

    public void Init(ResetCurrencyDef eventCurrency, Action<ResetCurrencyDef, ResetCurrencyDef> onConvertClicked)
    {
      this.onConvertClicked = onConvertClicked;
      this.eventCurrency = eventCurrency;
      ReInit(eventCurrency);
    }

    void ReInit(ResetCurrencyDef eventCurrency, ResetCurrencyDef selectedDef = null)
    {
      // Create the list of all of the selectable currencies.
      ResetCurrencyDef.ConvertData mostRecentConvert = eventCurrency.GetMostRecentConvertData();
      // The last result is shown only when a conversion exists, the cooldown is over and nothing
      // is left to convert.
      showingMostRecentConvert = mostRecentConvert != null && eventCurrency.GetTimeUntilCanConvert() == 0 && eventCurrency.CurrentAmount == 0;

      // All three views are detached first so exactly one is attached after the branch below.
      nothingToShowText.RemoveFromParent();
      convertedPanel.RemoveFromParent();
      convertPanel.RemoveFromParent();

      if (showingMostRecentConvert)
      {
        addChild(convertedPanel);

        ResetCurrencyDef convertToDef = CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(mostRecentConvert.ResetCurrencyID);
        convertedPanel.Init(eventCurrency, convertToDef, mostRecentConvert);
      }
      else if (eventCurrency.CurrentAmount > 0)
      {
        addChild(convertPanel);

        // Target IDs from the currency are looked up into defs for the picker.
        var convertToDefs = eventCurrency.GetAllConvertToCurrencies().Select(id => CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(id)).ToList();
        convertPanel.Init(convertToDefs, eventCurrency, selectedDef);
      }
      else
      {
        addChild(nothingToShowText);
        nothingToShowText.SetText("Come back once you have earned more " + eventCurrency.Name + ".", "Tiamat18", "left", 1.0f);
      }

      SetNoteTextAndConvertButton();
    }

    void SetNoteTextAndConvertButton()
    {
      // Nothing to update before Init or while the last-result view is showing.
      if (eventCurrency == null || showingMostRecentConvert)
        return;

      // Get the current campaign and see if it uses this currency. If it does then we can't exchange it!
      bool campaignUsing = CrusadersGame.User.UserData.Instance.ActiveCampaignData != null && CrusadersGame.User.UserData.Instance.ActiveCampaignData.AdventureDef != null &&
        CrusadersGame.User.UserData.Instance.ActiveCampaignData.AdventureDef.CampaignDef.ResetCurrencyID == eventCurrency.ID;

      string noteText = string.Empty;
      string secondaryText = string.Empty;
      bool canConvert = false;
      // Restriction text: a campaign using the currency takes precedence over an empty balance.
      if (campaignUsing)
        noteText = "(Cannot convert while on an adventure that uses this divine favor)";
      else if (eventCurrency.CurrentAmount <= 0)
        noteText = "(Cannot convert 0 favor)";

      double timeLeft;
      // Three timing cases: during the cooldown converting is blocked; during the force window it
      // is allowed with a balance and no campaign use; once both have run out it is allowed unless
      // a campaign uses the currency.
      if ((timeLeft = eventCurrency.GetTimeUntilCanConvert()) > 0)
      {
        string formatted = Utils.FormatTime((long)timeLeft);
        // Falls back to the other FormatTime mode when the first returns an empty string.
        if (formatted.Equals(string.Empty))
          formatted = Utils.FormatTime((long)timeLeft, true);

        secondaryText = "Time until you can convert: " + formatted;
        canConvert = false;
      }
      else if ((timeLeft = eventCurrency.GetTimeUntilForceConvert()) > 0)
      {
        string formatted = Utils.FormatTime((long)timeLeft);
        if (formatted.Equals(string.Empty))
          formatted = Utils.FormatTime((long)timeLeft, true);

        secondaryText = "Time until you are forced to convert: " + formatted;
        canConvert = eventCurrency.CurrentAmount > 0 && ! campaignUsing;
      }
      else if (! campaignUsing)
      {
        secondaryText = "You are being forced to convert";
        canConvert = true;
      }
      else
      {
        secondaryText = string.Empty;
        canConvert = false;
      }

      // The timing line is passed as the panel's main text and the restriction as its secondary
      // text.
      convertPanel.SetNote(secondaryText, noteText);
      convertPanel.SetCanConvert(canConvert);
    }

    public void Layout(int width, int height)
    {
      background.Width = width;
      background.Height = height;

      // Both panels are laid out every time, attached or not, inset 5 pixels on each side.
      convertPanel.X = 5;
      convertPanel.Y = 5;
      convertPanel.Layout(width - 10, height - 10);

      convertedPanel.X = 5;
      convertedPanel.Y = 5;
      convertedPanel.Layout(width - 10, height - 10);

      nothingToShowText.CenterHorizontallyOn(background);
      nothingToShowText.CenterVerticallyOn(background);
    }

    void Update(float timeElapsed)
    {
      // Counts down by elapsed frame time and refreshes the note once it drops below zero, roughly
      // once a second.
      noteTimer -= timeElapsed;
      if (noteTimer < 0f)
      {
        SetNoteTextAndConvertButton();
        noteTimer = 1f;
      }
    }

    #region IGamepadOwner Functionality

    public IGamepadElement[] GetAllGamepadElements()
    {
      // Returns an empty array while the picker is not attached, so the other views expose no
      // gamepad elements.
      if (convertPanel.HasParent)
        return convertPanel.GetAllGamepadElements();

      return new IGamepadElement[0];
    }

    public IGamepadElement GetDefaultGamepadElement()
    {
      if (convertPanel.HasParent)
        return convertPanel.GetDefaultGamepadElement();

      return null;
    }

    public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (convertPanel.HasParent)
      {
        if (convertPanel.OnGamepadOwnerButton(button, mode))
          return true;
      }

      return false;
    }

    public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      if (convertPanel.HasParent)
      {
        if (convertPanel.OnGamepadOwnerAxis(axis, mode, vector))
          return true;
      }

      return false;
    }

    #endregion
  }
}
