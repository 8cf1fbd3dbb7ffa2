/*
 * Lets the player pick which currency to turn the current one into and shows how much they would
 * get. A row of pooled selection boxes, one per non-null target def, sits above a from icon, arrow
 * and to icon, with the resulting amount below and a convert button under that. Picking a box, by
 * click or left-stick release, goes through DeitySelected, which records the target and refreshes
 * the icon, amount text and highlight. The button is disabled by Init until SetCanConvert enables
 * it, and pressing it passes the from and to defs to OnConvert. On consoles the button is replaced
 * by a gamepad A prompt.
 */
namespace CrusadersGame.Dialogs.BlessingsStore.Convert
{
  using System;
  using System.Collections.Generic;
  using UnityEngine;
  using CrusadersGame.Defs;
  using CrusadersGame.GameUtils;
  using UnityGameEngine.Display;
  using UnityGameEngine.GamePad;
  using UnityGameEngine.Utilities;

  public class BlessingConvertPanel : Drawable
  {
    /// <summary>
    /// Receives (convertingFrom, convertingTo); the mouse button invokes it directly, while the
    /// gamepad path checks it for null first.
    /// </summary>
    public Action<ResetCurrencyDef, ResetCurrencyDef> OnConvert;
    /// <summary>
    /// Index into selectableDefs, null entries included, of the current target; -1 when IndexOf
    /// does not find it.
    /// </summary>
    private int currentSelectedDeity = 0;
    private List<ResetCurrencyDef> selectableDefs;

    protected Drawable selectDeityText = new Drawable();
    protected List<DivineFavorScroll.ResetCurrencyBox> selectableDeitys = new List<DivineFavorScroll.ResetCurrencyBox>();
    protected ObjectPool<DivineFavorScroll.ResetCurrencyBox> deityPool = new ObjectPool<DivineFavorScroll.ResetCurrencyBox>();

    ResetCurrencyDef convertingFrom;
    ResetCurrencyDef convertingTo;
    protected Drawable youWillReceiveText = new Drawable();
    protected UniformScaledGraphic fromCurrencyIcon = new UniformScaledGraphic();
    protected UniformScaledGraphic arrowGraphic = new UniformScaledGraphic();
    protected UniformScaledGraphic toCurrencyIcon = new UniformScaledGraphic();

    protected BlessingConvertNote note = new BlessingConvertNote();

    /// <summary>
    /// Size from the last Layout call, reused when Init or SetNote reflow the panel.
    /// </summary>
    protected int lastWidth;
    protected int lastHeight;

    public DrawableButton ConvertButton {
      get { return convertButton; }
    }
    protected DrawableButton convertButton = new DrawableButton("Button_SimpleGreen", string.Empty);
    public ConsoleButton consoleConvertButton = new ConsoleButton();
    protected Drawable amountToConvertTo = new Drawable();

    protected UniformScaledGraphic convertGlow = new UniformScaledGraphic("BlessingsDialog_Convert_Glow", 128, 128);

    public BlessingConvertPanel()
    {
      youWillReceiveText.SetText("You will receive", "Tiamat18", "left", 1.0f);
      selectDeityText.SetText("Select a Deity", "Tiamat16", "left", 1.0f);
      convertButton.MatchTextSize = false;
      convertButton.SetButtonText("Convert", "Tiamat14", "left", 1.0f);
      convertButton.OnClick = () => {
        OnConvert(convertingFrom, convertingTo);
      };

      // Placeholder text sets the large font that SetAmountConvert reads back through GetFont.
      amountToConvertTo.SetText("x9.99e123 Torm's Favor", CrusadersGame.GameUtils.UIConstants.TiamatFont.Tiamat26, "left", 1.0f);

      arrowGraphic.SetGraphicByName("BlessingsDialog_Convert_Arrow");
      arrowGraphic.Tint = Utils.CreateColor(135, 197, 251);

      selectDeityText.Tint = Utils.CreateColor(226, 00, 00); // Red
      youWillReceiveText.Tint = selectDeityText.Tint;

      // Starts empty; SetNote later fills it or removes it.
      note.Init(string.Empty);

      addChild(convertGlow);
      addChild(selectDeityText);
      addChild(youWillReceiveText);
      addChild(fromCurrencyIcon);
      addChild(toCurrencyIcon);
      addChild(arrowGraphic);
      addChild(amountToConvertTo);
      addChild(convertButton);
      addChild(note);

      // The clickable button is detached on console but still laid out, and its rectangle is used
      // to place the A prompt.
      if (GameSettings.IsConsole)
      {
        removeChild(convertButton);
        consoleConvertButton.Init(new ConsoleButtonData(GamepadButton.A, "$Convert", "Tiamat22"));
        addChild(consoleConvertButton);
      }
    }

    public void Init(List<ResetCurrencyDef> selectableDefs, ResetCurrencyDef convertingFrom, ResetCurrencyDef selectedDef = null)
    {
      this.selectableDefs = selectableDefs;
      this.convertingFrom = convertingFrom;

      fromCurrencyIcon.SetGraphicByID(convertingFrom.OutlinedGraphicID);
      SetSelectableDeitys(selectableDefs, selectedDef);
      // Disabled on every Init; the owner must call SetCanConvert afterwards to allow a
      // conversion.
      convertButton.Enabled = false;
      if (GameSettings.IsConsole)
        consoleConvertButton.Enabled = false;

      Layout(lastWidth, lastHeight);
    }

    void SetSelectableDeitys(List<ResetCurrencyDef> selectableDefs, ResetCurrencyDef selectedDef = null)
    {
      // Boxes from a previous Init go back to the pool so repeated calls reuse them.
      selectableDeitys.ForEach((d) => {
        d.RemoveFromParent();
        deityPool.ReturnObject(d);
      });
      selectableDeitys.Clear();

      youWillReceiveText.SetText("You will receive", youWillReceiveText.GetFont(), "left", 1.0f);

      if (selectableDefs.Count > 0)
      {
        // Add all of the selectable deitys.
        foreach (ResetCurrencyDef r in selectableDefs)
        {
          // Null entries get no box but keep their slot in selectableDefs, which is why index
          // walks over that list must skip nulls.
          if (r == null)
            continue;
          var rcb = deityPool.GetNextObject();
          rcb.Init(r, DeitySelected, true);
          addChild(rcb);
          selectableDeitys.Add(rcb);
        }

        // If no def was passed as the initially selected def then select the first one.
        if (selectedDef == null)
          selectedDef = selectableDeitys[0].Def;
      }

      // Also runs with an empty list when a selectedDef was passed, so the to side can show
      // without any boxes.
      if (selectedDef != null)
        DeitySelected(selectedDef);
    }

    void DeitySelected(ResetCurrencyDef selected)
    {
      this.convertingTo = selected;
      this.currentSelectedDeity = selectableDefs.IndexOf(selected);
      toCurrencyIcon.SetGraphicByID(selected.OutlinedGraphicID);

      SetAmountConvert();

      // Boxes whose def is the chosen one are marked selected and the rest are cleared.
      foreach (DivineFavorScroll.ResetCurrencyBox curr in selectableDeitys)
        curr.SetSelected(curr.Def == selected);
    }

    void SetAmountConvert()
    {
      // Skipped until both ends are known, i.e. before Init and DeitySelected have run.
      if (convertingFrom == null || convertingTo == null)
        return;

      // Builds "x", the formatted conversion amount and the target name in braces, which the
      // highlight-formatting call uses to color the name.
      amountToConvertTo.SetTextWithHighlightFormating("x" + Utils.FormatBigNumber(convertingFrom.GetConversionAmount(convertingTo.ID), true) + (" {") + (convertingTo.Name) + "}", Utils.CreateColor(125, 196, 249), amountToConvertTo.GetFont(), "center", 1.0f);
    }

    public void SetNote(string mainText, string secondaryText)
    {
      // Both empty hides the note; otherwise it is re-added and the panel re-laid out so the
      // note's position matches its new height.
      if (mainText.Equals(string.Empty) && secondaryText.Equals(string.Empty))
        note.RemoveFromParent();
      else
      {
        note.Init(mainText, "Verdana12", secondaryText, "Verdana11");
        addChild(note);
        Layout(lastWidth, lastHeight);
      }
    }

    public void SetCanConvert(bool canConvert)
    {
      convertButton.Enabled = canConvert;
      if (GameSettings.IsConsole)
        consoleConvertButton.Enabled = canConvert;
    }

    public void Layout(int width, int height)
    {
      lastWidth = width;
      lastHeight = height;

      // Set icon sizes
      fromCurrencyIcon.SetSize(72, 72);
      arrowGraphic.SetSize(53, 30);
      toCurrencyIcon.SetSize(72, 72);
      convertGlow.SetSize(392, 190);

      // Get the height of the current selection
      const int PADDING = 3;
      // Height of the vertically centered middle block: receive label, 72 pixel icon row and
      // amount text, with 3 pixel gaps.
      int blockHeight = (int)(youWillReceiveText.TextHeight + PADDING + 72f + PADDING + amountToConvertTo.TextHeight);

      // Center the icons
      youWillReceiveText.TextAreaWidth = width;
      youWillReceiveText.RecenterText();
      youWillReceiveText.X = 0;
      youWillReceiveText.Y = (height - blockHeight) / 2f;

      fromCurrencyIcon.X = 0;
      fromCurrencyIcon.Y = youWillReceiveText.GetYMax() + PADDING;

      arrowGraphic.X = fromCurrencyIcon.GetXMax() + 20;
      arrowGraphic.CenterVertically(fromCurrencyIcon.Y, fromCurrencyIcon.MaxHeight, arrowGraphic.MaxHeight);

      toCurrencyIcon.X = arrowGraphic.GetXMax() + 20;
      toCurrencyIcon.Y = fromCurrencyIcon.Y;

      // Icons are first placed from x 0 (from 0 to 72, arrow 92 to 145, to 165 to 237) and then
      // all shifted by half the leftover width; width 400 gives a shift of 81.
      int hDisplace = (width - toCurrencyIcon.GetXMax()) / 2;
      fromCurrencyIcon.X += hDisplace;
      arrowGraphic.X += hDisplace;
      toCurrencyIcon.X += hDisplace;

      amountToConvertTo.TextAreaWidth = width;
      // Text is rebuilt after its area width changes so the centered amount uses the new width.
      SetAmountConvert();
      amountToConvertTo.Y = toCurrencyIcon.GetYMax() + PADDING;

      convertGlow.CenterHorizontallyOn(arrowGraphic, arrowGraphic.MaxWidth, convertGlow.MaxWidth);
      convertGlow.CenterVerticallyOn(arrowGraphic, arrowGraphic.MaxHeight);

      // Layout deity selector
      int centerTop = (int)(youWillReceiveText.Y - 78f);
      // centerTop is 78 pixels above the receive label; the selection boxes are laid out in a row
      // from that top across the panel width.
      selectableDeitys.RepeatObjectsHorizontally(0, 14, null, centerTop, true, width);

      // The top positioning is done above, everything else below.
      selectDeityText.Y = centerTop - (selectDeityText.TextHeight + PADDING);
      selectDeityText.CenterHorizontally(0, width, selectDeityText.TextWidth);

      // Convert button
      convertButton.SetWidth(192);
      convertButton.SetHeight(66);
      convertButton.CenterHorizontally(0, width, convertButton.Width);
      // Button is centered in the space between the bottom of the amount text and the panel's
      // bottom edge.
      convertButton.Y = amountToConvertTo.GetYMax() + (height - amountToConvertTo.GetYMax() - convertButton.Height)/2f;

      note.X = 10;
      // Desktop note is a 252 by 83 box in the bottom left, 10 pixels from the edges.
      note.Layout(252, 83);
      note.Y = height - 10 - note.GetHeight();

      if (GameSettings.IsConsole)
      {
        // The prompt is centered on the rectangle the detached desktop button occupies.
        consoleConvertButton.X = convertButton.X + (convertButton.Width - consoleConvertButton.Width)/2f;
        consoleConvertButton.Y = convertButton.Y + (convertButton.Height - consoleConvertButton.Height)/2f;

        // Console note spans the width less 10 pixels on each side and sits at the top instead.
        note.Layout(width - 20, 60);
        note.X = (width - note.Width)/2f;
        note.Y = 10;
      }
    }

    #region IGamepadOwner Functionality

    public IGamepadElement[] GetAllGamepadElements()
    {
      return selectableDeitys.ToArray();
    }

    public IGamepadElement GetDefaultGamepadElement()
    {
      // Null when there is no valid target index, e.g. after IndexOf returned -1.
      if (this.currentSelectedDeity < 0 || this.currentSelectedDeity >= selectableDefs.Count)
        return null;
      return this.selectableDeitys.Find(d => d.Def == selectableDefs[this.currentSelectedDeity]);
    }

    void ShiftSelected(int shift)
    {
      int next = this.currentSelectedDeity + shift;
      // Steps past null entries in the direction of travel; from 1 moving right with entry 2 null
      // lands on 3. If it runs off either end, the index is left as it was.
      while (next >= 0 && next < this.selectableDefs.Count && this.selectableDefs[next] == null)
        next += shift;
      if (next >= 0 && next < this.selectableDefs.Count)
        this.currentSelectedDeity = next;
      // Clamping keeps the index inside the list, which also lifts -1 to 0.
      this.currentSelectedDeity = Math.Max(0, currentSelectedDeity);
      this.currentSelectedDeity = Math.Min(this.currentSelectedDeity, this.selectableDefs.Count - 1);
      if (this.selectableDefs[this.currentSelectedDeity] == null)
        return;

      DeitySelected(this.selectableDefs[this.currentSelectedDeity]);
      // Moves gamepad focus to the box for the new target so focus and highlight agree.
      GamepadManager.Instance.SelectElement(this.selectableDeitys.Find(d => d.Def == selectableDefs[this.currentSelectedDeity]));
    }

    public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (button == GamepadButton.A && mode == GamepadButtonMode.Up)
      {
        // An A release is consumed even when conversion is not allowed, so it triggers nothing
        // else.
        if (this.consoleConvertButton.Enabled && OnConvert != null)
          OnConvert(this.convertingFrom, this.convertingTo);

        return true;
      }

      return false;
    }

    public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      // Only a stick release moves the selection, one step per release; any left-stick release is
      // consumed, even without a left or right direction.
      if (axis == GamepadAxis.LeftStick && mode == GamepadAxisMode.Release)
      {
        AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
        if (direction == AxisDirection.Left)
          this.ShiftSelected(-1);
        else if (direction == AxisDirection.Right)
          this.ShiftSelected(1);

        return true;
      }

      return false;
    }

    #endregion

  }
}
