/*
 * Builds the dimmed full-screen notice that reports offline time, earned gold, a rested speed-up
 * and event currency, plus three supporting widgets: an icon-and-text panel, an animated progress
 * bar and a quest dialog popup. For the notice, Init resets the pooled panels, sets the texts and
 * calls Layout; AddEventCurrency may then append one more panel and lay out again. Clicked ends it
 * by running the stored callback and, on console, giving up gamepad ownership. The progress bar
 * splits work between UpdateBar, which sets a target, and Update, which animates toward it each
 * frame. The quest popup fills its text from a QuestDef and fades in or out with a tween.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.SpecialEvent;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class WelcomeBackNotification : Drawable, IGamepadElementOwner
	{
		/// <summary>
		/// Content width shared with WelcomeBackPanel, whose text area is sized against it.
		/// </summary>
		public const int FixedWidth = 456;
		public const int FixedHeight = 157;

		private WelcomeBackPanel goldPanel;
		private WelcomeBackPanel spedUpPanel;
		private WelcomeBackPanel eventPanel;
		/// <summary>
		/// Number of pooled panels handed out since the last Init; panels at or beyond this index
		/// are unused.
		/// </summary>
		private int panelIndex;
		/// <summary>
		/// Panel pool that grows only when more panels are needed than in any earlier Init.
		/// </summary>
		private List<WelcomeBackPanel> panels = new List<WelcomeBackPanel>();

		/// <summary>
		/// Filled in Layout as a translucent black box over the whole screen, dimming the game
		/// behind the notice.
		/// </summary>
		private Drawable blocker = new Drawable();
		private Drawable background;

		private Drawable welcomeBackText = new Drawable();
		private Drawable offlineText = new Drawable();
		private Drawable youEarnedText = new Drawable();

		private Drawable goldCoin = new Drawable("WelcomeBackIcon");
		private Drawable goldText = new Drawable();
		private Drawable goldGlow = new Drawable("WelcomeBackGoldGlow");

		private DrawableButton okButton = new DrawableButton("Button_SimpleGreen", string.Empty);
		private GamepadBottomContextMenu bottomContextMenu = new GamepadBottomContextMenu(true);

		private ParticleSystem stars = new ParticleSystem();
		private string welcomeBackFont = "Tiamat36";
		private string offlineFont = "Tiamat20";
		private string youEarnedFont = "Tiamat20";
		private string goldFont = "Tiamat36";
		private int textPadding = 10;

		private Action OnClick;

		/// <summary>
		/// Fixes child order here, so the background draws above the welcome text and below the
		/// gold row. Console builds get a B "$Close" menu instead of the Okay button, and subscribe
		/// to focus and wheel events.
		/// </summary>
		public WelcomeBackNotification()
		{
			blocker.MouseEnabled = false;
			Width = 530;
			Height = 100;

			background = new Drawable("BGThin");
			background.NineRect = Drawable.DefaultNineRect;

			addChild(blocker);

			goldText.Tint = new Color(1f, 207f / 255, 6f / 255);
			goldText.TextAreaWidth = 392;

			welcomeBackText.TextAreaWidth = WelcomeBackNotification.FixedWidth;
			offlineText.TextAreaWidth = WelcomeBackNotification.FixedWidth;
			youEarnedText.TextAreaWidth = WelcomeBackNotification.FixedWidth;

			welcomeBackText.SetText("Welcome Back!", welcomeBackFont, "center");
			youEarnedText.SetText("You earned: ", youEarnedFont, "center");
			okButton.SetButtonText("Okay", youEarnedFont, "left");
			okButton.OnClick = () => Clicked(null);
			okButton.SetWidth(75);
			okButton.SetHeight(50);

			addChild(welcomeBackText);
			addChild(background);
			addChild(goldGlow);
			addChild(offlineText);
			addChild(youEarnedText);
			addChild(goldText);
			addChild(goldCoin);

			if (!GameSettings.IsConsole)
			{
				addChild(okButton);
			}

			if (GameSettings.IsConsole)
			{
				ConsoleButtonData[] buttonData = new ConsoleButtonData[] { new ConsoleButtonData(GamepadButton.B, "$Close", "Tiamat22", null, null) };

				bottomContextMenu.Init(buttonData);
				addChild(bottomContextMenu);

				GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
				GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;

				// Changing fonts after the earlier SetText calls requires the "You earned" text to
				// be set again for the console size to show.
				offlineFont = "Tiamat26";
				youEarnedFont = "Tiamat18";
				youEarnedText.SetText("You earned: ", youEarnedFont, "center");
			}
		}

		/// <summary>
		/// Must run before each showing: it detaches every pooled panel and resets the index, so a
		/// second Init reuses panels instead of stacking new ones. Event and sped-up panels are
		/// cleared, so AddEventCurrency has to follow Init to show currency.
		/// </summary>
		public void Init(double goldReceived, int secondsAway, int spedUpSeconds, Action OnClick = null)
		{
			eventPanel = null;
			spedUpPanel = null;

			this.OnClick = OnClick;

			foreach (var panel in panels)
			{
				panel.RemoveFromParent();
			}
			panelIndex = 0;

			SetOfflineText(secondsAway);

			goldText.SetText($"{Utils.FormatBigNumber(goldReceived, false)} Gold", goldFont, "center");
			SetSpedUpText(spedUpSeconds);

			Layout(WelcomeBackNotification.FixedWidth, WelcomeBackNotification.FixedHeight + 20);

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.PushOwner(this);
			}
		}

		/// <summary>
		/// Clears leftover highlight colours before writing the new text.
		/// </summary>
		private void SetOfflineText(int secondsAway)
		{
			Color highlight = new Color(1f, 206f / 255, 0f);

			offlineText.GetSprite().ClearOverrideColors();

			string timeString = GetWelcomeBackTimeSting(secondsAway);

			// The tripled braces produce literal braces around the time, which go to the
			// highlight-formatting call together with the highlight colour.
			string timeAwayText = $"You were offline for {{{timeString}}}.";
			offlineText.SetTextWithHighlightFormating(timeAwayText, highlight, offlineFont, "center");

			// Shrinks the font one step at a time, from Tiamat18 down to Tiamat9 at the smallest,
			// until the text is at most 30 high; a long time string that wraps ends on a smaller
			// font.
			for (int i = 18; offlineText.TextHeight > 30 && i > 8; i--)
			{
				offlineText.SetTextWithHighlightFormating(timeAwayText, highlight, $"Tiamat{i}", "center");
			}

			// On console the text is rewritten with the console font, which replaces any size the
			// shrink loop chose.
			if (GameSettings.IsConsole)
			{
				offlineText.SetTextWithHighlightFormating(timeAwayText, highlight, offlineFont, "center");
			}
		}

		/// <summary>
		/// Returns the next pooled panel, creating one only when the pool is exhausted, and re-adds
		/// it as a child. For example, a first Init with a speed-up uses panel 0, and a later
		/// AddEventCurrency uses panel 1.
		/// </summary>
		private WelcomeBackPanel GetNextWelcomeBackPanel()
		{
			if (this.panels.Count <= panelIndex)
			{
				this.panels.Add(new WelcomeBackPanel());
			}
			addChild(this.panels[panelIndex]);
			panelIndex++;

			return this.panels[panelIndex - 1];
		}

		/// <summary>
		/// Shows the rested panel only for a positive duration; zero or negative leaves spedUpPanel
		/// null and Layout skips it.
		/// </summary>
		private void SetSpedUpText(int spedUpSeconds)
		{
			if (spedUpSeconds > 0)
			{
				Color highlight = new Color(1f, 206f / 255, 0f);

				string timeString = GetWelcomeBackTimeSting(spedUpSeconds);
				string remainingTime = $"Your rested champions will progress at an increased speed for {{{timeString}}}.";

				spedUpPanel = GetNextWelcomeBackPanel();
				spedUpPanel.Init("Buff_Rested", remainingTime, "Tiamat20", highlight);
			}
		}

		/// <summary>
		/// Does nothing once an event panel exists, so a second call before the next Init is
		/// ignored. The singular token name is used when the amount is 1 or less.
		/// </summary>
		public void AddEventCurrency(SpecialEventHandler specialEvent, int amount)
		{
			if ( eventPanel != null )
			{
				return;
			}
			eventCurrencyGained = amount;
			string token = amount > 1 ? specialEvent.EventToken.NamePlural : specialEvent.EventToken.Name;
			
			this.eventPanel = GetNextWelcomeBackPanel();
			this.eventPanel.Init(specialEvent.EventToken.GraphicID, $"{Utils.FormatBigNumber(amount, true)} {token}", goldFont);

			Layout(WelcomeBackNotification.FixedWidth, WelcomeBackNotification.FixedHeight);
		}

		/// <summary>
		/// Shared by the Okay button and the gamepad B button. The console branch undoes the owner
		/// push from Init and the event subscriptions from the constructor.
		/// </summary>
		public void Clicked(Drawable d)
		{
			stars.Deactivate();
			
			if (this.OnClick != null)
			{
				OnClick();
			}

			if (GameSettings.IsConsole)
			{
				GamepadManager.Instance.RemoveOwner(this);
				GamepadManager.Instance.EventDispatcher.ChangeFocus -= ChangeFocusEvent;
				GamepadManager.Instance.EventDispatcher.WheelShown -= WheelShownEvent;
			}
		}

		/// <summary>
		/// Reports the full screen size, matching the blocker that covers the screen.
		/// </summary>
		public int GetHeight()
		{
			return GameSettings.ScreenHeight;
		}

		public int GetWidth()
		{
			return GameSettings.ScreenWidth;
		}

		/// <summary>
		/// Uses FixedWidth and the measured child heights for the layout. It first totals the
		/// stacked heights (three texts, gold row, button, optional panels, a padding between each)
		/// and then centres that block vertically. For example, on a 1080-high screen with a total
		/// of 400, the title starts at Y 340.
		/// </summary>
		public void Layout(int width, int height)
		{
			blocker.GetSprite().SetAsBox(GameSettings.ScreenWidth + 2, GameSettings.ScreenHeight, Color.black, Color.black);
			blocker.Alpha = 0.75f;
			width = WelcomeBackNotification.FixedWidth;
			height = WelcomeBackNotification.FixedHeight;

			background.Width = WelcomeBackNotification.FixedWidth;
			// The gold row height follows the coin icon with a padding above and below.
			background.Height = goldCoin.Height + (textPadding * 2);

			// Five paddings: four between the stacked rows and one more; each panel adds its own
			// height plus a padding.
			int totalHeight = (int)(welcomeBackText.TextHeight + offlineText.TextHeight + youEarnedText.TextHeight + background.Height + okButton.Height + (textPadding * 5));

			if (this.eventPanel != null)
			{
				this.eventPanel.Layout(WelcomeBackNotification.FixedWidth, 0);
				totalHeight += (int)(this.eventPanel.Height + textPadding);
			}

			if (this.spedUpPanel != null)
			{
				this.spedUpPanel.Layout(WelcomeBackNotification.FixedWidth, 0);
				totalHeight += (int)(this.spedUpPanel.Height + textPadding);
			}

			welcomeBackText.X = (GameSettings.ScreenWidth - WelcomeBackNotification.FixedWidth) / 2;
			welcomeBackText.Y = (GameSettings.ScreenHeight - totalHeight) / 2;

			offlineText.X = welcomeBackText.X;
			offlineText.Y = welcomeBackText.Y + welcomeBackText.TextHeight + textPadding;

			youEarnedText.X = welcomeBackText.X;
			youEarnedText.Y = offlineText.Y + offlineText.TextHeight + textPadding;

			background.X = welcomeBackText.X;
			background.Y = youEarnedText.Y + youEarnedText.TextHeight + textPadding;

			goldCoin.X = background.X + textPadding;
			goldCoin.Y = background.Y + textPadding;

			// Places the gold text 7 to the right of the coin and centres it vertically on the
			// coin.
			goldText.X = goldCoin.X + goldCoin.Width + 7;
			goldText.Y = goldCoin.Y + (goldCoin.Height - goldText.TextHeight) / 2;

			// Centres the glow horizontally over the gold text area and vertically on the coin, so
			// the star effect sits behind the amount.
			goldGlow.X = goldText.X + ((goldText.TextAreaWidth - goldGlow.Width) / 2);
			goldGlow.Y = goldCoin.Y + (goldCoin.Height - goldGlow.Height) / 2;

			// Running Y cursor: each optional panel is placed at it and pushes it down, in the
			// order event panel, then sped-up panel, then the button or menu.
			float lastY = background.Y + background.Height + textPadding;

			if (this.eventPanel != null)
			{
				this.eventPanel.X = background.X;
				this.eventPanel.Y = lastY;
				lastY = this.eventPanel.Y + this.eventPanel.Height + textPadding;
			}

			if (this.spedUpPanel != null)
			{
				this.spedUpPanel.X = background.X;
				this.spedUpPanel.Y = lastY;
				lastY = this.spedUpPanel.Y + this.spedUpPanel.Height + textPadding;
			}

			if (!GameSettings.IsConsole)
			{
				okButton.X = (GameSettings.ScreenWidth - okButton.Width) / 2;
				okButton.Y = lastY;
			}
			else
			{
				bottomContextMenu.Layout(WelcomeBackNotification.FixedWidth, 60);
				bottomContextMenu.X = background.X;
				bottomContextMenu.Y = lastY;
			}

			stars.X = goldGlow.X + goldGlow.Width / 2;
			stars.Y = goldGlow.Y + goldGlow.Height / 2;
			// Stars spawn around the glow centre, and the effector shares that point with a
			// constant force of 1 whatever the distance.
			stars.SpawnShape = ParticleSystem.GetRadiusSpawnShape(5f, 1f, 1f);

			starEffector.Position = new Vector2(stars.X, stars.Y);
			starEffector.ForceAtCenter = 3f;
			starEffector.ForceDistanceModifier = (float d) => { return 1f; };
		}

		/// <summary>
		/// Lists only the units from the largest non-zero one down, always ending in seconds. For
		/// example, 3605 gives "1H 0M 5S", 90061 gives "1D 1H 1M 1S", 45 gives "45S" and 0 gives
		/// "0S".
		/// </summary>
		public static string GetWelcomeBackTimeSting(int seconds)
		{
			TimeSpan timespan = TimeSpan.FromSeconds(seconds);
			string timeSpanString = string.Empty;
			
			if (timespan.Days > 0)
			{
				timeSpanString += $"{timespan.Days}D ";
			}

			if (timespan.Hours > 0 || timespan.Days > 0)
			{
				timeSpanString += $"{timespan.Hours}H ";
			}

			if (timespan.Minutes > 0 || timespan.Hours > 0 || timespan.Days > 0)
			{
				timeSpanString += $"{timespan.Minutes}M ";
			}

			timeSpanString += $"{timespan.Seconds}S";

			return timeSpanString;
		}

		/// <summary>
		/// Sets the star particles to fade in and out, to sway in rotation, to vary in scale and to
		/// have no own velocity, so movement comes only from the effector; each lives 4 seconds.
		/// </summary>
		private void SetUpParticleSystem()
		{
			stars.SetParticleGraphic("WelcomeBackStar");

			stars.AlphaLerp = new FloatLerpSet();
			stars.AlphaLerp.Add(0f, 0f);
			stars.AlphaLerp.Add(1f, 0.2f);
			stars.AlphaLerp.Add(0f, 1f);

			stars.RotationJitter = 90f;
			stars.RotationLerp = new FloatLerpSet();
			stars.RotationLerp.Add(0f);
			stars.RotationLerp.Add(30f);
			stars.RotationLerp.Add(0f);

			stars.ScaleJitter = 0.3f;

			stars.InitialVelocity = Vector2.zero;
			stars.VelocityJitter = Vector2.zero;

			stars.TimeToLive = 4f;

			stars.SpawnRate = 1f;

			stars.ParticleEffectors.Add(this.starEffector);
			for (int i=0; i < 5; i++) stars.SpawnNewParticle(0); //Start with 5 already showing so that we don't get that hard spawn to reglar spawn effect
			stars.Activate(0);
		}

		/// <summary>
		/// Declared here but initialised before the constructor runs, so Layout can always set its
		/// position.
		/// </summary>
		ParticleEffectorForceFromPosition starEffector = new ParticleEffectorForceFromPosition(new Vector2(), 0f);

		/// <summary>
		/// Returns the stored array, which is empty as built, so no element takes focus.
		/// </summary>
		public IGamepadElement[] GetAllGamepadElements()
		{
			return elements;
		}

		public IGamepadElement GetDefaultGamepadElement()
		{
			return null;
		}

		/// <summary>
		/// Only a B press on the down edge closes the notice and returns true to consume it; every
		/// other input is passed on with false.
		/// </summary>
		public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.B:
						Clicked(null);
						return true;
				}
			}

			return false;
		}

		public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return false;
		}

		/// <summary>
		/// Keeps the close hint active only while this notice is the gamepad owner in focus.
		/// </summary>
		private void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			if (bottomContextMenu != null)
			{
				this.bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == newOwner);
			}
		}

		/// <summary>
		/// Greys out the close hint while the wheel is shown and restores it when it is hidden.
		/// </summary>
		private void WheelShownEvent(bool shown)
		{
			if (bottomContextMenu != null)
			{
				this.bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = !shown);
			}
		}

		private int? eventCurrencyGained;
		private UnityGameEngine.GamePad.IGamepadElement[] elements = new UnityGameEngine.GamePad.IGamepadElement[0];
	}

	/// <summary>
	/// Icon-and-text row with a nine-sliced background, reused from the notice's pool.
	/// </summary>
	public class WelcomeBackPanel : Drawable
	{
		private Drawable background = new Drawable("BGThin");
		private UniformScaledGraphic icon = new UniformScaledGraphic(64, 64, 1.5f);
		private Drawable text = new Drawable();

		private readonly float padding = 7;

		public WelcomeBackPanel()
		{
			// Leaves room for the icon plus three paddings (left, between, right), so the text
			// fills the rest of the fixed width.
			text.TextAreaWidth = WelcomeBackNotification.FixedWidth - this.icon.MaxWidth - padding * 3;
			background.NineRect = Drawable.DefaultNineRect;

			addChild(background);
			addChild(icon);
			addChild(text);
		}

		public void Init(int graphicID, string textStr, string font, Color? highlight = null)
		{
			this.icon.SetGraphicByID(graphicID);
			this.SetText(textStr, font, highlight);
		}

		public void Init(string graphicName, string textStr, string font, Color? highlight = null)
		{
			this.icon.SetGraphicByName(graphicName);
			this.SetText(textStr, font, highlight);
		}

		/// <summary>
		/// Clears colour overrides from a previous use of the pooled panel; without a highlight,
		/// white is used.
		/// </summary>
		private void SetText(string textStr, string font, Color? highlight = null)
		{
			this.text.GetSprite().ClearOverrideColors();
			Color useHighlight = (highlight ?? Color.white);
			this.text.SetTextWithHighlightFormating(textStr, useHighlight, font, "center");
		}

		/// <summary>
		/// The height argument does not affect the result. Row height is the larger of the icon box
		/// and the text plus 7 above and below, and both children are centred in it. For example,
		/// text 40 high next to an icon box 96 high gives a background of 110.
		/// </summary>
		public void Layout(int width, int height)
		{
			int contentHeight = (int)Math.Max(icon.MaxHeight, text.TextHeight);

			this.background.Width = width;
			this.background.Height = contentHeight + padding * 2;

			this.icon.X = padding;
			this.icon.Y = (this.background.Height - icon.MaxHeight) / 2;

			this.text.X = icon.X + icon.MaxWidth + padding;
			this.text.Y = (this.background.Height - text.TextHeight) / 2;
		}
	}

	/// <summary>
	/// A progress fill over an optional background, with a glow overlay and a shadowed caption.
	/// UpdateBar sets the target, and Update animates toward it while animating is true.
	/// </summary>
	public class ProgressBar : Drawable
	{
		public Action<bool> OnAnimationChanged;

		protected Drawable progressBG = new Drawable();
		protected Drawable progressFill = new Drawable();
		protected Drawable progressFillGlow = new Drawable();
		protected Drawable progressText = new Drawable();
		protected Drawable progressTextShadow = new Drawable();

		/// <summary>
		/// True when the fill is drawn as a plain green box; false once a fill graphic is supplied.
		/// </summary>
		protected bool progressBarIsBox = true;
		private string font = "Verdana9";
		/// <summary>
		/// Fill size limits, -1 until Layout or SetProgressBarMaxSize sets them.
		/// </summary>
		protected float progressFillMaxWidth = -1;
		protected float progressFillMaxHeight = -1;

		/// <summary>
		/// Currently shown fraction; -1 after construction or Init means nothing shown yet, and the
		/// first animated Update jumps straight to the target.
		/// </summary>
		private double currentProgressPercent = -1;
		private bool textOverridden = false;

		private int textOffsetY = 0;
		/// <summary>
		/// When true, the fill rectangle was set explicitly, and Layout no longer derives it from
		/// width, height and the offsets.
		/// </summary>
		private bool progressBarSizeSet;

		private double progressPercentTarget = 0;
		private bool animating = false;

		private int fillOffsetX = 2;
		private int fillOffsetY = 2;
		private int fillGrowX = 0;
		private int fillGrowY = 0;

		protected int lastWidth = -1;
		protected int lastHeight = -1;

        #region ProgressBarTweening

        /// <summary>
        /// The glow rises to at most this alpha before the fill starts growing.
        /// </summary>
        private readonly float maxAlpha = 0.7f;
		private float highlightPercent = 0;
		private float growthPerSecond = 0.6f;
		private float growthPerSecondBase = 0.6f;
		private float maxGrowTime = 0.4f;
		private float highlightTime = 0.2f;
        #endregion

        public ProgressBar(string alternateBG = null, string alternateProgressBarFill = null)
		{
			addChild(progressBG);
			addChild(progressFill);
			addChild(progressFillGlow);
			addChild(progressTextShadow);
			addChild(progressText);

			if (alternateProgressBarFill != null)
			{
				this.progressBarIsBox = false;

				this.progressFill.LoadFromGraphicName(alternateProgressBarFill);
				this.progressFill.NineRect = Drawable.DefaultNineRect;
			}

			if (alternateBG != null)
			{
				this.progressBG.LoadFromGraphicName(alternateBG);
			}
			else
			{
				// Without a background graphic, the background is detached. Layout then places the
				// fill at 0,0 and ignores fillOffsetX and fillOffsetY.
				removeChild(progressBG);
			}
			
			SetGameObjectName("Progress Bar Container");
			this.progressFill.SetGameObjectName("Progress Bar");
			this.progressFillGlow.SetGameObjectName("Progress Bar Glow");

			progressBG.NineRect = Drawable.DefaultNineRect;

			this.progressFillGlow.Alpha = 0;
			this.progressFillGlow.Additive = true;

			this.progressTextShadow.Tint = new Color(0.2f, 0.2f, 0.2f);
			this.progressTextShadow.Alpha = 0.7f;
		}

		/// <summary>
		/// Resets the animation state. The next Layout recomputes the fill size, and the next
		/// animated value appears without a grow.
		/// </summary>
		public void Init(float highlightTime = 0.2f, float growthPerSecond = 0.6f, float maxGrowTime = 0.5f)
		{
			this.progressBarSizeSet = false;

			this.highlightTime = highlightTime;
			this.growthPerSecondBase = growthPerSecond;
			this.growthPerSecond = growthPerSecond;
			this.maxGrowTime = maxGrowTime;

            currentProgressPercent = -1;
            progressPercentTarget = 0;
        }

        /// <summary>
        /// Once called, UpdateBar stops writing its "x / y" or completed caption, and this text
        /// stays.
        /// </summary>
        public void OverrideText(string text, string font = "Verdana9")
		{
			this.textOverridden = true;
			this.font = font;

			progressText.SetText(text, font, "left");

			UpdateText();
		}

		public void SetFont(string font)
		{
			this.font = font;
			UpdateText();
		}

		public int TextOffsetY {
			get
            {
				return textOffsetY;
			}
			set
			{
				textOffsetY = value;
				UpdateText();
			}
		}

		/// <summary>
		/// Writes the caption again so font changes apply, centres it in the last layout width and
		/// on the fill height plus TextOffsetY. The shadow copy sits 1 down and 1 right.
		/// </summary>
		protected void UpdateText()
		{
			progressText.SetText(progressText.GetText(), font, "left");
			progressTextShadow.SetText(progressText.GetText(), progressText.GetFont(), "left");

			progressText.X = (lastWidth - progressText.TextWidth) / 2;
			progressText.Y = progressFill.Y + ((progressFillMaxHeight - progressText.TextHeight) / 2) + textOffsetY;

			progressTextShadow.X = progressText.X + 1;
			progressTextShadow.Y = progressText.Y + 1;
		}

		/// <summary>
		/// Pins the fill rectangle so Layout keeps it instead of deriving it from the bar size.
		/// </summary>
		public void SetProgressBarMaxSize(Rect completedSize)
		{
			this.progressBarSizeSet = true;

			this.progressFill.X = completedSize.x;
			this.progressFill.Y = completedSize.y;
			this.progressFillMaxWidth = completedSize.width;
			this.progressFillMaxHeight = completedSize.height;
			this.progressFill.Height = progressFillMaxHeight;
		}

		/// <summary>
		/// Caps the ratio at 1 but not below 0. For example, 30 of 120 gives 0.25 and the caption
		/// "30 / 120". Positive progress with a zero requirement divides to infinity, which is
		/// capped at 1 and shows the completed word.
		/// </summary>
		public void UpdateBar(double progress, double progressRequired, bool animate = false)
		{
			double percent = progress / progressRequired;
			if (percent > 1)
			{
				percent = 1;
			}
			UpdateBar(percent, animate);

			if (!textOverridden)
			{
				progressText.SetText((percent >= 1 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("completed_word") : $"{Utils.FormatBigNumber(progress, false)} / {Utils.FormatBigNumber(progressRequired, false)}"), font, "left");
			}

			UpdateText();
		}

		/// <summary>
		/// Calling with animate true raises OnAnimationChanged(true) once, when animation starts.
		/// Decreases and non-animated calls snap at once; increases are left for Update to grow
		/// into.
		/// </summary>
		public void UpdateBar(double percent, bool animate = false)
		{
            if (!animating && animate)
            {
                animating = true;

                if (OnAnimationChanged != null)
                {
                    OnAnimationChanged(true);
                }
            }

			if (currentProgressPercent > percent || !animate)
			{
				currentProgressPercent = percent;
			}
		
			// Limits the grow time. With base 0.6 per second and maxGrowTime 0.5, a gap of 0.9
			// would take 1.5 seconds, so the speed becomes 1.8 per second and finishes in 0.5. A
			// gap of 0.2 keeps 0.6.
			if ((percent - currentProgressPercent) / growthPerSecondBase > maxGrowTime)
			{
				this.growthPerSecond = (float)((percent - currentProgressPercent) / maxGrowTime);
			}
			else
			{
				this.growthPerSecond = this.growthPerSecondBase;
			}

			this.progressPercentTarget = percent;
			SetProgressBarWidth();
		}

		/// <summary>
		/// Fill width is the max width times the shown fraction, capped at 1 and floored at 0,
		/// which also covers the -1 "unset" value. The glow is resized to match the fill.
		/// </summary>
		protected void SetProgressBarWidth()
		{
			int width = (int)(progressFillMaxWidth * (currentProgressPercent > 1 ? 1 : currentProgressPercent));
			if (width < 0)
			{
				width = 0;
			}

			if (this.progressBarIsBox)
			{
				this.progressFill.GetSprite().SetAsBox(width, (int)progressFillMaxHeight, Color.green, Color.green);
			}
			else
			{
				this.progressFill.Height = this.progressFillMaxHeight;

				// With a graphic fill, a fraction from 0 up to below 0.02 detaches the fill
				// entirely. A larger one reattaches it at child index 1.
				if (this.currentProgressPercent >= 0 && this.currentProgressPercent < .02f)
				{
					if (this.progressFill.HasParent)
					{
						this.removeChild(this.progressFill);
					}
				}
				else if (!this.progressFill.HasParent)
				{
					this.addChildAt(this.progressFill, 1);
				}

				this.progressFill.Width = width;
			}

			progressFillGlow.GetSprite().SetAsBox((int)progressFill.Width, (int)progressFill.Height, Color.white, Color.white);
		}

		/// <summary>
		/// Changes only the values passed. They take effect on the next Layout, and only while no
		/// explicit max size was set. For example, width 200 with offset 2 and grow 0 gives a fill
		/// 196 wide.
		/// </summary>
		public void AdjustFillDimensions(int? offsetX = null, int? offsetY = null, int? growX = null, int? growY = null)
		{
			if (offsetX != null)
			{
				this.fillOffsetX = (int)offsetX;
			}
			if (offsetY != null)
			{
				this.fillOffsetY = (int)offsetY;
			}
			if (growX != null)
			{
				this.fillGrowX = (int)growX;
			}
			if (growY != null)
			{
				this.fillGrowY = (int)growY;
			}
		}

		public virtual void Layout(int width, int height)
		{
			// Either argument being -1 reuses the last stored size, so callers can refresh the bar
			// without knowing its size.
			if (width == -1 || height == -1)
			{
				width = lastWidth;
				height = lastHeight;
			}
			else
			{
				this.lastWidth = width;
				this.lastHeight = height;
			}

			progressBG.Width = width;
			progressBG.Height = height;

			if (!progressBarSizeSet)
			{
				int offX = 0;
				int offY = 0;

				if (progressBG.HasParent)
				{
					offX = this.fillOffsetX;
					offY = this.fillOffsetY;
				}

				this.progressFill.X = offX;
				this.progressFill.Y = offY;
				this.progressFillMaxWidth = width - offX * 2 + this.fillGrowX;
				this.progressFillMaxHeight = height - offY * 2 + this.fillGrowY;
			}

			SetProgressBarWidth();

			this.progressFillGlow.X = this.progressFill.X;
			this.progressFillGlow.Y = this.progressFill.Y;
			UpdateText();
		}

		/// <summary>
		/// Per-frame animation. First the glow ramps up by timeElapsed/highlightTime until it
		/// reaches maxAlpha (0.14 seconds with the default 0.2), then the fill grows at
		/// growthPerSecond until it reaches the target, then the glow ramps down. Animation ends
		/// when the glow is back to 0 at the target, or at once if there was no glow and nothing
		/// changed; either way OnAnimationChanged(false) is raised.
		/// </summary>
		public void Update(float timeElapsed)
		{
			if (!animating)
			{
				return;
			}

            bool doUpdateSprites = false;

			if (this.currentProgressPercent == -1)
			{
				this.currentProgressPercent = this.progressPercentTarget;
				doUpdateSprites = true;
			}

            // Hides the fill completely while the target is zero.
            if (this.progressPercentTarget == 0)
            {
                this.progressFill.Alpha = 0;
            }
            else
            {
                this.progressFill.Alpha = 1;
            }

            if (this.currentProgressPercent < this.progressPercentTarget)
			{
				if (this.highlightPercent < this.maxAlpha)
				{
					this.highlightPercent += timeElapsed / this.highlightTime;
					if (this.highlightPercent >= this.maxAlpha)
					{
						this.highlightPercent = this.maxAlpha;
					}
				}
				else
				{
					this.currentProgressPercent += timeElapsed * this.growthPerSecond;
					if (this.currentProgressPercent >= this.progressPercentTarget)
					{
						currentProgressPercent = progressPercentTarget;
					}

					doUpdateSprites = true;
				}
			}
			else if (this.highlightPercent > 0)
			{
				this.highlightPercent -= timeElapsed / this.highlightTime;
				if (this.highlightPercent <= 0)
				{
					this.highlightPercent = 0;
				}
			}

			if (doUpdateSprites)
			{
				SetProgressBarWidth();
				this.progressFillGlow.GetSprite().SetAsBox((int)this.progressFill.Width, (int)this.progressFill.Height, Color.white, Color.white);
			}

			if (this.highlightPercent > 0 || this.progressFillGlow.Alpha > 0)
			{
				this.progressFillGlow.Alpha = this.highlightPercent;
				if (this.progressFillGlow.Alpha == 0) // fade out has completed
				{
					if (this.currentProgressPercent == this.progressPercentTarget && animating)
					{
                        animating = false;
                        if (OnAnimationChanged != null)
                        {
                            OnAnimationChanged(false);
                        }
                    }
				}
			}
            else if (!doUpdateSprites && animating)
            {
                animating = false;
                if (OnAnimationChanged != null)
                {
                    OnAnimationChanged(false);
                }
            }
		}
	}

	/// <summary>
	/// Dark rounded panel showing an NPC portrait and quote above a quest description; clicking its
	/// background asks the owning UIController to hide it.
	/// </summary>
	public class QuestDialogPopup : Drawable
	{
		private Drawable background = new Drawable("circle_14");
		private Drawable portraitBackground = new Drawable("circle_14");
		private UniformScaledGraphic portrait = new UniformScaledGraphic(128, 128, 1f);
		private Drawable text = new Drawable();
		private Drawable questDescription = new Drawable();

		private UIController parentUIController;
		private QuestDef questDef;
		private int layoutWidth;
		private int layoutHeight;
		private SimpleTween fadeTween = new SimpleTween();

		public QuestDialogPopup(UIController parentUIController)
		{
			this.parentUIController = parentUIController;

			addChild(background);
			background.NineRect = Drawable.CenterNineRect;
			background.Tint = Color.black;
			background.Alpha = 0.6f;

			portraitBackground.NineRect = Drawable.CenterNineRect;
			portraitBackground.Tint = Color.black;
			portraitBackground.Alpha = 0.6f;

			background.Events.MouseClick += Events_MouseClick;
			
			addChild(portraitBackground);
			addChild(questDescription);
			addChild(text);
			addChild(portrait);
		}

		private void Events_MouseClick(Drawable e)
		{
			this.parentUIController.HideQuestDialogPopUp();
		}

		/// <summary>
		/// With an empty NPCText, the quote and portrait keep whatever an earlier Init set. Layout
		/// runs again with the last stored size, which is 0 by 0 if Layout was never called.
		/// </summary>
		public void Init(QuestDef questDef)
		{
			if (questDef.NPCText != string.Empty)
			{
				text.SetText($"\"{questDef.NPCText}\"", "Tiamat16", "left");
				portrait.SetGraphicByID(questDef.NPCGraphicID);
			}

			questDescription.SetText(questDef.Description, "Verdana16", "left");

			this.questDef = questDef;
			Layout(layoutWidth, layoutHeight);
		}

		/// <summary>
		/// Stops any running fade and drops a pending fade-out callback, so an interrupted fade-out
		/// never reports completion. It then tweens alpha from its current value to 1.
		/// </summary>
		public void FadeIn()
		{
			fadeTween.Stop();
			fadeTween.OnFinish = null;
			fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 1, 1, false);
		}

		private void FadeUpdate(float cVal)
		{
			Alpha = cVal;
		}

		/// <summary>
		/// Starts from the current alpha, so reversing mid-fade does not jump; the callback runs
		/// when the tween finishes.
		/// </summary>
		public void FadeOut(Action fadeoutComplete)
		{
			fadeTween.Stop();
			fadeTween.OnFinish = () => fadeoutComplete();
			fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 0, 1, false);
		}

		public void Layout(int width, int height)
		{
			this.layoutWidth = width;
			this.layoutHeight = height;

			background.Width = width;
			background.Height = height;

			int padding = 10;

			portrait.X = padding;
			portrait.Y = padding;

			portraitBackground.Width = portrait.MaxWidth;
			portraitBackground.Height = portrait.MaxHeight;
			portraitBackground.X = portrait.X;
			portraitBackground.Y = portrait.Y;

			// The text starts one padding right of the portrait and is narrowed by two paddings,
			// so its right edge lands exactly at the given width; the description reuses that
			// width below the quote.
			text.TextAreaWidth = width - portrait.MaxWidth - (padding * 2);
			text.X = portrait.X + portrait.MaxWidth + padding;
			text.Y = padding;

			questDescription.TextAreaWidth = text.TextAreaWidth;
			questDescription.X = text.X;
			questDescription.Y = text.Y + text.TextHeight + padding;
		}
	}
}
