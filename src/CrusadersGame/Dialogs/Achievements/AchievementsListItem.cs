/*
 * Draws one achievement card: a framed icon on the left, and on its right a text panel with the
 * title, description, a progress bar toward the required value and an effect banner. Init binds a
 * definition and controller, tints the card by locked state, fills the texts and lays out. It
 * subscribes once to the campaign's unlock event so the card recolours itself, and Remove
 * unsubscribes. Sizes come from the static FixedWidth and FixedHeight, which are read at
 * construction.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System;
using CrusadersGame.GameScreen.UIComponents;
using System.Text.RegularExpressions;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Achievements
{
	public class AchievementsListItem : Drawable
	{
		private AchievementDef achievementDef;
		private CrusadersGameController controller;

		public bool IsHeader;

		private Drawable textBackground = new Drawable(GraphicsAssetStrings.ContainerBox1);
		private Drawable effectBanner = new Drawable(GraphicsAssetStrings.Achievement_EffectBanner);
		private ProgressBar progressBar = new ProgressBar("QuestBar_QuestProgressBorder", "BottomBar_HeroContainerSkillBar");

		private Drawable background = new Drawable();
		private UniformScaledGraphic achievementIcon = new UniformScaledGraphic();

		/// <summary>
		/// Four corner decorations, mirrored into place by Layout.
		/// </summary>
		private Drawable[] flairs = new Drawable[4];

		private Drawable titleText = new Drawable();
		private Drawable descriptionText = new Drawable();
		private DropShadowText effectText = new DropShadowText();
		private DropShadowText effectValueText = new DropShadowText();

		private int effectTextOffset = 10;

		/// <summary>
		/// Read only in the constructor, so changes affect only items built afterwards.
		/// </summary>
		public static int FixedWidth = 360;
		public static int FixedHeight = 120;
		public static int ConsoleFixedHeight = 150;

		private readonly int ProgressWidth = 281;
		private readonly int ProgressHeight = 21;

		public AchievementsListItem()
		{
			addChild(background);
			addChild(achievementIcon);
			addChild(textBackground);
			addChild(titleText);
			addChild(descriptionText);
			addChild(progressBar);
			addChild(effectBanner);
			addChild(effectText);
			addChild(effectValueText);

			for (int i = 0; i < 4; i++)
			{
				flairs[i] = new Drawable(GraphicsAssetStrings.AchievementIcon_Container_Flair);
				addChild(flairs[i]);
			}

			// disable all mouse input
			foreach (Drawable child in GetAllChildren())
			{
				child.MouseEnabled = false;
			}

			background.LoadFromGraphicName(GraphicsAssetStrings.AchievementIcon_Container);

			background.NineRect = Drawable.DefaultNineRect;
			textBackground.NineRect = Drawable.DefaultNineRect;
			effectBanner.NineRect = Drawable.DefaultNineRect;
			background.Width = AchievementsListItem.FixedHeight;
			background.Height = AchievementsListItem.FixedHeight;
			achievementIcon.SetSize(AchievementsListItem.FixedHeight - 4, AchievementsListItem.FixedHeight - 5);

			// The text panel takes the width left after the square icon frame: 360 - 120 = 240 by
			// default, which gives a progress bar width of 234.
			textBackground.Width = AchievementsListItem.FixedWidth - AchievementsListItem.FixedHeight;
			textBackground.Height = GameSettings.IsConsole ? ConsoleFixedHeight : FixedHeight;

			ProgressWidth = (int)textBackground.Width - 6;

			if (GameSettings.IsConsole)
			{
				progressBar.SetFont("Tiamat14");
			}

			// The effect banner is scaled to four fifths of the card height: 96 px, or 120 on
			// console.
			float desiredEffectHeight = 4 * (GameSettings.IsConsole ? ConsoleFixedHeight : FixedHeight) / 5;

			effectBanner.ScaleX = effectBanner.ScaleY = desiredEffectHeight / effectBanner.Height;

			this.effectText.Tint = Color.yellow;
			this.effectValueText.Tint = Color.yellow;

			// Title and description must leave room for the banner plus 20 px.
			float availableTextWidth = textBackground.Width - effectBanner.Width - 20;
			this.titleText.TextAreaWidth = availableTextWidth;
			this.descriptionText.TextAreaWidth = availableTextWidth;
			this.effectText.TextAreaWidth = effectBanner.Width - effectTextOffset;
			this.effectValueText.TextAreaWidth = effectBanner.Width;

			achievementIcon.MouseEnabled = false;
		}

		public AchievementDef Def
		{
			get
			{
				return achievementDef;
			}
		}

		/// <summary>
		/// Locked cards use white frames and a greyscale icon and effect; unlocked ones are tinted
		/// yellow. Needs Init to have set the controller and definition.
		/// </summary>
		public void UpdateColor()
		{
			bool isLocked = !controller.UserData.AchievementHandler.IsAchievementUnlocked(achievementDef.ID);

			achievementIcon.Contents.GetSprite().Greyscale = isLocked;
			background.Tint = isLocked ? Color.white : Color.yellow;
			textBackground.Tint = isLocked ? Color.white : Color.yellow;
			foreach (Drawable flair in flairs)
			{
				flair.Tint = isLocked ? Color.white : Color.yellow;
			}
			effectBanner.Greyscale = isLocked;
			effectText.Greyscale = isLocked;
			effectValueText.Greyscale = isLocked;
		}

		/// <summary>
		/// Prevents subscribing to the unlock event more than once when Init is called again.
		/// </summary>
		bool eventsAdded = false;

		public void Init(AchievementDef achievementDef, CrusadersGameController controller)
		{
			this.controller = controller;
			this.achievementDef = achievementDef;

			UpdateColor();

			achievementIcon.SetGraphicByID(achievementDef.Graphic);

			if (!eventsAdded)
			{
				controller.ActiveCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlocked;
				eventsAdded = true;
			}

			SetTexts();

			// Hidden achievements show no effect banner; the else branch re-adds it, so a later
			// Init with a visible definition restores it.
			if (achievementDef.Properties.ContainsKey("hidden"))
			{
				removeChild(effectBanner);
				removeChild(effectText);
				removeChild(effectValueText);
			}
			else
			{
				addChild(effectBanner);
				addChild(effectText);
				addChild(effectValueText);
			}
		}

		/// <summary>
		/// Falls back to a smaller font when the title or description grows beyond 35 px. The
		/// effect description is split at a trailing space, number and percent sign: for Increase
		/// damage by 25%, the banner text becomes Increase damage by and the value text becomes the
		/// remaining 25% with a leading space. Without such a suffix the value is empty.
		/// </summary>
		private void SetTexts()
		{
			if (controller == null || achievementDef == null)
			{
				return;
			}

			titleText.SetText(achievementDef.Name, "Tiamat16");
			if (titleText.TextHeight > 35)
			{
				titleText.SetText(achievementDef.Name, "Tiamat14");
			}

			descriptionText.SetText(achievementDef.Description, "Tiamat12");
			if (descriptionText.TextHeight > 35)
			{
				descriptionText.SetText(achievementDef.Description, "Tiamat10");
			}
			string effectDesc = Regex.Replace(achievementDef.GetEffectDescription(controller), @" [0-9]*%$", "");
			string effectValue = Regex.Replace(achievementDef.GetEffectDescription(controller), Regex.Escape(effectDesc), "");

			effectText.SetText(effectDesc, "Tiamat10");
			effectValueText.SetText(effectValue, "Tiamat20");

			double currentValue = controller.UserData.AchievementHandler.GetUserAchievementValue(achievementDef.ID);
			double requiredValue = achievementDef.RequiredAchievementValue;

			progressBar.UpdateBar(currentValue, requiredValue, false);

			// Console uses larger fonts and steps each down one size when the title and
			// description together exceed 96 px.
			if (GameSettings.IsConsole)
			{
				titleText.SetText(titleText.GetText(), "Tiamat16");
				descriptionText.SetText(descriptionText.GetText(), "Tiamat14");

				if (titleText.TextHeight + descriptionText.TextHeight > 96)
				{
					titleText.SetText(titleText.GetText(), "Tiamat15");
					descriptionText.SetText(descriptionText.GetText(), "Tiamat13");
				}
				
				effectText.SetText(effectText.GetText(), "Tiamat14");
			}

			Layout();
		}

		public void Remove()
		{
			if (eventsAdded)
			{
				controller.ActiveCampaignData.EventDispatcher.AchievementUnlocked -= AchievementUnlocked;
				eventsAdded = false;
			}
		}

		/// <summary>
		/// Compares definitions by reference, so only this card's achievement triggers a recolour.
		/// </summary>
		void AchievementUnlocked(ActiveCampaignData e, AchievementDef def)
		{
			if (def == this.achievementDef)
			{
				UpdateColor();
			}
		}

		/// <summary>
		/// Refreshes only the progress bar, not the colours or texts.
		/// </summary>
		public void UpdateText()
		{
			double currentValue = controller.UserData.AchievementHandler.GetUserAchievementValue(achievementDef.ID);
			double requiredValue = achievementDef.RequiredAchievementValue;

			progressBar.UpdateBar(currentValue, requiredValue, false);
		}

		/// <summary>
		/// Positions depend on the texts, so SetTexts calls this last.
		/// </summary>
		public void Layout()
		{
			background.Y = (textBackground.Height - background.Height) / 2;

			// Flairs
			flairs[0].X = 0;
			flairs[0].Y = 0;
			flairs[1].ScaleX = -1;
			flairs[1].X = background.Width;
			flairs[1].Y = 0;
			flairs[2].ScaleY = -1;
			flairs[2].X = 0;
			flairs[2].Y = background.Height - 1;
			flairs[3].ScaleX = flairs[3].ScaleY = -1;
			flairs[3].X = background.Width;
			flairs[3].Y = background.Height - 1;

			achievementIcon.X = background.X + (background.Width  - achievementIcon.MaxWidth) / 2;
			achievementIcon.Y = background.Y + (background.Height - achievementIcon.MaxHeight) / 2;

			textBackground.X = background.Width;

			// The fill area is inset 4 px inside the bar frame.
			progressBar.SetProgressBarMaxSize(new Rect(4, 4, ProgressWidth - 8, ProgressHeight - 9));

			progressBar.Layout(ProgressWidth, ProgressHeight);
			// The same padding centres the bar horizontally and sets its gap from the card's
			// bottom.
			float padding = (textBackground.Width - progressBar.Width) / 2;
			progressBar.X = textBackground.X + padding;
			progressBar.Y = AchievementsListItem.FixedHeight - progressBar.Height - padding;

			float effectBannerPadding = 4 + padding;
			titleText.X = textBackground.X + effectBannerPadding;
			titleText.Y = textBackground.Y + effectBannerPadding;

			descriptionText.X = titleText.X;
			// The description starts at least 28% of the way down the text panel, or lower if the
			// title runs past that point.
			descriptionText.Y = textBackground.Y + Math.Max(textBackground.Height * 0.28f, titleText.Y + titleText.TextHeight + effectBannerPadding);

			// The banner's right edge lines up with the end of the progress bar.
			effectBanner.X = progressBar.X + ProgressWidth - effectBanner.Width;
			effectBanner.Y = 0;

			// Layout text
			effectText.X = effectBanner.X + effectTextOffset/2;
			effectText.Y = effectBanner.Y + effectTextOffset/2;
			effectValueText.X = effectBanner.X + 6;
			effectValueText.Y = effectBanner.Y + effectBanner.Height - effectValueText.TextHeight - 15;

			achievementIcon.X = (background.Width - achievementIcon.MaxWidth) / 2;
			achievementIcon.Y = (background.Height - achievementIcon.MaxHeight) / 2;

			// Console keeps the icon frame at the top and uses a 28 px bar pinned 3 px above the
			// text panel's bottom.
			if (GameSettings.IsConsole)
			{
				background.Y = 0;
				int progressHeight = 28;
				progressBar.SetProgressBarMaxSize(new Rect(4, 4, ProgressWidth - 8, progressHeight - 9));
				progressBar.Layout(ProgressWidth, progressHeight);
				progressBar.Y = textBackground.Height - progressBar.Height - 3;
			}
		}
	}
}
