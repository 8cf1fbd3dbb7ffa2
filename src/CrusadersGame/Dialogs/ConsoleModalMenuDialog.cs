/*
 * Full-screen console menu dialog with a row of mode buttons (ConsoleModalMenuSelector) across the
 * top and one content area that holds the ConsoleModalPanel for the current Mode. Gamepad focus
 * sits either on the selector row or inside the current panel, as tracked by controllingButtons.
 * Pressing the selector button of an enterable panel moves focus into it, B moves focus back out,
 * and the bumpers switch modes from either side. ShowPanel swaps the content area's child and
 * initialises the new panel. Layout sizes every panel within the screen's safe margins.
 * ForceConvert holds the dialog on the blessings panel until ForceConvertComplete is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
internal class ConsoleModalMenuDialog : Dialog
{
	public enum Mode
	{
		Achievements,
		Blessings,
		Buffs,
		Inventory,
		Chests,
		Shop
	}
	
	private bool IsOpen = false;
	private Drawable contentPanel = new Drawable();
	/// <summary>
	/// Holds one panel per Mode value; ShowPanel, ButtonClicked and the gamepad handlers look
	/// panels up by the current mode.
	/// </summary>
	Dictionary<Mode, ConsoleModalPanel> panels = new Dictionary<Mode, ConsoleModalPanel>();
	/// <summary>
	/// Starts at the enum default, Achievements, before any panel has been placed in the content
	/// area.
	/// </summary>
	private Mode currentMode;

	/// <summary>
	/// True when gamepad focus is on the selector row, false when it is inside the current panel.
	/// </summary>
	private bool controllingButtons = false;

	private ConsoleModalMenuSelector selector;
	
	private ConsoleModalAchievementPanel achievementPanel;
	private ConsoleModalBlessingPanel blessingPanel;
	private ConsoleModalBuffPanel buffPanel;
	private ConsoleModalInventoryPanel inventoryPanel;
	private ConsoleModalChestPanel chestPanel;
	private ConsoleModalShopPanel shopPanel;
	private CrusadersGameController controller;
	/// <summary>
	/// While set, B and the bumpers are swallowed, so focus cannot leave the blessings panel.
	/// </summary>
	private bool forceConverting;
	private int width, height;
	private int panelWidth, panelHeight;

	int BaseWidth = 1920;
	private IGamepadElement[] noElements = new IGamepadElement[0];
	
	public ConsoleModalMenuDialog(Drawable parentClip) : base(parentClip)
	{
		BlockerInfo.BlockerColor = new Color(0, 0, 0, 0.8f);

		// Selector buttons are created in Mode order, so a button index casts straight to a Mode.
		selector = new ConsoleModalMenuSelector(Enum.GetNames(typeof(Mode)).ToList(), ButtonClicked);
		
		achievementPanel = new ConsoleModalAchievementPanel();
		blessingPanel = new ConsoleModalBlessingPanel(ForceConvertComplete);
		buffPanel = new ConsoleModalBuffPanel();
		inventoryPanel = new ConsoleModalInventoryPanel();
		chestPanel = new ConsoleModalChestPanel();
		shopPanel = new ConsoleModalShopPanel();
		
		panels.Add(Mode.Achievements, achievementPanel);
		panels.Add(Mode.Blessings, blessingPanel);
		panels.Add(Mode.Buffs, buffPanel);
		panels.Add(Mode.Inventory, inventoryPanel);
		panels.Add(Mode.Chests, chestPanel);
		panels.Add(Mode.Shop, shopPanel);

		addChild(selector);
		addChild(contentPanel);
	}
	
	public void Show(CrusadersGameController controller, Mode mode = Mode.Inventory)
	{
		this.controller = controller;

		if (controller != null)
		{
		    controller.GameScreen.BlurGameScreen(true);
		}
		
		IsOpen = true;
		
		Init();
		
		// ShowPanel only swaps panels when the mode changes, so reopening on the current mode
		// would not reinitialise the panel. This also covers the first opening on Achievements,
		// the default value. This branch re-adds and reinitialises the panel itself.
		if(mode == currentMode)
		{
			contentPanel.RemoveAllChildren();
			contentPanel.addChild(panels[mode]);
			panels[mode].Init(controller);
		}
		
		ShowPanel(mode);

		Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

		ShowDialog();
	}
	
	private void Init()
	{
		// Each opening starts with focus on the selector row.
		SetControls(true);
	}
		
	public void ForceConvert(ResetCurrencyDef currencyDef)
	{
		forceConverting = true;
		// Goes through the normal click path, which moves focus into the blessings panel if it is
		// enterable; the selector then disables its bumper hints and the panel starts the
		// conversion.
		ButtonClicked((int)Mode.Blessings);
		selector.ForceConvert();
		blessingPanel.ForceConvert(currencyDef);
		
		// Focus is now inside the panel, so the default element comes from the blessings panel.
		GamepadManager.Instance.SetOwnerSelectedElement(this, GetDefaultGamepadElement());
	}
	
	public void ForceConvertComplete()
	{
		forceConverting = false;
		selector.ForceConvertComplete();
		blessingPanel.ForceConvertComplete();
	}
	
	public override void Hide(bool instant = false)
	{
		// The blur and IsOpen are cleared only when hiding finishes, not when it starts.
		OnHideFinish = () => 
		{
			if (controller != null)
			{
			    controller.GameScreen.BlurGameScreen(false);
			}
			IsOpen = false;
		};
		
		base.Hide(instant);	
	}

	public override void ResolutionChanged(int width, int height)
	{
		Layout(width, height);
	}
	
	private void Layout()
	{
		Layout(width, height);
	}

	public void Layout(int width, int height)
	{
		// A change of width resets focus to the selector row.
		if(this.width != width)
			Init();
		
		this.width = width;
		this.height = height;
		
		DialogWidth = width;
		DialogHeight = height;
		
		// At 1920 wide the scale is 1, so the selector is 50 tall and the content area starts 70
		// below the selector, which sits at UnsafeSpaceEnd.
		float scale = (float)width / (float)BaseWidth;
		
		selector.Layout(width, (int)(ConsoleModalMenuSelector.BaseHeight * scale));
		
		selector.Y = GameSettings.UnsafeSpaceEnd;
		contentPanel.X = GameSettings.UnsafeSpaceSide;
		contentPanel.Y = selector.Y + (ConsoleModalMenuSelector.BaseHeight + 20) * scale;
		// The content area is inset by UnsafeSpaceSide on both sides and by UnsafeSpaceEnd at the
		// bottom.
		panelWidth = width - 2 * GameSettings.UnsafeSpaceSide;
		panelHeight = (int)(height - contentPanel.Y - GameSettings.UnsafeSpaceEnd);

		// Hidden panels are laid out too, so switching panels needs no new layout pass.
		achievementPanel.Layout(panelWidth, panelHeight);
		blessingPanel.Layout(panelWidth, panelHeight);
		buffPanel.Layout(panelWidth, panelHeight);
		inventoryPanel.Layout(panelWidth, panelHeight);
		chestPanel.Layout(panelWidth, panelHeight);
		shopPanel.Layout(panelWidth, panelHeight);
	}

	public override void Update(float timeElapsed)
	{
		base.Update(timeElapsed);
		
		// Only the blessings panel gets per-frame updates, and only while it is the current mode.
		if(currentMode == Mode.Blessings)
		{
			blessingPanel.Update(timeElapsed);
		}
	}

	private void ShowPanel(Mode nextMode)
	{
		if(nextMode != currentMode)
		{
			currentMode = nextMode;
			contentPanel.RemoveAllChildren();
			contentPanel.addChild(panels[nextMode]);
			// Init runs each time a panel is switched in, so a panel rebuilds its contents on
			// every visit.
			panels[nextMode].Init(controller);
		}
		// Runs even when the mode is unchanged, so gamepad selection and the selector highlight
		// stay in step.
		GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
		selector.HighlightButton((int)nextMode);
	}
	
	private void ButtonClicked(int buttonNumber)
	{
		Mode mode = (Mode)buttonNumber;
		
		// A panel that is not enterable ignores the click, and focus stays on the selector row.
		if(panels[mode].Enterable)
		{
			SetControls(false);
			ShowPanel(mode);
		}
	}
	
	private void SetControls(bool controllingThis)
	{
		controllingButtons = controllingThis;
		// The achievement panel's highlight is cleared first and set again only when focus goes
		// into that panel.
		achievementPanel.Controlling = false;

		if (!controllingThis)
		{
			switch (currentMode)
			{
				case Mode.Achievements:
					achievementPanel.Controlling = true;
					break;
			}
		}
	}
	
	private void ShiftMenu(int shift)
	{
		int index;
		index = (int)currentMode;
		
		string[] options = Enum.GetNames(typeof(Mode));
		
		int next = index + shift;
		
		// Clamped to the six modes, so shifting left from Achievements or right from Shop leaves
		// the mode unchanged. This path calls ShowPanel directly and does not consult Enterable.
		next = Math.Max(next, 0);
		next = Math.Min(next, options.Length - 1);
		
		ShowPanel((Mode)next);
	}
	
	#region gamepad
	
	public override IGamepadElement[] GetAllGamepadElements()
	{
		if(controllingButtons)
		    return selector.GetAllGamepadElements();
		
		return panels[currentMode].GetAllGamepadElements();
	}

	public override IGamepadElement GetDefaultGamepadElement()
	{
		if (controllingButtons)
		    return selector.GetAllGamepadElements()[(int) currentMode];
		
		return panels[currentMode].GetDefaultGamepadElement();
	}

	public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
	{
		if (!controllingButtons)
		{
			// While focus is inside a panel, the panel sees each button first; during a forced
			// conversion anything the panel leaves unhandled is swallowed here.
			if (panels[currentMode].OnGamepadOwnerButton(button, mode))
				return true;

			if (forceConverting)
				return true;

		    // B pressed inside a panel returns focus to the selector row.
		    if (mode == GamepadButtonMode.Down && button == GamepadButton.B)
		    {
		        SetControls(true);
		        GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
		        return true;
		    }
		}
		
		if(mode == GamepadButtonMode.Down)
		{
			switch (button)
			{
				case GamepadButton.Select:
					// Select acts as B. From inside a panel it returns focus to the selector; from
					// the selector the recursive call falls through to the base handler. Either
					// way Select is reported as handled.
					OnGamepadOwnerButton(GamepadButton.B, GamepadButtonMode.Down);
					return true;
				case GamepadButton.LeftBump:
				case GamepadButton.RightBump:
					// The bumpers switch modes from either side and always return focus to the
					// selector row.
					SetControls(true);
					ShiftMenu(button == GamepadButton.LeftBump ? -1 : 1);
					return true;
			}
		}

		return base.OnGamepadOwnerButton(button, mode);
	}

	public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		// The buffs panel receives every axis event, whichever side has focus.
		if (currentMode == Mode.Buffs)
		{
			panels[currentMode].OnGamepadOwnerAxis(axis, mode, vector);
		}
		
		if(controllingButtons)
		{
			// On the selector row, only left-stick impulses move between modes, and such an event
			// is consumed even when it is neither left nor right.
			if(axis == GamepadAxis.LeftStick && mode == GamepadAxisMode.Impulse)
			{
				AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
				if (direction == AxisDirection.Left)
				{
					ShiftMenu(-1);
				}
				else if (direction == AxisDirection.Right)
				{
					ShiftMenu(1);
				}
				return true;
			}
		}
		else
		{
			if(panels[currentMode].OnGamepadOwnerAxis(axis, mode, vector))
				return true;
		}

		return base.OnGamepadOwnerAxis(axis, mode, vector);
	}
	
	#endregion
}
}
