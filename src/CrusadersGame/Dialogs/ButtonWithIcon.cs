/*
 * Combines a button with an icon centred on it. Layout stores the size it was given so the offset
 * setters can place the icon again. The icon ignores the mouse, so clicks reach the button, which
 * forwards them to OnClick.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs
{
	public class ButtonWithIcon : Drawable
	{
		protected DrawableButton button = new DrawableButton(string.Empty, string.Empty);
		protected UniformScaledGraphic icon = new UniformScaledGraphic();
		public Action OnClick;

		private int yOffset;
		private int xOffset;
		private int lastWidth;
		private int lastHeight;

		public ButtonWithIcon()
		{
			icon.MouseEnabled = icon.MouseChildren = false;
			// OnClick is read at click time, so it can be set or replaced after construction.
			button.OnClick = () =>
			{
				if (OnClick != null)
				{
					OnClick();
				}
			};

			button.MatchTextSize = false;
			addChild(button);
			addChild(icon);
		}

		public DrawableButton Button { get { return button; } }

		public UniformScaledGraphic Icon { get { return icon; } }

		public void SetButtonBG(string background)
		{
			button.Init(background, string.Empty, "Tiamat14");
		}

		public void SetIcon(int id, int width, int height)
		{
			icon.SetGraphicByID(id);
			icon.SetSize(width, height);
		}

		public void SetIcon(string name, int width, int height) {
			icon.SetGraphicByName(name);
			icon.SetSize(width, height);
		}

		/// <summary>
		/// Before any Layout call this re-lays out with the stored size of 0 x 0, shrinking the
		/// button to zero.
		/// </summary>
		public void SetYOffset(int offset)
		{
			yOffset = offset;
			Layout(lastWidth, lastHeight);
		}

		public void SetXOffset(int offset)
		{
			xOffset = offset;
			Layout(lastWidth, lastHeight);
		}

		/// <summary>
		/// Centres the icon by its maximum size, then shifts it by the offsets. Example: a 100x40
		/// button with a 32x32 icon and no offsets puts it at (34, 4).
		/// </summary>
		public void Layout(int width, int height)
		{
			lastWidth = width;
			lastHeight = height;
			button.SetWidth(width);
			button.SetHeight(height);

			icon.X = (button.Width - icon.MaxWidth) / 2 + xOffset;
			icon.Y = (button.Height - icon.MaxHeight) / 2 + yOffset;
		}
	}
}
