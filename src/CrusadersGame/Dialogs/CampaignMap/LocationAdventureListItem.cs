/*
 * A selectable row for one adventure on the campaign map: a square icon on the left, and a panel
 * with the name, difficulty and a ready/locked/complete status icon. Variant adventures are drawn
 * at 75% height, shifted right and joined to the row above by an indent arrow. Init fills in the
 * content, then Layout positions everything from the static box sizes. An invisible region catches
 * the mouse. A click, or the gamepad selecting the row, calls the select callback and then marks
 * the row as selected.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Dialogs.CampaignMap
{
	public class LocationAdventureListItem : Drawable, IGamepadElement
	{
		/// <summary>
		/// Shared by every row and rewritten by each Layout call. The variant height is truncated:
		/// 85 × 0.75 = 63.75 becomes 63.
		/// </summary>
		public static int BoxWidth = 288;
		public static int BoxHeight = 85;
		public static int BoxVariantHeight = (int)(BoxHeight * 0.75f);
		int xPadding = 8;
		public AdventureDef currentDef;
		public bool IsVariant { get; internal set; }
		public bool IsFirstVariant { get; internal set; }

		private Action<AdventureDef> OnSelect;
		protected Drawable infoBackground = new Drawable("UI_AdventureItemBox_Right");
		protected Drawable iconBackground = new Drawable("UI_AdventureItemBox_Left");
		protected UniformScaledGraphic icon = new UniformScaledGraphic();
		protected DropShadowText nameText = new DropShadowText();
		protected DropShadowText difficultyText = new DropShadowText();
		protected Drawable difficultyIcon = new Drawable("UI_DifficultyIcon");
		protected Drawable indentArrow = new Drawable("UI_DropIndentArrow");
		internal StatusIcon statusIcon = new StatusIcon();
		/// <summary>
		/// A transparent box covering the row. Its alpha rises to 0.04 on hover to give a faint
		/// additive highlight.
		/// </summary>
		protected Drawable mouseRegion = new Drawable();
		protected Drawable selectGradient = new Drawable();
		/// <summary>
		/// When null, WithinBounds accepts every mouse position.
		/// </summary>
		Drawable boundaryMask = null;
		string nameFont, difficultyFont;
		Color difficultyColor;

		Drawable defaultSelectedHighlight = new Drawable();

		public LocationAdventureListItem()
		{
			infoBackground.NineRect = Drawable.DefaultNineRect;
			iconBackground.NineRect = Drawable.DefaultNineRect;

			indentArrow.NineRect = new Rect(0.25f, 0.1f, 0.4f, 0.7f);
			indentArrow.Tint = new Color(0.6f, 0.6f, 0.6f, 1f);

			addChild(infoBackground);
			addChild(selectGradient);
			addChild(iconBackground);
			addChild(icon);
			addChild(nameText);
			addChild(difficultyIcon);
			addChild(difficultyText);
			addChild(statusIcon);
			addChild(indentArrow);
			// Added last, so it sits above every other child.
			addChild(mouseRegion);

			nameText.SetText("Name Here", "Tiamat18");
			difficultyText.SetText("Difficulty", "Tiamat12");
			difficultyText.Tint = Color.white;
			difficultyIcon.SetSequence(0);

			mouseRegion.Alpha = 0;
			mouseRegion.Events.MouseClick += Clicked;
			mouseRegion.Events.MouseEnter += MouseOver;
			mouseRegion.Events.MouseExit += MouseExit;
			mouseRegion.GetSprite().Additive = true;

			// Lays out with the default sizes before any adventure is bound.
			Layout(BoxWidth, BoxHeight);
		}

		public void SetBounds(Drawable boundaryMask)
		{
			this.boundaryMask = boundaryMask;
		}

		/// <summary>
		/// Tests the mouse against the mask's screen rectangle, so hovers and clicks on parts of
		/// the row outside it are ignored.
		/// </summary>
		bool WithinBounds()
		{
			if (boundaryMask == null)
				return true;
			return boundaryMask.ScreenBounds.Contains(MouseUpdater.MousePos);
		}

		void Clicked(Drawable e)
		{
			// On console the bounds test is skipped and the click always goes through.
			if (!GameSettings.IsConsole && !WithinBounds()) return;
			if (OnSelect != null)
			{
				OnSelect(currentDef);
			}
			// Only this row is marked as selected. Deselecting other rows is left to the OnSelect
			// callback.
			SetSelected(true);
		}

		void MouseOver(Drawable e)
		{
			if (!GameSettings.IsConsole && !WithinBounds()) return;
			mouseRegion.Alpha = 0.040f;
		}

		void MouseExit(Drawable e)
		{
			mouseRegion.Alpha = 0f;
		}

		public void SetSelected(bool selected)
		{
			// Selected rows get white tints and a gradient from the difficulty colour at alpha
			// 0.22; unselected rows get greyer tints and alpha 0.05. The gradient box is 2 px
			// narrower and 5 px shorter than the info panel. difficultyColor comes from
			// SetDifficulty, so Init should run first.
			statusIcon.UpdateTint(selected ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f));
			nameText.SetTint(selected ? Color.white : new Color(0.9f, 0.9f, 0.9f, 1f));

			var tintTo = new Color(difficultyColor.r, difficultyColor.g, difficultyColor.b, selected ? 0.220f : 0.05f);
			var tintFrom = new Color(difficultyColor.r, difficultyColor.g, difficultyColor.b, 0f);
			selectGradient.GetSprite().SetAsBox((int)infoBackground.Width - 2, (int)infoBackground.Height - 5, tintTo, tintFrom);
		}

		public void Init(AdventureDef def, Action<AdventureDef> OnSelect, bool isNotFirstVariant)
		{
			currentDef = def;
			this.OnSelect = OnSelect;
			// Any positive VariantAdventureID marks a variant. The caller's flag is inverted into
			// IsFirstVariant, which Layout uses for the arrow's height.
			IsVariant = def.VariantAdventureID > 0;
			IsFirstVariant = !isNotFirstVariant;

			// Priority order is locked, then completed (free-play excluded), then ready.
			if (def.Locked)
			{
				statusIcon.Init(StatusIcon.Status.Locked, IsVariant);
			}
			else
			{
				if (def.PreviouslyCompleted && !def.IsFreePlay)
				{
					statusIcon.Init(StatusIcon.Status.Complete, IsVariant);
				}
				else
				{
					statusIcon.Init(StatusIcon.Status.Ready, IsVariant);
				}
			}

			if (IsVariant)
			{
				// Shrinks the status icon by the variant ratio, 63/85 ≈ 0.74 with the default
				// sizes.
				statusIcon.ScaleX = statusIcon.ScaleY = (float)BoxVariantHeight / BoxHeight;
			}
			else
			{
				statusIcon.ScaleX = statusIcon.ScaleY = 1f;
			}

			if (IsVariant)
			{
				addChild(indentArrow);
			}
			else
			{
				removeChild(indentArrow);
			}

			nameFont = !IsVariant ? "Tiamat18" : "Tiamat14";
			difficultyFont = !IsVariant ? "Tiamat14" : "Tiamat12";
			// Console uses one size step larger for both fonts.
			if (GameSettings.IsConsole)
			{
				nameFont = !IsVariant ? "Tiamat20" : "Tiamat16";
				difficultyFont = !IsVariant ? "Tiamat16" : "Tiamat14";
			}
			{
				// The name gets the box width minus the icon square, both paddings, the status
				// icon and 10 px. With the defaults that is 288 - 85 - 16 - 10 = 177 minus the
				// status icon's width.
				nameText.TextAreaWidth = BoxWidth - BoxHeight - (2 * xPadding) - statusIcon.Width - 10;
				difficultyText.TextAreaWidth = nameText.TextAreaWidth - difficultyIcon.Width - xPadding;
				nameText.SetText(def.Name, nameFont, "left", 0.8f);
				// When the wrapped name reaches 57 px (51 for variants), it is re-set one font
				// size smaller.
				if (nameText.TextHeight >= ((!IsVariant ? 19 : 17) * 3))
				{
					nameFont = !IsVariant ? "Tiamat16" : "Tiamat12";
					nameText.SetText(def.Name, nameFont, "left", 0.8f);
				}
			}
			icon.SetGraphicByID(def.GraphicID);

			// Sets the difficulty text before Layout, because Layout positions it by its measured
			// height.
			SetDifficulty(def.Difficulty);

			Layout(BoxWidth, BoxHeight);
		}

		private void SetDifficulty(AdventureDef.AdventureDifficulty difficulty)
		{
			string difficultyString = AdventureDef.difficultyToString[difficulty];
			this.difficultyColor = AdventureDef.difficultyToColor[difficulty];

			difficultyText.SetText("Difficulty: " + difficultyString, difficultyFont);
			difficultyText.Tint = difficultyColor;
			// The icon frame index is the difficulty's numeric value.
			difficultyIcon.gotoAndStop((int)difficulty);
		}

		/// <summary>
		/// Besides placing children, this writes the static sizes, so calling it with new values
		/// changes them for every row.
		/// </summary>
		void Layout(int width, int height)
		{
			BoxWidth = width;
			BoxHeight = height;
			BoxVariantHeight = (int)(BoxHeight * 0.75f);
			int currentBoxHeight = IsVariant ? BoxVariantHeight : BoxHeight;
			infoBackground.Width = BoxWidth - BoxHeight;
			infoBackground.Height = currentBoxHeight;
			selectGradient.X = infoBackground.X;
			selectGradient.Y = infoBackground.Y + 2f;
			iconBackground.Width = currentBoxHeight;
			iconBackground.Height = currentBoxHeight;

			infoBackground.X = BoxWidth - infoBackground.Width;
			infoBackground.Y = 0;
			// Right-aligns the icon square to the BoxHeight column. A variant (63 of 85) shifts
			// right by 22 px, and the mouse region starts at that same point.
			iconBackground.X = BoxHeight - currentBoxHeight;
			iconBackground.Y = 0;

			icon.SetSize(currentBoxHeight - 6, currentBoxHeight - 6, 2, false);
			icon.X = iconBackground.X + 3;
			icon.Y = iconBackground.Y + 3;

			// The arrow fills half the gap left of the icon, 11 px for a 22-px gap. With a height
			// of 63, a first variant's arrow is 35 tall at Y 0. Later variants get 66 tall at Y
			// -31, reaching up into the row above.
			indentArrow.Width = iconBackground.X / 2f;
			indentArrow.Height = IsFirstVariant ? currentBoxHeight / 2 + 4 : currentBoxHeight + 3;
			indentArrow.X = iconBackground.X - indentArrow.Width - 1;
			indentArrow.Y = currentBoxHeight / 2 - indentArrow.Height + 4;

			// Splits the row into a name band and a difficulty band. For 85 px that is 56 (85 ×
			// 0.67 = 56.95, truncated) and 29.
			int heightTop = (int)(currentBoxHeight * 0.67f);
			int heightBottom = currentBoxHeight - heightTop;

			nameText.X = infoBackground.X + xPadding;
			difficultyIcon.X = infoBackground.X + xPadding;
			difficultyText.X = difficultyIcon.X + difficultyIcon.Width + xPadding / 2;
			// The name is centred in its band but kept at least 6 px from the top. The difficulty
			// line sits at the band split, or is pulled up to keep a 6-px bottom margin.
			nameText.Y = Math.Max(6, (heightTop - nameText.TextHeight) / 2);
			difficultyText.Y = Math.Min(currentBoxHeight - difficultyText.TextHeight - 6, heightTop);
			difficultyIcon.Y = difficultyText.Y + (difficultyText.TextHeight - difficultyIcon.Height) / 2;

			statusIcon.X = BoxWidth - statusIcon.Width - 10;
			statusIcon.Y = (currentBoxHeight - statusIcon.Height) / 2;
			mouseRegion.GetSprite().SetAsBox(BoxWidth - (BoxHeight - currentBoxHeight), currentBoxHeight, Color.white, Color.white);
			mouseRegion.X = BoxHeight - currentBoxHeight;
		}

		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			if (wasSelected)
			{
				// Draws a 0.25-alpha white box over the mouse region as the gamepad highlight,
				// then calls Clicked. Off console, Clicked still applies the bounds test.
				defaultSelectedHighlight.Additive = true;
				defaultSelectedHighlight.MouseEnabled = false;
				defaultSelectedHighlight.Alpha = 0.25f;
				defaultSelectedHighlight.GetSprite().SetAsBox((int)mouseRegion.Width, (int)mouseRegion.Height, Color.white, Color.white);
				defaultSelectedHighlight.X = mouseRegion.X;
				defaultSelectedHighlight.Y = mouseRegion.Y;
				addChild(defaultSelectedHighlight);
				Clicked(this);
			}
			else
			{
				removeChild(defaultSelectedHighlight);
			}
			return true;
		}

		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			// Every gamepad button press returns false, and so does every axis input below.
			return false;
		}

		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return false;
		}

		#region Private Classes

		/// <summary>
		/// The small arrow, check or lock shown at the right of a row. The owning row rescales it
		/// for variants.
		/// </summary>
		internal class StatusIcon : Drawable
		{
			Drawable icon = new Drawable();

			internal Drawable Icon { get { return icon; } }

			public StatusIcon()
			{
				addChild(icon);
				UpdateTint(Color.white);
			}

			internal enum Status
			{
				Ready,
				Locked,
				Complete,
			}

			internal void Init(Status status, bool isVariant, int width = 16, int height = 16)
			{
				// Resets the scale to 1 before loading the graphic, so icon.Width is read
				// unscaled. Only width then sets the uniform scale for both axes.
				icon.ScaleX = icon.ScaleY = 1f;
				switch (status)
				{
					case Status.Locked:
						icon.LoadFromGraphicName("Icon_UI_Lock");
						break;
					case Status.Complete:
						icon.LoadFromGraphicName("Icon_QuestCompleteArrow");
						break;
					case Status.Ready:
					default:
						icon.LoadFromGraphicName("UI_AdventureItemBox_Arrow");
						break;
				}
				icon.ScaleX = icon.ScaleY = width / icon.Width;
				return;
			}

			internal void UpdateTint(Color newTint)
			{
				icon.Tint = newTint;
			}
		}
		#endregion
	}
}
