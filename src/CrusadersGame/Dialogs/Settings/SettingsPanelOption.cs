/*
 * Builds one settings row: a title label wrapped at 140 pixels, paired with either a 100-wide blue
 * button that forwards presses to OnClick or a caller-supplied Drawable placed to the label's
 * right; both constructors add the title first, then the control, and lay the row out once.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Settings
{
	public class SettingsPanelOption : Drawable
	{
		private DrawableButton button;
		protected Drawable child;
		public Action OnClick;

		public SettingsPanelOption(string name, string buttonText = "")
		{
			BeginConstructor(name);

			button = new DrawableButton("Button_SimpleBlue", string.Empty);
			button.SetWidth(100);
			button.MatchTextSize = false;
			
			// Empty button text leaves the button without a label.
			if (buttonText != string.Empty)
			{
				button.SetButtonText(buttonText, "Tiamat14", "left", 1);
			}
			button.OnClick = Clicked;
			addChild(button);

			EndConstructor(name);
		}

		public SettingsPanelOption(string name, Drawable child)
		{
			BeginConstructor(name);

			this.child = child;
			addChild(child);

			EndConstructor(name);
		}

		private void BeginConstructor(string name)
		{
			// title is created by its field initializer, which runs before any constructor body,
			// so it already exists here.
			addChild(title);
			title.TextAreaWidth = 140;
			title.SetText(name, "Tiamat16", "left", 1);
		}
			
		private void EndConstructor(string name)
		{
			Layout(-1, -1);
		}

		private void Clicked()
		{
			// With no listener attached, a press does nothing.
			if (OnClick != null)
			{
				OnClick();
			}
		}

		private Drawable title = new Drawable();
		public void Layout(int width, int height)
		{
			if (button != null)
			{
				// An empty title places the button at the row's origin instead of beside the
				// label.
				if (title.GetText().Equals(string.Empty))
				{
					button.X = 0;
					button.Y = 0;
				}
				else
				{
					button.X = title.X + title.TextWidth + 6;
					button.Y = title.Y + (title.TextHeight - button.Height) / 2;
				}
			}
			else if (child != null)
			{
				// The supplied child is offset 5 pixels from the label rather than the button's 6,
				// and is centred on it vertically.
				child.X = title.X + title.TextWidth + 5;
				child.Y = title.Y + (title.TextHeight - child.Height) / 2;
			}
		}
	}
}
