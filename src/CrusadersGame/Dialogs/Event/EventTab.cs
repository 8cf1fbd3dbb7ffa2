/*
 * Draws one side tab: a tinted background, an icon, a title and a glow graphic, sized and tinted
 * by one of two fixed states. SetActive switches between the larger white active state and the
 * smaller dimmed inactive one. It re-lays out only when the active flag actually changes. Clicks
 * land on the background and reach the Init callback only while the tab is inactive.
 */
using System;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Event
{
	public class EventTab : Drawable
	{
		const float scale_grow = 1.09375f;
		const int border_thickness = 7;

		public struct TabState
		{
			public bool active;
			public int width;
			public int height;
			public Color textTint;
			public Color bgTint;

			public TabState(bool active, int width, int height, Color textTint, Color bgTint)
			{
				this.active = active;
				this.width = width;
				this.height = height;
				this.textTint = textTint;
				this.bgTint = bgTint;
			}

			/// <summary>
			/// Only the active flag is compared, so states that differ only in size or colour count
			/// as equal.
			/// </summary>
			public bool IsEqual(TabState other)
			{
				return active == other.active;
			}
		}

		private TabState currentState;
		private Action<EventTab> OnClicked;

		// controls
		private Drawable background = new Drawable("UI_Event_Tab");
		private UniformScaledGraphic icon = new UniformScaledGraphic();
		private Drawable titleText = new Drawable();
		private Drawable glow = new Drawable();

		TabState onState = new TabState(true, 70, 80, Color.white, Color.white);
		TabState offState = new TabState(false, 64, 78, new Color(.7f, .7f, .7f), new Color(0.8f, 0.8f, 0.8f));

		public EventTab()
		{
			background.NineRect = Drawable.DefaultNineRect;
			// Starts in the active state. Sizes are applied only by Layout, which Init and
			// SetActive call.
			currentState = onState;

			// Icon, title and glow ignore the mouse, so clicks reach the background's handler.
			icon.MouseEnabled = false;
			titleText.MouseEnabled = false;
			glow.MouseEnabled = false;

			background.Events.MouseClick += MouseClicked;

			addChild(background);
			addChild(glow);
			addChild(icon);
			addChild(titleText);
		}

		private void MouseClicked(Drawable e)
		{
			if (currentState.active)
			{
				return;
			}

			if (OnClicked != null)
			{
				OnClicked(this);
			}
		}

		public void Init(int graphicID, int glowID, string title, Action<EventTab> onClick = null)
		{
			OnClicked = onClick;

			icon.SetGraphicByID(graphicID);
			glow.LoadFromGraphicID(glowID);

			// title
			titleText.SetText(title, "Verdana10", "left", 1.0f);
			if (GameSettings.IsConsole)
			{
				titleText.SetText(titleText.GetText(), "Tiamat14", "left", 1f);
			}


			Layout();
		}

		public void SetActive(bool active)
		{
			TabState state = active ? onState : offState;
			if (currentState.IsEqual(state))
			{
				return;
			}

			currentState = state;
			Layout();
		}

		private void Layout()
		{
			background.Width = currentState.width;
			background.Height = currentState.height;
			background.Tint = currentState.bgTint;

			titleText.Tint = currentState.textTint;

			// layout
			titleText.X = border_thickness + ( currentState.width - border_thickness - titleText.TextWidth ) / 2.0f;
			titleText.Y = currentState.height - titleText.TextHeight - border_thickness - 3.0f;

			// currentState.height cancels out, so the icon height is titleText.Y − 3 and the icon
			// stops just short of the title; this is why the title must be placed first.
			icon.SetSize(currentState.width - border_thickness - 1, currentState.height - border_thickness - ( (int) currentState.height - (int) titleText.Y - 4 ));
			icon.X = border_thickness;
			icon.Y = border_thickness;

			// Active tabs scale the glow by 1.09375. The glow sits at the tab's right edge,
			// centred on the icon's maximum height and shifted by 3.
			glow.ScaleY = glow.ScaleX = currentState.active ? scale_grow : 1.0f;

			glow.X = currentState.width;
			glow.Y = icon.Y + ( icon.MaxHeight - glow.Height ) / 2.0f + 3.0f;
		}
	}
}
