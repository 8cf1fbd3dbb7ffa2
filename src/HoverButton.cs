/*
 * A clickable text button that highlights on mouse hover or on gamepad selection. It has two
 * styles. In colour mode a translucent box is drawn behind the text. In texture mode a highlighted
 * and an unhighlighted texture are swapped in and out. The mode is inferred from whether either
 * texture is currently a child. Layout stores the last size, and every later redraw of the
 * highlight box uses that size. Clicks come from the mouse or from the gamepad A button and call
 * the OnClick action.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

public class
HoverButton :
Drawable,
IGamepadElement
{
	public Action OnClick;

	/// <summary>
	/// The last size passed to Layout. It stays 0x0 until Layout runs, so box redraws before that
	/// have no size.
	/// </summary>
	private int lastWidth;
	private int lastHeight;

	protected Drawable background = new Drawable();
	protected Drawable textureBackgroundUnhighlighted = new Drawable();
	protected Drawable textureBackgroundHighlighted = new Drawable();
	protected Drawable text = new Drawable();
	protected Color nonHighlightedTextTint = new Color(0.9f, 0.9f, 0.9f);
	protected Color highlightedTextTint = Color.white;
	private Color backgroundHighlight = new Color(1, 1, 1, 0.4f);

	public
	HoverButton(
		string text = "",
		string font = "",
		Action OnClick = null)
	{
		// Only the background box takes mouse events. The text and the textures have mouse input
		// disabled, so hover and click always come from the box.
		addChild(background);
		addChild(this.text);

		this.text.MouseEnabled = false;
		textureBackgroundHighlighted.MouseEnabled = false;
		textureBackgroundUnhighlighted.MouseEnabled = false;

		background.Events.MouseEnter += (d) => HighlightBackground();
		background.Events.MouseExit += (d) => UnHighlightBackground();
		background.Events.MouseClick += (d) => Clicked();

		textureBackgroundHighlighted.NineRect = DefaultNineRect;
		textureBackgroundUnhighlighted.NineRect = DefaultNineRect;

		if(!text.Equals(string.Empty) && !font.Equals(string.Empty))
		{
			SetText(text, font);
		}

		this.OnClick = OnClick;

		this.text.SetTint(nonHighlightedTextTint);
	}

	public void SetText(string text, string font)
	{
		this.text.SetText(text, font, "left");
		// Re-lays out at the previous size. If Layout has never run, the size is 0x0, which makes
		// the button size itself to the text.
		Layout(lastWidth, lastHeight);
	}

	public void SetWidth(int width)
	{
		Layout(width, lastHeight);
	}

	public void SetHighlightColors(Color backgroundHighlight, Color highlightedTextTint, Color nonHighlightedTextTint)
	{
		// Removing both textures switches to colour mode. The new colours show on the next hover
		// change.
		removeChild(textureBackgroundHighlighted);
		removeChild(textureBackgroundUnhighlighted);

		this.backgroundHighlight = backgroundHighlight;
		this.highlightedTextTint = highlightedTextTint;
		this.nonHighlightedTextTint = nonHighlightedTextTint;
		text.SetTint(nonHighlightedTextTint);
	}

	public void SetHighlightColors(string highlightedBGTexture, Color highlightedTextTint, Color nonHighlightedTextTint, string bgTexture = null)
	{
		removeChild(textureBackgroundHighlighted);
		// Adding the unhighlighted texture is what marks the button as being in texture mode for
		// the handlers below. The box colour is cleared so that only the textures show.
		addChild(textureBackgroundUnhighlighted);

		text.Tint = nonHighlightedTextTint;

		backgroundHighlight = Color.clear;
		background.GetSprite().SetAsBox(lastWidth, lastHeight, backgroundHighlight, backgroundHighlight);
		if(bgTexture != null)
		{
			textureBackgroundUnhighlighted.LoadFromGraphicName(bgTexture, -1, -1);
		}
		textureBackgroundHighlighted.LoadFromGraphicName(highlightedBGTexture, -1, -1);

		this.highlightedTextTint = highlightedTextTint;
		this.nonHighlightedTextTint = nonHighlightedTextTint;
	}

	private void HighlightBackground()
	{
		background.GetSprite().SetAsBox(lastWidth, lastHeight, backgroundHighlight, backgroundHighlight);

		if(textureBackgroundHighlighted.HasParent || textureBackgroundUnhighlighted.HasParent)
		{
			addChild(textureBackgroundHighlighted);
			removeChild(textureBackgroundUnhighlighted);
		}

		text.Tint = highlightedTextTint;
	}

	private void UnHighlightBackground()
	{
		bool textureBG = textureBackgroundHighlighted.HasParent || textureBackgroundUnhighlighted.HasParent;

		// Colour mode falls back to a black box when not hovered. Texture mode uses a clear box.
		Color bg = (textureBG) ? Color.clear : Color.black;
		background.GetSprite().SetAsBox(lastWidth, lastHeight, bg, bg);

		if(textureBG)
		{
			removeChild(textureBackgroundHighlighted);
			addChild(textureBackgroundUnhighlighted);
		}

		text.Tint = nonHighlightedTextTint;
	}

	private void Clicked()
	{
		if (OnClick != null)
		{
			OnClick();
		}
	}

	public void Layout(int width, int height)
	{
		// A 0x0 request sizes the button to the text plus padding. For example, text 80x14 gives a
		// 90x20 button with the text at (5, 3).
		if(width == 0 && height == 0)
		{
			width = (int)text.TextWidth + 10;
			height = (int)text.TextHeight + 6;
		}

		lastWidth = width;
		lastHeight = height;

		// The box is redrawn clear here, so a button shows no box colour until the first hover or
		// unhover.
		background.GetSprite().SetAsBox(width, height, Color.clear, Color.clear);

		textureBackgroundHighlighted.Width = width;
		textureBackgroundHighlighted.Height = height;
		textureBackgroundUnhighlighted.Width = width;
		textureBackgroundUnhighlighted.Height = height;

		text.X = (width - text.TextWidth) / 2;
		text.Y = (height - text.TextHeight) / 2;
	}

	/// <summary>
	/// Gamepad selection reuses the hover handlers, so selecting looks the same as a mouse hover.
	/// </summary>
	public bool OnGamepadSelectionChanged(bool wasSelected)
	{
		if (wasSelected)
		{
			HighlightBackground();
		}
		else
		{
			UnHighlightBackground();
		}
		return true;
	}

	public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
	{
		// Only A on Down clicks. Every other button or mode returns false.
		if (mode == GamepadButtonMode.Down)
		{
			if (button == GamepadButton.A)
			{
				Clicked();
				return true;
			}
		}

		return false;
	}

	public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		// Axis input is never handled by the button.
		return false;
	}
}
