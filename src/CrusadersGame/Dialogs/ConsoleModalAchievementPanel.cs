/*
 * Shows the achievement list inside the console menu, with a row of four category buttons (all,
 * earned, in progress, event) above a scrolling NewAchievementsPanel. A button click, or a left or
 * right stick impulse through ShiftMenu, goes to SetWindowCategory. That method rebuilds the list
 * only when the category changes, then refreshes gamepad ownership and the button highlight. The
 * owning dialog sets Controlling to say whether this panel has focus, and the current category's
 * button is highlighted only while it does. Init must run before any category change, because it
 * supplies the controller the list is built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs.Achievements;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
public class ConsoleModalAchievementPanel : ConsoleModalPanel
{
	/// <summary>
	/// True while the owning dialog has handed gamepad focus to this panel; SetButtonHighlight
	/// reads it.
	/// </summary>
	private bool controllingThis;

	protected List<HoverButton> buttons;

	private NewAchievementsPanel achievementsDisplay;

	private CrusadersGameController controller;
	
	/// <summary>
	/// Reference width for scaling the button row; a panel width of 1728 gives a scale of 1.
	/// </summary>
	private int BaseWidth = 1728;
	private int width, height;
	/// <summary>
	/// Null until Init runs. Init clears it again so that the next SetWindowCategory call always
	/// rebuilds the list.
	/// </summary>
	private NewAchievementsPanel.Showing? currentCategory;
	
	private IGamepadElement[] noElements = new IGamepadElement[0];
	
	public ConsoleModalAchievementPanel()
	{
		buttons = new List<HoverButton>();
		for(int i=0; i<4; i++)
		{
			HoverButton button = new HoverButton(string.Empty, string.Empty);
			button.SetHighlightColors("FancyInnerContainerBox", Color.red, Color.white);
			// Copies the loop variable so each click handler keeps its own index; capturing i
			// itself would give every handler the final value 4.
			int buttonNumber = i;
			button.OnClick = () => 
			{
				ButtonClicked(buttonNumber);
			};
			buttons.Add(button);
			addChild(button);
		}

		achievementsDisplay = new NewAchievementsPanel(null, null);
		addChild(achievementsDisplay);
	}

	public override bool Enterable { get { return true; } }
	
	public bool Controlling { set 
	{
		controllingThis = value;
		SetButtonHighlight();
	} }
	
	public override void Init(CrusadersGameController controller)
	{
		this.controller = controller;
		// Clearing the category makes SetWindowCategory rebuild the list even when All was already
		// showing from an earlier opening.
		currentCategory = null;
        SetWindowCategory(NewAchievementsPanel.Showing.All);
	}
	
	private void SetButtons()
	{
		string font = "Tiamat22";
		if(GameSettings.ScreenHeight < 1080)
			font = "Tiamat16";
		
		buttons[0].SetText("ALL", font);
		buttons[1].SetText("EARNED", font);
		buttons[2].SetText("IN PROGRESS", font);
		buttons[3].SetText("EVENT", font);
	}
	
	private void Layout()
	{
		Layout(width, height);
	}

    public override void Layout(int width, int height)
    {
        this.width = width;
		this.height = height;
        float scale = (float)width / (float)BaseWidth;
		float margin = 15 * scale;
		
		int buttonWidth = (int)(240 * scale);
		int buttonHeight = (int)(35 * scale);
		
		//Lay out buttons first
		float buttonMargin = buttonWidth * buttons.Count + margin * (buttons.Count - 1);
		// At width 1728 the scale is 1: four 240-wide buttons plus three 15 margins take 1005, so
		// the first button starts at (1728 - 1005) / 2 = 361.5 and the second at 616 after
		// truncation.
		float xPos = (width - buttonMargin) / 2;
		int yPos = 0;
		
		for(int i=0; i<buttons.Count; i++)
		{
			HoverButton button = buttons[i];
			button.Layout(buttonWidth, buttonHeight);
			button.X = xPos;
			button.Y = yPos;
			xPos = (int)(button.X + buttonWidth + margin);
		}
		
		SetButtons();

		// These statics apply to every AchievementsListItem, so they must be set before the
		// display lays out its items.
		AchievementsListItem.FixedWidth = 360;
		AchievementsListItem.ConsoleFixedHeight = 150;
		// The list is always laid out at a fixed 1152 by 560 and then scaled by width / 1152 to
		// fit the panel.
		achievementsDisplay.Layout((int)(1152 - achievementsDisplay.ScrollBar.ScrollerWidth), 560);
		achievementsDisplay.X = achievementsDisplay.ScrollBar.ScrollerWidth;
		achievementsDisplay.Y = buttons[0].Y + buttonHeight + 30*scale;
		achievementsDisplay.ScaleX = achievementsDisplay.ScaleY = width / 1152f;
	}
	
	public void SetWindowCategory(NewAchievementsPanel.Showing nextCategory)
	{
		// Because the field is nullable, a null current category always counts as a change.
		if(nextCategory != currentCategory)
		{
			currentCategory = nextCategory;
			
			achievementsDisplay.Init(controller, nextCategory);
			Layout();
			achievementsDisplay.SetScrollToTop();
		}
		// Runs even when the category is unchanged, so gamepad selection and the highlight are
		// resynced after every click.
		GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
		SetButtonHighlight();
	}
	
	private void SetButtonHighlight()
	{
		foreach(HoverButton button in buttons)
		{
			button.OnGamepadSelectionChanged(false);	
		}
		if(controllingThis)
			buttons[(int)currentCategory].OnGamepadSelectionChanged(true);
	}
	
	private void ButtonClicked(int buttonNumber)
	{
		// The button index is cast straight to the category enum, the reverse of the lookup in
		// SetButtonHighlight.
		NewAchievementsPanel.Showing nextCategory = (NewAchievementsPanel.Showing)buttonNumber;
		SetWindowCategory(nextCategory);
	}
	
	private void ShiftMenu(int shift)
	{
		int index;
		index = (int)currentCategory;
		
		string[] options = Enum.GetNames(typeof(NewAchievementsPanel.Showing));
		
		int next = index + shift;
		
		// Clamps to the first and last category, so pushing left on the first one reselects it
		// instead of wrapping.
		next = Math.Max(next, 0);
		next = Math.Min(next, options.Length - 1);
		
		// Goes through the button's click handler, so stick navigation takes the same path as a
		// press.
		buttons[next].OnClick();
	}

	#region gamepad
	
	public override IGamepadElement[] GetAllGamepadElements()
	{
		// Offers no selectable elements; category changes arrive only through the axis handler.
		return noElements;
	}

	public override IGamepadElement GetDefaultGamepadElement()
	{
		return null;
	}

	public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
	{
		// Returns false so that the dialog handles B and the bumpers.
		return false;
	}

	public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		AxisDirection axisDirection = GamepadUtils.GetDirectionFromVector(vector);
		// Left or right changes category only on a left-stick impulse; left or right on any other
		// axis or mode returns false without reaching the list. Every other direction is passed to
		// the list.
		if(axisDirection == AxisDirection.Left || axisDirection == AxisDirection.Right)
		{
			if(axis == GamepadAxis.LeftStick && mode == GamepadAxisMode.Impulse)
			{
				ShiftMenu(axisDirection == AxisDirection.Left ? -1 : 1);
				return true;
			}
		}
		else if(achievementsDisplay.OnGamepadAxis(axis, mode, vector))
		{
			return true;
		}
		
		return false;
	}
	
	#endregion
}
}
