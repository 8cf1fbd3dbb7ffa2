/*
 * Builds a settings panel of sound, display, graphics and general controls. Each control is read
 * from UserOptions, GameSettings or Unity's Screen and QualitySettings, and is wired so that
 * clicks or slider moves write back into those stores. The constructor creates and wires every
 * control and attaches a subset of them as children. Init refreshes a few controls from current
 * state, and Layout stacks the panels at a fixed width of 525. Most checkbox handlers persist at
 * once through GameSettings.Instance.SaveLocalSettings, while some sliders persist only on
 * release. The three particle checkboxes behave as one exclusive group, and cache clearing waits
 * on a confirmation dialog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Dialogs.CampaignSelect;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Settings
{
	/// <summary>
	/// Drawable container holding every settings control; the controller passed in is used by the
	/// UI-scale and cache-clearing handlers.
	/// </summary>
	public class SettingsPanel : Drawable
	{
		/// <summary>
		/// Owns the resolution list and its scroller; the aspect checkbox rebuilds the list and the
		/// Apply button commits the chosen entry.
		/// </summary>
		ResolutionLogic resolutionLogic;
		public Action OnHide;
		/// <summary>
		/// Raised after the clear-cache confirmation box is shown, only when a listener is
		/// attached.
		/// </summary>
		public Action OnDialogShown;
		CrusadersGameController gameController;
		ActiveCampaignData activeCampaignData;

		/// <summary>
		/// Compared in ParticleTogglePressed to detect a repeat click on the preset that is already
		/// active.
		/// </summary>
		TitledCheckbox currentToggle;

		//---- Sound panel ----
		UnderTitledPanel soundPanel = new UnderTitledPanel();
		/// <summary>
		/// Both sound sliders run 0 to 100 percent; values are stored as ints in UserOptions and
		/// divided by 100 for SoundPlayer.
		/// </summary>
		TitledSlider soundSlider = new TitledSlider();
		TitledSlider musicSlider = new TitledSlider();
		/// <summary>
		/// Checked means sound keeps playing in the background, the inverse of
		/// UserOptions.MuteWhenNotActive.
		/// </summary>
		TitledCheckbox muteWhenNotActive = new TitledCheckbox(true);
		//---- Display panel ----
		UnderTitledPanel displayPanel = new UnderTitledPanel();
		Drawable resolutionText = new Drawable();
		TitledCheckbox fullscreen = new TitledCheckbox(true);
		TitledCheckbox aspectRatio = new TitledCheckbox(true);
		DrawableButton applyChanges = new DrawableButton("Button_SimpleGreen", string.Empty);
		/// <summary>
		/// Slider range 75 to 100 maps onto GameSettings.UIScale 0.75 to 1.0.
		/// </summary>
		TitledSlider uiScaleSlider = new TitledSlider();
		Drawable uiSliderMinText = new Drawable();
		//---- Graphics panel ----
		UnderTitledPanel graphicsPanel = new UnderTitledPanel();
		Drawable particlesText = new Drawable();
		/// <summary>
		/// High, Medium and Low presets correspond to 100, 50 and 25 percent of particles spawned.
		/// </summary>
		TitledCheckbox highParticles = new TitledCheckbox(false);
		TitledCheckbox medParticles = new TitledCheckbox(false);
		TitledCheckbox lowParticles = new TitledCheckbox(false);
		TitledCheckbox disableFlashingEffects = new TitledCheckbox(true);
		TitledCheckbox uiCaching = new TitledCheckbox(true);
		TitledSlider targetFramerate = new TitledSlider();
		TitledCheckbox vsync = new TitledCheckbox(true);
		TitledCheckbox reduceFramerateOnFocusLost = new TitledCheckbox(true);
		TitledCheckbox disableBlood = new TitledCheckbox(true);
		TitledCheckbox disableScreenShake = new TitledCheckbox(true);
		//---- General panel ----
		UnderTitledPanel generalPanel = new UnderTitledPanel();
		DrawableButton clearCache = new DrawableButton("Button_SimpleGreen", string.Empty);
		Drawable clearCacheText = new Drawable();
		Drawable PrivacPolicyText = new Drawable();
		DrawableButton ShowPrivacyPolicyClick = new DrawableButton("Button_SimpleGreen", string.Empty);
		TitledCheckbox scientificNotation = new TitledCheckbox(true);
		TitledCheckbox skipCinematics = new TitledCheckbox(true);
		TitledCheckbox showFormationCircles = new TitledCheckbox(true);
		TitledCheckbox razerSupport = new TitledCheckbox(true);
		/// <summary>
		/// Icon shown beside the framerate slider only while the target framerate is 30 or lower;
		/// UpdatePotatoe adds and removes it.
		/// </summary>
		UniformScaledGraphic potatoe = new UniformScaledGraphic("Icon_Potatoe", 28, 28, 1);
		//---- ToolTip ----
		ColoredGameToolTip tooltip = new ColoredGameToolTip();
		/// <summary>
		/// Reused for every tooltip; OnClipOver rebuilds it from the description text on each
		/// rollover.
		/// </summary>
		ToolTipData data = new ToolTipData(null);

		public SettingsPanel(CrusadersGameController gameController) : base()
		{
			this.gameController = gameController;

			// Check if the current aspect ratio is 16:9
			bool forceAspect = Math.Abs((float)Screen.width / Screen.height - 16f/9f) > 0.1f;

			// Build the resolution logic
			resolutionLogic = new ResolutionLogic(Screen.fullScreen, forceAspect);
			// The scroller gets its 130x30 size here, before Layout reads its Height to centre it
			// on the resolution label.
			resolutionLogic.ResolutionScroll.Layout(130, 30);

			// Set Title text for the underlinepanels
			soundPanel.Init("SOUND", "Tiamat10", "Verdana14");
			displayPanel.Init("DISPLAY", "Tiamat10", "Verdana14");
			graphicsPanel.Init("GRAPHICS", "Tiamat10", "Verdana14");
			generalPanel.Init("GENERAL", "Tiamat10", "Verdana14");

			// Light grey of about 224 out of 255 on each channel, shared as the body tint of every
			// label.
			Color bodyColor = new Color(0.878431f,0.878431f,0.878431f);

			//---- Music ----
			musicSlider.Init("MUSIC", "Tiamat14", User.UserOptions.Music, 0, 100, MusicChanged, "%");
			musicSlider.SetTitleTint(bodyColor);
			//---- SFX ----
			soundSlider.Init("SFX", "Tiamat14", User.UserOptions.Sound, 0, 100, SoundChanged, "%");
			// Saving on release rather than in SoundChanged writes settings once per drag instead
			// of at every step.
			soundSlider.Slider.OnRelease = SaveGameSettings;
			soundSlider.SetTitleTint(bodyColor);
			//---- Music when in background ----
			muteWhenNotActive.Init("Play sound when in background: ", "Tiamat16");
			muteWhenNotActive.SetTextTint(bodyColor);
			// Stores the inverse of the checkbox, so checking it turns muting off.
			muteWhenNotActive.OnClick = 
				() => { UserOptions.MuteWhenNotActive = !muteWhenNotActive.Selected; };
			muteWhenNotActive.Selected = !UserOptions.MuteWhenNotActive;

			//---- Scale slider ----
			uiScaleSlider.Init("UI Scale:", "Tiamat16", (int) (GameSettings.UIScale * 100), 75, 100, ScaleChanged, "%");
			uiScaleSlider.Slider.OnRelease = SaveGameSettings;
			uiScaleSlider.SetTitleTint(bodyColor);
			// Greyed out below a height of 900, matching the hint text in uiSliderMinText.
			uiScaleSlider.Greyscale = GameSettings.ResolutionHeight < 900;
			//---- Resolution Text ----
			resolutionText.SetText("Resolution:", "Tiamat16", "left", 1);
			resolutionText.Tint = bodyColor;
			//---- Fullscreen toggle ----
			fullscreen.Init("Fullscreen:", "Tiamat16");
			fullscreen.SetTextTint(bodyColor);
			// Reflects the live fullscreen state; a change takes effect only when Apply calls
			// ApplyDisplayChanges.
			fullscreen.Selected = Screen.fullScreen;
			//---- Aspect ration toggle ----
			aspectRatio.Init("Force 16:9:", "Tiamat16");
			aspectRatio.SetTextTint(bodyColor);
			// Rebuilds the resolution choices from the current fullscreen and 16:9 selections,
			// without applying anything.
			aspectRatio.OnClick = 
				() => { resolutionLogic.UpdateResolutions(fullscreen.Selected, aspectRatio.Selected); };
			// Starts checked on every construction; it is not read from a stored setting.
			aspectRatio.Selected = true;

			//---- Apply display changes ----
			applyChanges.TextOffsetY = -1;
			applyChanges.SetButtonText("Apply", "Tiamat14", "left", 1);
			// Button press commits the scroller's resolution together with the fullscreen flag.
			applyChanges.OnClick = ApplyDisplayChanges;
			applyChanges.MatchTextSize = false;
			applyChanges.SetWidth(70);
			applyChanges.SetHeight(30);
			//---- UI slider min text ----
			uiSliderMinText.TextAreaWidth = 150;
			// Text wraps inside the 150-pixel area set just above.
			uiSliderMinText.SetText("UI Scale only has an effect with resolution heights above 900", "Verdana9", "left", 1);
			//---- Particle amount Text ----
			particlesText.SetText("Particle Amount", "Tiamat18", "left", 1);
			particlesText.Tint = bodyColor;

			//---- Full Effects toggle ----
			highParticles.Init("High", "Tiamat14");
			highParticles.SetTextTint(bodyColor);
			highParticles.OnClick = 
				() => { ParticleTogglePressed(highParticles); };
			// Each preset starts checked only when the stored percent matches it exactly; any
			// other stored value, e.g. 75, leaves all three unchecked.
			highParticles.Selected = GameSettings.PercentOfParticlesSpawned == 100;
			//---- Some Effects toggle ----
			medParticles.Init("Medium", "Tiamat14");
			medParticles.SetTextTint(bodyColor);
			medParticles.OnClick = 
				() => { ParticleTogglePressed(medParticles); };
			medParticles.Selected = GameSettings.PercentOfParticlesSpawned == 50;
			//---- No Effects toggle ----
			lowParticles.Init("Low", "Tiamat14");
			lowParticles.SetTextTint(bodyColor);
			lowParticles.OnClick = 
				() => { ParticleTogglePressed(lowParticles); };
			lowParticles.Selected = GameSettings.PercentOfParticlesSpawned == 25;
			//---- flashing effects ----
			disableFlashingEffects.Init("Disable Flashing/Lighting Effects:", "Tiamat16");
			disableFlashingEffects.SetTextTint(bodyColor);
			// Passes the new checked state on so RainEffect can react as well as the stored
			// option.
			disableFlashingEffects.OnClick = 
				() => { SetDisableFlashingEffects(disableFlashingEffects.Selected); };
			disableFlashingEffects.Selected = UserOptions.DisableFlashingEffects;
			// Rolling over shows the list of affected effects in a tooltip; rolling out removes
			// it.
			disableFlashingEffects.Events.AddMouseRollOver(
				(Drawable clip) => { OnClipOver(clip, "Turns off the following visual effects:\n - Lightning flashing effect\n - Enemy damage flashing effect\n - Shop flashing sale banner\n - Sheen effects on epic/shiny/gold cards\n - Click/touch animations on Familiars"); });
			disableFlashingEffects.Events.AddMouseRollOut(
				(Drawable clip) => { OnClipExit(); });
			//---- screen shake ----
			disableScreenShake.Init("Disable Screen Shake:", "Tiamat16");
			disableScreenShake.SetTextTint(bodyColor);
			disableScreenShake.OnClick = 
				() => { SetScreenShake(disableScreenShake.Selected); };
			// Checked means shake is disabled, stored directly without an immediate save.
			disableScreenShake.Selected = UserOptions.DisableScreenShake;
			//---- Blood ----
			disableBlood.Init("Disable Blood:", "Tiamat16");
			disableBlood.SetTextTint(bodyColor);
			disableBlood.OnClick = 
				() => { UserOptions.DisableBlood = disableBlood.Selected; };
			disableBlood.Selected = UserOptions.DisableBlood;
			//---- FPS Limit ----
			targetFramerate.Init("Target Framerate:", "Tiamat16", GameSettings.TargetFramerate, 20, 60, FramerateChanged, string.Empty);
			targetFramerate.Slider.OnRelease = SaveGameSettings;
			targetFramerate.SetTitleTint(bodyColor);
			//---- FPS Limiter ----
			vsync.Init("V-Sync:", "Tiamat16");
			vsync.SetTextTint(bodyColor);
			// Any nonzero vSyncCount counts as on.
			vsync.Selected = QualitySettings.vSyncCount == 0 ? false : true;
			// Writes vSyncCount straight to Unity without persisting it.
			vsync.OnClick = 
				() => { QualitySettings.vSyncCount = vsync.Selected ? 1 : 0; };
			//---- UI Caching ----
			uiCaching.Init("UI Caching:", "Tiamat16");
			uiCaching.SetTextTint(bodyColor);
			uiCaching.Selected = GameSettings.UICaching;
			// Stored and saved at once, unlike the blood and cinematics options, which are only
			// stored.
			uiCaching.OnClick = 
				() => { GameSettings.UICaching = uiCaching.Selected; GameSettings.Instance.SaveLocalSettings(); };
			//---- Framerate cap on focus lost ----
			reduceFramerateOnFocusLost.Init("Reduce framerate when in background:", "Tiamat16");
			reduceFramerateOnFocusLost.SetTextTint(bodyColor);
			reduceFramerateOnFocusLost.Selected = GameSettings.ReduceFramerateWhenNotInFocus;
			// The -1 argument is ignored; SaveGameSettings takes an int only to match the slider
			// release callback.
			reduceFramerateOnFocusLost.OnClick = 
				() => 
				{ 
					GameSettings.ReduceFramerateWhenNotInFocus = reduceFramerateOnFocusLost.Selected; 
					SaveGameSettings(-1);
				};

			//---- Scientific Notation ----
			scientificNotation.Init("Scientific Notation:", "Tiamat16");
			scientificNotation.SetTextTint(bodyColor);
			scientificNotation.OnClick = ScientificNotationChanged;
			scientificNotation.Selected = UserOptions.ForceScientific;
			//---- SkipCinematics ----
			skipCinematics.Init("Skip Cinematics in Freeplay: ", "Tiamat16");
			skipCinematics.SetTextTint(bodyColor);
			skipCinematics.OnClick = 
				() => { UserOptions.SkipCinematicsInFreeplay = skipCinematics.Selected; };
			skipCinematics.Selected = UserOptions.SkipCinematicsInFreeplay;
			//---- Formation Circles ----
			showFormationCircles.Init("Always show formation circles: ", "Tiamat16");
			showFormationCircles.SetTextTint(bodyColor);
			// Checked means circles are always shown, the inverse of HideFormationCircles.
			showFormationCircles.OnClick = 
				() => { 
					UserOptions.HideFormationCircles = !showFormationCircles.Selected;
					GameSettings.Instance.SaveLocalSettings(); 
				};
			showFormationCircles.Selected = !UserOptions.HideFormationCircles;

			//---- Text ----
			clearCacheText.SetText("Clear Local Cache:", "Tiamat16", "left", 1);
			clearCacheText.Tint = bodyColor;
			//---- Clear Cache ----
			clearCache.TextOffsetY = -1;
			clearCache.SetButtonText("Clear", "Tiamat14", "left", 1);
			// Opens a confirmation box rather than clearing directly; see ClearConfirmed.
			clearCache.OnClick = ClearCachedClicked;
			clearCache.MatchTextSize = false;
			clearCache.SetWidth(70);
			clearCache.SetHeight(30);
			//---- Razer Support ----
			razerSupport.Init("Razer Support:", "Tiamat16");
			razerSupport.SetTextTint(bodyColor);
			// Stored in GameSettings and saved at once.
			razerSupport.OnClick = 
				() => 
				{ 
					GameSettings.RazerSupport = razerSupport.Selected;
					GameSettings.Instance.SaveLocalSettings();
				};
			razerSupport.Selected = GameSettings.RazerSupport;

			//---- Text ----
			PrivacPolicyText.SetText("Privacy Policy:", "Tiamat16", "left", 1);
			PrivacPolicyText.Tint = bodyColor;
			//---- Privacy Policy ----
			ShowPrivacyPolicyClick.SetButtonText("View", "Tiamat14", "left", 1);
			ShowPrivacyPolicyClick.OnClick = ShowPrivacyClicked;

			//---- Add sound components ----
			addChild(soundPanel);
			// Controls attached here belong to the panel's child list; Layout's HasParent checks
			// size and stack rows according to which controls are attached.
			addChild(soundSlider);
			addChild(musicSlider);

			//---- Add graphics components ----

			addChild(graphicsPanel);
			addChild(disableFlashingEffects);
			addChild(disableScreenShake);
			addChild(disableBlood);
			addChild(uiCaching);

			//---- Add General components ----

			addChild(generalPanel);
			addChild(scientificNotation);
			addChild(clearCache);
			addChild(clearCacheText);
			addChild(skipCinematics);
			addChild(showFormationCircles);

			// razerSupport is attached only when RazerManager.ShowInSettingsPanel allows it.
			if (Razer.RazerManager.ShowInSettingsPanel)
			{
				addChild(razerSupport);	
			}

			addChild(ShowPrivacyPolicyClick);
			addChild(PrivacPolicyText);

			// Lets gamepad input move between the panel's controls.
			isGamepadTraversible = true;
		}
			
		//---- Accessors ----
		public CrusadersGameController GameController
		{
			get { return gameController; }
		}

		//---- Privacy Policy Button ----
		void ShowPrivacyClicked()
		{
			// Opens GameSettings.PrivacyURL through the game reference held by UserData.
			CrusadersGame.User.UserData.Instance.GameRef.OpenURL(GameSettings.PrivacyURL);
		}

		/// <summary>
		/// Rebuilds the tooltip at a wrap width of 370 and places it above the hovered control,
		/// centred horizontally with its anchor 3 pixels below the control's top edge.
		/// </summary>
		public void OnClipOver(Drawable clip, string text)
		{
			// Setup the tool tip data
			data.BuildFromDescription(text, "Verdana14", 370);

			// Build the tooltip
			tooltip.Init(data);
			tooltip.SetBackground("BGThin");
			tooltip.SetArrow(true, "ToolTip_AboveArrow");
			tooltip.SetGarnishes(false, false);

			// Show the tooltip
			Rect bounds = clip.ScreenBounds;
			// Example: a control spanning x 100 to 300 and starting at y 50 anchors the tooltip at
			// 200, 53.
			tooltip.Show(DialogManager.Instance.GetUIOverLayer(), (int) bounds.center.x, (int) bounds.yMin + 3, ColoredGameToolTip.Position.Above);
			// Mouse input is disabled on the tooltip so it does not receive pointer events over
			// the control.
			tooltip.MouseEnabled = false;
			tooltip.MouseChildren = false;
		}

		public void OnClipExit()
		{
			tooltip.RemoveFromParent();
		}

		//---- Resolution text ----
		public void ResolutionChanged(int width, int height)
		{
			// Only the height matters: the width is ignored, and 1280x720 greys the scale slider
			// while 1920x1080 enables it.
			uiScaleSlider.Greyscale = height < 900;
		}

		//---- Display change functions ----
		void ApplyDisplayChanges()
		{
			resolutionLogic.ApplyResolutionChanges(fullscreen.Selected);
		}

		//---- Graphics change functions ----
		void FramerateChanged(int value)
		{
			// vSync is switched on only at exactly 60; e.g. 45 turns vSync off and caps
			// Application.targetFrameRate at 45.
			GameSettings.TargetFramerate = value;
			QualitySettings.vSyncCount = value == 60 ? 1 : 0;
			Application.targetFrameRate = GameSettings.TargetFramerate;

			UpdatePotatoe();
		}

		protected void UpdatePotatoe()
		{
			// Parent checks keep repeated calls idempotent; 30 adds the icon once, 31 removes it,
			// and further calls at the same side do nothing.
			if (GameSettings.TargetFramerate <= 30 && potatoe.Parent == null)
			{
				// Inserts the icon one index below the framerate slider in the child list.
				addChildAt(potatoe, getChildIndex(targetFramerate) - 1);
			}
			else if (GameSettings.TargetFramerate > 30 && potatoe.Parent != null)
			{
				potatoe.RemoveFromParent();
			}
		}

		//---- Settings change functions ----
		void SaveGameSettings(int value)
		{
			// The slider value is ignored; only the persistence call matters.
			GameSettings.Instance.SaveLocalSettings();
		}

		void ScaleChanged(int value)
		{
			// Slider percent becomes a fraction, e.g. 85 gives 0.85; the game's UI is then laid
			// out again at the current screen size when a controller exists.
			GameSettings.UIScale = value / 100.0;

			// For now, there's no real way to hook into an existing game
			// and update the gamescreen size..
			if (gameController != null)
			{
				gameController.GameScreen.UIController.Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
			}
		}

		void ScientificNotationChanged()
		{
			UserOptions.ForceScientific = scientificNotation.Selected;
			GameSettings.Instance.SaveLocalSettings();
		}

		void MusicChanged(int value)
		{
			UserOptions.Music = value;
			// Example: 40 stores 40 in UserOptions and sets the music volume to 0.4.
			SoundPlayer.Instance.MusicVolume = value / 100.0f;
		}

		void SoundChanged(int value)
		{
			UserOptions.Sound = value;
			SoundPlayer.Instance.SoundVolume = value / 100.0f;
			// A value of 0 also mutes the player, and any other value unmutes it.
			SoundPlayer.Instance.Muted = value == 0 ? true : false;
		}

		//---- Clear cache functions ----
		void ClearCachedClicked()
		{
			// Pause tutorial if tutorial is active
			if (gameController.TutorialActive)
			{
				gameController.TutorialController.PauseForDialog();
			}

			// Title and button labels come from text defines; ClearConfirmed receives true for the
			// clear button.
			GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("clear_local_cache"),
				CrusadersGameDataSet.Instance.GetTextDefineByKey("clear_text"), 
				CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), ClearConfirmed);

			if (OnDialogShown != null)
			{
				OnDialogShown();
			}
		}

		void ClearConfirmed(bool clear)
		{
			// Resume tutorial if tutorial is active
			if (gameController.TutorialActive)
			{
				gameController.TutorialController.ResumeAfterDialog();
			}

			if (clear)
			{
				// localSettings.json is kept, so the settings this panel saves survive the cache
				// clear.
				List<string> filesToKeep = new List<string>();
				filesToKeep.Add("localSettings.json");
				LocalFiles.Instance.ClearCache(filesToKeep);
			}
		}

		//---- Particle toggles ----
		void ParticleTogglePressed(TitledCheckbox toggle)
		{
			// A repeat click on the active preset forces it back on, so the group is never left
			// with nothing checked.
			if (currentToggle == toggle)
			{
				if (toggle.Selected == false)
				{
					toggle.Selected = true;
				}

				return;
			}

			// Selecting a preset checks it, unchecks the other two and sets the spawn chance.
			if (toggle == highParticles)
			{
				highParticles.Selected = true;
				medParticles.Selected = false;
				lowParticles.Selected = false;

				CrusadersGame.GameScreen.VisualEffects.ParticleSystem.ParticlesChanceOfSpawning = 1.0f;
			}
			else if (toggle == medParticles)
			{
				highParticles.Selected = false;
				medParticles.Selected = true;
				lowParticles.Selected = false;

				CrusadersGame.GameScreen.VisualEffects.ParticleSystem.ParticlesChanceOfSpawning = 0.5f;
			}
			else if (toggle == lowParticles)
			{
				highParticles.Selected = false;
				medParticles.Selected = false;
				lowParticles.Selected = true;

				CrusadersGame.GameScreen.VisualEffects.ParticleSystem.ParticlesChanceOfSpawning = 0.25f;
			}
			else
			{
				Debug.LogError("Toggled an unexpected preset");
			}

			// Chance becomes a stored percent, e.g. 0.5 gives 50 and 0.25 gives 25, which the
			// constructor compares against on the next build.
			GameSettings.PercentOfParticlesSpawned = (int) (CrusadersGame.GameScreen.VisualEffects.ParticleSystem.ParticlesChanceOfSpawning * 100);

			GameSettings.Instance.SaveLocalSettings();
		}

		//---- flashing effects ----
		void SetDisableFlashingEffects(bool active)
		{
			// Stored before notifying RainEffect, so the effect sees the new value.
			UserOptions.DisableFlashingEffects = active;

			RainEffect.DisableFlashingEffectsChanged();
		}

		//---- screen shake ----
		void SetScreenShake(bool active)
		{
			// Checked state means shake is off; nothing is saved here.
			UserOptions.DisableScreenShake = active;
		}
			
		//---- Init and Layout ----
		public void Init(ActiveCampaignData activeCampaignData)
		{
			// Re-reads values that can change while the panel is hidden, then refreshes the
			// resolution scroller and the framerate icon.
			scientificNotation.Selected = UserOptions.ForceScientific;
			uiScaleSlider.Greyscale = GameSettings.ResolutionHeight < 900;
			vsync.Selected = QualitySettings.vSyncCount == 0 ? false : true;
			resolutionLogic.UpdateResolutionScroller();

			UpdatePotatoe();
		}

		public void Clear()
		{
			
		}

		public void Layout(int width, int height)
		{
			// The width argument is overridden; every panel is laid out 525 wide.
			width = 525;

			//---- Get the sizes of other ui elements ----
			uiScaleSlider.Layout(140, 30);
			musicSlider.Layout(140, 30);
			soundSlider.Layout(140, 30);
			targetFramerate.Layout(140, 30);

			//---- Sound panel stuff ----
			soundPanel.X = 0;
			soundPanel.Y = 0;
			// The height is the top margin plus the slider, plus the background row only when it
			// is attached, plus the panel's own minimum, less 5.
			int soundPanelHeight = (int) (
				12 + 
				soundSlider.Height +
				(muteWhenNotActive.HasParent ? 12 + muteWhenNotActive.TotalHeight : 0) + 
				soundPanel.MinHeight - 5);
			soundPanel.Layout(width, soundPanelHeight);
			soundSlider.X = soundPanel.X + 10;
			soundSlider.Y = soundPanel.Y + 12;
			// Music slider is right-aligned 15 pixels inside the panel, on the same row as SFX.
			musicSlider.X = soundPanel.X + soundPanel.Width - 15 - musicSlider.Width;
			musicSlider.Y = soundSlider.Y;
			muteWhenNotActive.X = soundSlider.X;
			muteWhenNotActive.Y = soundSlider.Y + soundSlider.Height + 12;

			//---- Display panel stuff ----
			displayPanel.Layout(width, 
				(int) (12 + 
					resolutionText.TextHeight + 
					uiScaleSlider.Height + 12 +
					applyChanges.Height + 
					displayPanel.MinHeight));
			displayPanel.X = soundPanel.X;
			displayPanel.Y = soundPanel.Y + soundPanel.Height + 5;
			resolutionText.X = soundPanel.X + 15;
			resolutionText.Y = displayPanel.Y + 12;
			// The scroller sits 6 pixels right of the label and is centred on it vertically: a
			// 20-high label and 30-high scroller give an offset of -5.
			resolutionLogic.ResolutionScroll.X = resolutionText.X + resolutionText.TextWidth + 6;
			resolutionLogic.ResolutionScroll.Y = resolutionText.Y + (resolutionText.TextHeight - resolutionLogic.ResolutionScroll.Height) / 2;
			// Right-column controls are aligned 20 pixels in from the panel's right edge.
			fullscreen.X = displayPanel.X + displayPanel.Width - 20 - fullscreen.Width;
			fullscreen.Y = resolutionText.Y;
			uiScaleSlider.X = resolutionText.X;
			uiScaleSlider.Y = resolutionText.Y + resolutionText.Height + 12;
			uiSliderMinText.X = uiScaleSlider.X;
			uiSliderMinText.Y = uiScaleSlider.Y + uiScaleSlider.Height;
			aspectRatio.X = displayPanel.X + displayPanel.Width - 20 - aspectRatio.Width;
			aspectRatio.Y = uiScaleSlider.Y + (uiScaleSlider.Height - aspectRatio.Height) / 2;
			// Apply is centred horizontally and sits 20 pixels above the panel's bottom edge.
			applyChanges.X = displayPanel.X + (displayPanel.Width - applyChanges.Width) / 2;
			applyChanges.Y = displayPanel.Y + displayPanel.Height - 20 - applyChanges.Height;

			//---- Graphics panel stuff ----
			float particleColumnHeight = 
				12 + particlesText.TextHeight + 6 +
				highParticles.Height + 6 +
				medParticles.Height + 6 +
				lowParticles.Height;
			// Right column counts the framerate, vsync and background rows only when they are
			// attached.
			float toggleColumnHeight = 
				12 +
				disableFlashingEffects.Height + 12 +
				disableScreenShake.Height + 12 +
				disableBlood.Height + 
				(targetFramerate.HasParent ? 12 + targetFramerate.Height : 0) +
				(vsync.HasParent ? 12 + vsync.Height : 0) +
				(reduceFramerateOnFocusLost.HasParent ? 12 + reduceFramerateOnFocusLost.Height : 0) +
				12 + uiCaching.Height;
			int graphicsContentHeight = (int) Math.Max(particleColumnHeight, toggleColumnHeight);
			graphicsPanel.Layout(width, graphicsContentHeight + graphicsPanel.MinHeight);
			graphicsPanel.X = displayPanel.X;
			graphicsPanel.Y = soundPanel.Y + soundPanel.Height + 5;
			particlesText.X = resolutionText.X;
			particlesText.Y = graphicsPanel.Y + 12;
			highParticles.X = particlesText.X;
			highParticles.Y = particlesText.Y + particlesText.TextHeight + 6;
			medParticles.X = highParticles.X;
			medParticles.Y = highParticles.Y + highParticles.Height + 6;
			lowParticles.X = highParticles.X;
			lowParticles.Y = medParticles.Y + medParticles.Height + 6;
			disableBlood.X = graphicsPanel.X + graphicsPanel.Width - 20 - disableBlood.Width;
			// Blood toggle heads the right column, vertically centred on the particle header.
			disableBlood.Y = particlesText.Y + (particlesText.TextHeight - disableBlood.Height) / 2;
			disableFlashingEffects.X = graphicsPanel.X + graphicsPanel.Width - 20 - disableFlashingEffects.Width;
			disableFlashingEffects.Y = disableBlood.Y + disableBlood.TotalHeight + 12;
			disableScreenShake.X = graphicsPanel.X + graphicsPanel.Width - 20 - disableScreenShake.Width;
			disableScreenShake.Y = disableFlashingEffects.Y + disableFlashingEffects.TotalHeight + 12;
			// nextToggleY tracks the next free Y in the right column. It advances only past
			// rows that are attached, so missing rows leave no gap.
			float nextToggleY = disableScreenShake.Y + disableScreenShake.Height + 12;
			targetFramerate.X = graphicsPanel.X + graphicsPanel.Width - 20 - targetFramerate.Width;
			// Framerate slider always follows screen shake directly, so nextToggleY moves past it
			// only if it is attached.
			targetFramerate.Y = disableScreenShake.Y + disableScreenShake.Height + 12;
			if (targetFramerate.HasParent)
				nextToggleY = targetFramerate.Y + targetFramerate.Height + 12;
			// The icon overlaps the slider's right end by 20 pixels, on the same row.
			potatoe.X = targetFramerate.X + targetFramerate.Width - 20;
			potatoe.Y = targetFramerate.Y;
			vsync.X = graphicsPanel.X + graphicsPanel.Width - 20 - vsync.Width;
			vsync.Y = nextToggleY;
			if (vsync.HasParent)
				nextToggleY = vsync.Y + vsync.Height + 12;
			reduceFramerateOnFocusLost.X = graphicsPanel.X + graphicsPanel.Width - 20 - reduceFramerateOnFocusLost.Width;
			reduceFramerateOnFocusLost.Y = nextToggleY;
			if (reduceFramerateOnFocusLost.HasParent)
				nextToggleY = reduceFramerateOnFocusLost.Y + reduceFramerateOnFocusLost.Height + 12;
			uiCaching.X = graphicsPanel.X + graphicsPanel.Width - 20 - uiCaching.Width;
			uiCaching.Y = nextToggleY;

			//---- General panel stuff ----
			generalPanel.Layout(width, 
				(int) (12 + 
					scientificNotation.Height + 12 +
					clearCache.Height + 12 +
					ShowPrivacyPolicyClick.Height + 
					generalPanel.MinHeight));
			generalPanel.X = graphicsPanel.X;
			generalPanel.Y = graphicsPanel.Y + graphicsPanel.Height + 5;
			scientificNotation.X = resolutionText.X;
			scientificNotation.Y = generalPanel.Y + 12;
			skipCinematics.X = generalPanel.X + generalPanel.Width - 20 - skipCinematics.Width;
			skipCinematics.Y = scientificNotation.Y;
			clearCacheText.X = scientificNotation.X;
			clearCacheText.Y = scientificNotation.Y + scientificNotation.Height + 12;
			// Button sits 6 pixels right of its label and is centred on it vertically, as in the
			// display row.
			clearCache.X = clearCacheText.X + clearCacheText.TextWidth + 6;
			clearCache.Y = clearCacheText.Y + (clearCacheText.TextHeight - clearCache.Height) / 2;
			showFormationCircles.X = generalPanel.X + generalPanel.Width - 20 - showFormationCircles.Width;
			showFormationCircles.Y = clearCache.Y;
			razerSupport.X = generalPanel.X + generalPanel.Width - 20 - razerSupport.Width;
			// razerSupport is positioned even when it is not attached.
			razerSupport.Y = clearCacheText.Y + clearCacheText.TextHeight + 12;
			PrivacPolicyText.X = clearCacheText.X;
			PrivacPolicyText.Y = clearCache.Y + clearCache.Height + 12;
			ShowPrivacyPolicyClick.X = PrivacPolicyText.X + PrivacPolicyText.TextWidth + 6;
			ShowPrivacyPolicyClick.Y = PrivacPolicyText.Y + (PrivacPolicyText.TextHeight - ShowPrivacyPolicyClick.Height) / 2;

		}
	}
}
