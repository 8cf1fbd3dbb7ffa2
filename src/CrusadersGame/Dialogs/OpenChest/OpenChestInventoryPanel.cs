/*
 * Builds the side panel of the open-chest dialog: a titled, scrollable chest list above a
 * multi-chest selector and a shop button, with rising red particles drawn over a gradient
 * background. The constructor routes chest clicks and shop clicks to the parent dialog. On console
 * it swaps the background, gradient and divider for one console backdrop, and the shop button for
 * a gamepad Y prompt. Layout must be called with the panel size before anything is placed; it also
 * sets up the particle system and, on console, places the title and list a second time. Gamepad
 * navigation is handed to the chest scroll.
 */
namespace CrusadersGame.Dialogs.OpenChest
{
	using CrusadersGame.Defs;
	using CrusadersGame.GameScreen.VisualEffects;
	using CrusadersGame.GameUtils;
	using CrusadersGame.User;
	using System;
	using UnityEngine;
	using UnityGameEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.GamePad;
	using UnityGameEngine.Utilities;
	using ParticleSystem = CrusadersGame.GameScreen.VisualEffects.ParticleSystem;
	using Particle = CrusadersGame.GameScreen.VisualEffects.Particle;

	public class OpenChestInventoryPanel : Drawable
	{
		private Drawable background = new Drawable();
		private Drawable backgroundGradient = new Drawable();
		private Drawable divider = new Drawable("BGThick_Solid_BreakLine");
		private Drawable consoleBackground = new Drawable("MainScreen_QuestDPSBG");
		private DropShadowText mainTitle = new DropShadowText();
		private MultiChestSelect multiChestSelect = new MultiChestSelect();
		private ChestScroll chestScroll;
		private Drawable visitShopBackground = new Drawable("BGThin");
		private DrawableButton visitShopButton = new DrawableButton("Button_SimpleBlue", string.Empty);
		private ConsoleButton consoleShopButton = new ConsoleButton();
		private ParticleSystem system = new ParticleSystem();
		/// <summary>
		/// Protected so derived panels can reach the owning dialog.
		/// </summary>
		protected OpenChestDialog parentDialog;

		public OpenChestInventoryPanel(OpenChestDialog parentDialog)
	{
		this.parentDialog = parentDialog;
		this.chestScroll = new ChestScroll(parentDialog);
		this.chestScroll.ChestClicked = new Action<ChestTypeDef, UserChestHandler.ChestPack>(parentDialog.SidebarChestClicked);
		this.visitShopButton.MatchTextSize = false;
		this.visitShopButton.OnClick = new ButtonCallback(parentDialog.VisitShopClicked);
		this.visitShopButton.UseDropShadow = true;
		this.visitShopButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
		this.visitShopButton.SetButtonText("Visit the Shop", "Tiamat20", "left", 1f);
		this.divider.NineRect = Drawable.DefaultNineRect;
		this.visitShopBackground.NineRect = Drawable.DefaultNineRect;
		// Children are added back to front, so the background and gradient sit under the title,
		// list and buttons; the particle layer is later inserted just above the gradient.
		this.addChild(this.background);
		this.addChild(this.backgroundGradient);
		this.addChild(this.divider);
		// On console the PC background pieces are taken out again and replaced by a single
		// backdrop. The gradient is still sized in Layout, because its size drives the particle
		// spawn area.
		if (GameSettings.IsConsole)
		{
			this.removeChild(this.background);
			this.removeChild(this.backgroundGradient);
			this.removeChild(this.divider);
			this.addChild(this.consoleBackground);
		}
		this.addChild(this.mainTitle);
		this.addChild(this.chestScroll);
		this.addChild(this.multiChestSelect);
		this.addChild(this.visitShopButton);
		// Console replaces the clickable shop button with a gamepad Y prompt, added last so it
		// draws on top.
		if (GameSettings.IsConsole)
		{
			this.removeChild(this.visitShopBackground);
			this.removeChild(this.visitShopButton);
			this.consoleShopButton.Init(new ConsoleButtonData(GamepadButton.Y, "$Visit Shop", "Tiamat22", default(int?), default(Color?)));
			this.addChild(this.consoleShopButton);
		}
	}

	public ChestScroll ChestScroll
	{
		get
		{
			return this.chestScroll;
		}
	}

	public ChestScroll ChestPanel
	{
		get
		{
			return this.chestScroll;
		}
	}

	public MultiChestSelect MultipleChestButton
	{
		get
		{
			return this.multiChestSelect;
		}
	}

	public void Layout(int width, int height)
	{
		// Both boxes fill the whole panel; the gradient's size is read later to set the particle
		// spawn region.
		this.background.GetSprite().SetAsBox(width, height, Color.black, Color.black);
		this.backgroundGradient.GetSprite().SetAsBox(width, height, UIConstants.RedGradient.Start, UIConstants.RedGradient.End);
		// The divider is a vertical line just past the right edge, reaching 5 pixels beyond the
		// panel at the top and at the bottom.
		this.divider.Height = height + 10;
		this.divider.X = width;
		this.divider.Y = -5f;
		this.mainTitle.TextAreaWidth = width;
		this.mainTitle.SetText("Chest\nInventory", "Tiamat20", "center", 0.9f);
		this.mainTitle.X = 0f;
		this.mainTitle.Y = 15f;
		this.chestScroll.X = 0f;
		// The chest list starts 25 pixels below the title text.
		this.chestScroll.Y = this.mainTitle.Y + this.mainTitle.TextHeight + 25f;
		this.visitShopBackground.Width = width;
		// The shop area is half as tall as it is wide and pinned to the bottom, and the button is
		// inset 8 pixels on each side and centred in it. For example, width 200 gives a 200x100
		// area and a 184x84 button.
		this.visitShopBackground.Height = width / 2;
		this.visitShopButton.SetWidth((int)this.visitShopBackground.Width - 16);
		this.visitShopButton.SetHeight((int)this.visitShopBackground.Height - 16);
		this.visitShopBackground.X = 0f;
		this.visitShopBackground.Y = height - this.visitShopBackground.Height;
		this.visitShopButton.X = this.visitShopBackground.X + (this.visitShopBackground.Width - this.visitShopButton.Width) / 2f;
		this.visitShopButton.Y = this.visitShopBackground.Y + (this.visitShopBackground.Height - this.visitShopButton.Height) / 2f;
		// List height is what is left under the list top after the multi-chest selector, the shop
		// button and three 10-pixel gaps. For example, height 600, list top 80, selector 40 and
		// button 84 give 600 - (80+10+40+10+84+10) = 366.
		int listHeight = (int)(height - (this.chestScroll.Y + 10f + this.multiChestSelect.Height + 10f + this.visitShopButton.Height + 10f));
		this.chestScroll.Layout(width, listHeight);
		// If the laid-out list is shorter than the space offered, the selector is placed right
		// under the actual list rather than at the bottom of the reserved space.
		if (listHeight > (int)this.chestScroll.Height)
		{
			listHeight = (int)this.chestScroll.Height;
		}
		this.multiChestSelect.X = (width - this.multiChestSelect.Width) / 2f;
		this.multiChestSelect.Y = this.chestScroll.Y + listHeight + 10f;
		float particleSystemWidth = this.backgroundGradient.Width;
		// Setup runs whenever the system is not active.
		if (!this.system.Active)
		{
			this.SetUpParticleSystem();
		}
		// Particles spawn in the lower half of the gradient; on console the box reaches left into
		// the unsafe side margin so they also cover the backdrop there.
		Rect range = new Rect(0f, this.backgroundGradient.Height / 2f, particleSystemWidth, this.backgroundGradient.Height);
		if (GameSettings.IsConsole)
		{
			range = new Rect(-GameSettings.UnsafeSpaceSide, this.backgroundGradient.Height / 2f, GameSettings.UnsafeSpaceSide + width, this.backgroundGradient.Height);
		}
		this.system.SpawnShape = ParticleSystem.GetBoxSpawnShape(range, default(Rect?));
		if (GameSettings.IsConsole)
		{
			// ScaleY is reset to 1 first so Height reads the unscaled height, which lets the new
			// scale stretch the backdrop to exactly the screen height.
			this.consoleBackground.ScaleY = 1f;
			this.consoleBackground.ScaleY = GameSettings.ScreenHeight / this.consoleBackground.Height;
			this.consoleBackground.X = -GameSettings.UnsafeSpaceSide;
			// Console redraws the title in a larger font at full scale, moves it below the unsafe
			// top margin, and works out the list top again from the new text height.
			this.mainTitle.SetText(this.mainTitle.GetText(), "Tiamat26", this.mainTitle.GetAlignment(), 1f);
			this.mainTitle.Y = GameSettings.UnsafeSpaceEnd;
			this.chestScroll.Y = this.mainTitle.Y + this.mainTitle.TextHeight + 25f;
			this.consoleShopButton.X = this.mainTitle.X + (this.mainTitle.TextWidth - this.consoleShopButton.Width) / 2f;
			this.consoleShopButton.Y = height - GameSettings.UnsafeSpaceEnd - this.consoleShopButton.Height;
			// This list height leaves a 25-pixel gap between the bottom of the list and the
			// console shop prompt.
			listHeight = (int)(this.consoleShopButton.Y - (25f + this.mainTitle.Y + this.mainTitle.TextHeight + 25f));
			this.chestScroll.Layout(width, listHeight);
		}
	}

	/// <summary>
	/// Sets up small dark red particles that drift upward, since Y grows downward here, and slow
	/// slightly over a 6-second life, with an alpha curve keyed at three points.
	/// </summary>
	private void SetUpParticleSystem()
	{
		this.system.SpawnRate = 5f;
		this.system.SetParticleGraphic("circle_14");
		this.system.ScaleJitter = 0.1f;
		this.system.BaseScale = 0.2f;
		this.system.InitialVelocity = new Vector2(0f, -45f);
		this.system.VelocityDamp = 0.003f;
		this.system.TimeToLive = 6f;
		this.system.AlphaJitter = 0.5f;
		this.system.AlphaLerp = new FloatLerpSet();
		this.system.AlphaLerp.Add(0f, 0f);
		this.system.AlphaLerp.Add(1f, 0.1f);
		this.system.AlphaLerp.Add(0f, 1f);
		this.system.TintLerp = new ColorLerpSet();
		this.system.TintLerp.Add(new Color(0.75f, 0f, 0f));
		// The emitter and its particle layer are each inserted at the index just above the
		// gradient. The layer goes second, so it ends up directly over the gradient with the
		// emitter above it.
		this.addChildAt(this.system, this.getChildIndex(this.backgroundGradient) + 1);
		this.addChildAt(this.system.ParticleLayer, this.getChildIndex(this.backgroundGradient) + 1);
		ParticleEffector sinPosX = new ParticleEffector();
		sinPosX.ParticleUpdate = delegate(float time, Particle p)
		{
			p.Velocity.x += (float)Math.Sin(p.TimeAlive / p.Lifetime) * 5f;
		};
	}

	public void StartParticleSystem()
	{
		// Call after Layout has run, so the graphic and spawn area are already configured.
		this.system.Activate(0f);
	}

	public void StopParticleSystem()
	{
		this.system.Deactivate();
	}

	public IGamepadElement[] GetAllGamepadElements()
	{
		// Gamepad focus inside the panel covers only the chest list entries.
		return this.chestScroll.GetAllGamepadElements();
	}

	public IGamepadElement GetDefaultGamepadElement()
	{
		return this.chestScroll.GetDefaultGamepadElement();
	}

	public void EnableConsoleButtons(bool enable)
	{
		this.consoleShopButton.Enabled = enable;
	}
}
}
