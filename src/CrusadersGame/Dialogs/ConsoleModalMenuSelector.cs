/*
 * Draws the row of mode buttons across the top of the console menu, with bumper hint icons to its
 * left and right. Each button reports its own index through the onClick callback given to the
 * constructor. GetAllGamepadElements returns the buttons in that same order, so the caller can
 * index them by mode. Layout centres the row using a 1920-wide reference and then places the
 * bumper icons beside the first and last buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
public class ConsoleModalMenuSelector : Drawable
{
	public static readonly int BaseWidth = 1920;
	public static readonly int BaseHeight = 50;
	
	private List<string> buttonTexts;
	
	protected List<HoverButton> buttons;
	
	ConsoleButton leftBump = new ConsoleButton();
	ConsoleButton rightBump = new ConsoleButton();
	
	public ConsoleModalMenuSelector(List<string> buttonTexts, Action<int> onClick)
	{
		this.buttonTexts = buttonTexts;
		buttons = new List<HoverButton>();
		for(int i=0; i<buttonTexts.Count; i++)
		{
			HoverButton button = new HoverButton(string.Empty, string.Empty);
			button.SetHighlightColors("FancyInnerContainerBox", Color.red, Color.white);
			// Each handler needs its own copy of the index; capturing i would give every button
			// the final count.
			int buttonNumber = i;
			button.OnClick = () => 
			{
				onClick(buttonNumber);
			};
			buttons.Add(button);
			addChild(button);
		}
		leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
		rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
		addChild(leftBump);
		addChild(rightBump);
	}
	
	public void ForceConvert()
	{
		// Only the bumper hints are disabled; the mode buttons themselves are unchanged.
		leftBump.Enabled = rightBump.Enabled = false;
	}
	
	public void ForceConvertComplete()
	{
		leftBump.Enabled = rightBump.Enabled = true;
	}
	
	public void Layout(int width, int height)
	{
		float scale = (float)width / (float)BaseWidth;
		float margin = 10 * scale;
		
		int buttonWidth = (int)(250 * scale);
		int buttonHeight = (int)(50 * scale);
		
		//Lay out buttons first
		float buttonMargin = buttonWidth * buttons.Count + margin * (buttons.Count - 1);
		// At 1920 wide with six buttons, 6 × 250 + 5 × 10 = 1550, so the row starts at x = 185.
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

		leftBump.ScaleX = 
			leftBump.ScaleY = scale;
		// The bumper icons are scaled with the row, sit one margin outside it and are centred on
		// the first button's height, so the buttons must be laid out before this point.
		leftBump.X = buttons[0].X - margin - leftBump.Width;
		leftBump.Y = buttons[0].Y + (buttons[0].Height - leftBump.Height) / 2;
		
		rightBump.ScaleX = 
			rightBump.ScaleY = scale;
		rightBump.X = buttons[buttons.Count-1].X+buttons[buttons.Count-1].Width + margin;
		rightBump.Y = leftBump.Y;
	}
	
	private void SetButtons()
	{
		string font = "Tiamat26";
		if(GameSettings.ScreenHeight < 1080)
			font = "Tiamat20";
		
		for(int i=0; i<buttonTexts.Count; i++)
		{
			buttons[i].SetText(buttonTexts[i].ToUpper(), font);
		}
	}

	internal void HighlightButton(int buttonNumber)
	{
		foreach(HoverButton button in buttons)
		{
			button.OnGamepadSelectionChanged(false);	
		}
		// Exactly one button ends up highlighted; an index outside the list throws.
		buttons[buttonNumber].OnGamepadSelectionChanged(true);
	}
	
	public IGamepadElement[] GetAllGamepadElements()
	{
		return buttons.ToArray<IGamepadElement>();
	}
}
}
