/*
 * Shows one reward tile for a package deal: a box coloured by rarity that holds a loot, buff or
 * familiar graphic, with optional count and name text, or else a plain stack of chests.
 * InitFamiliar, InitBuff and Init clear the previous definition and record a new one. The
 * mouse-hover and gamepad handlers read that definition to build a tooltip. Layout fits the
 * graphic inside the box, places the name below it and the count in the bottom-right corner, so it
 * should run after an Init call.
 */
namespace CrusadersGame.Dialogs.PackageDeals
{
	using CrusadersGame.Defs;
	using CrusadersGame.GameScreen.UIComponents;
	using CrusadersGame.User;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.GamePad;
	using UnityGameEngine.Utilities;
	public class PackageDealLootBox : Drawable, IGamepadElement
	{
		/// <summary>
		/// One tooltip object is reused for every tooltip this tile shows and is rebuilt from the
		/// current definition each time.
		/// </summary>
		private ToolTipData toolTipData;
		private FamiliarDef familiarDef;
		private BuffDef buffDef;
		private LootDef lootDef;
		private Drawable background = new Drawable();
		private UniformScaledGraphic lootGraphic = new UniformScaledGraphic(64, 64, 1f);
		private Drawable countText = new Drawable();
		private Drawable nameText = new Drawable();
		public PackageDealLootBox()
	{
		this.toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().gameController);
		this.addChild(this.background);
		this.addChild(this.lootGraphic);
		this.lootGraphic.MouseEnabled = false;
		// Hover is tracked on the background rather than the graphic; the graphic has mouse input
		// turned off so it does not block these events.
		this.background.Events.MouseEnter += new DrawableEventDispatcher.EventHandler(this.ShowCardToolTip);
		this.background.Events.MouseExit += new DrawableEventDispatcher.EventHandler(this.HideCardToolTip);
		this.background.NineRect = Drawable.DefaultNineRect;
	}

	public void InitAsType(Dictionary<string, object> data, bool includeName = true)
	{
		// Count defaults to 0 when absent, which SetCount treats as no count label; loot entries
		// never use the count.
		int lootCount = (!data.ContainsKey("count")) ? 0 : SafeRead.Int(data, "count");
		// The keys are checked independently, so in a dictionary holding several ids the later
		// Init call wins, with familiar checked last.
		if (data.ContainsKey("loot_id"))
		{
			LootDef loot = CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(data, "loot_id"));
			this.Init(loot, includeName);
		}
		if (data.ContainsKey("buff_id"))
		{
			BuffDef buff = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(data, "buff_id"));
			this.InitBuff(buff, lootCount, includeName);
		}
		if (data.ContainsKey("familiar_id"))
		{
			FamiliarDef familiar = CrusadersGameDataSet.Instance.GetFamiliarDefByID(SafeRead.Int(data, "familiar_id"));
			this.InitFamiliar(familiar, lootCount, includeName);
		}
	}

	/// <summary>
	/// Cleared before each Init because the tooltip handlers test each field in turn and should see
	/// only the new definition.
	/// </summary>
	private void ClearDef()
	{
		this.lootDef = null;
		this.buffDef = null;
		this.familiarDef = null;
	}

	public void InitFamiliar(FamiliarDef def, int count, bool includeName = true)
	{
		this.ClearDef();
		this.familiarDef = def;
		// Familiars always use the Epic box.
		this.SetRarity(Rarity.Epic);
		this.countText.RemoveFromParent();
		this.lootGraphic.SetGraphicByID(def.GraphicID, 1);
		this.SetCount(count);
		this.ShowName(includeName);
	}

	public void InitBuff(BuffDef def, int count, bool includeName = true)
	{
		this.ClearDef();
		this.buffDef = def;
		this.SetRarity(def.RarityValue);
		this.countText.RemoveFromParent();
		this.lootGraphic.SetGraphicByID(def.Graphic, 1);
		this.SetCount(count);
		this.ShowName(includeName);
	}

	public void Init(LootDef def, bool includeName = true)
	{
		this.ClearDef();
		this.lootDef = def;
		// Epic loot gets gold shininess, set on the passed definition before its graphic and name
		// are read.
		if (this.lootDef.RarityValue == Rarity.Epic)
		{
			this.lootDef.Gild = Shininess.Gold;
		}
		this.SetRarity(def.RarityValue);
		// Loot tiles never show a count.
		this.countText.RemoveFromParent();
		this.lootGraphic.SetGraphicByID(this.lootDef.Graphic, 1);
		this.ShowName(includeName);
	}

	/// <summary>
	/// Each rarity picks a different frame, 1 to 4, of the same box graphic; any other value leaves
	/// the earlier background as it was.
	/// </summary>
	private void SetRarity(Rarity rarity)
	{
		switch (rarity)
		{
		case Rarity.Common:
			this.background.LoadFromGraphicName("UI_EquipmentBox", -1, -1);
			this.background.gotoAndStop(1);
			break;
		case Rarity.Uncommon:
			this.background.LoadFromGraphicName("UI_EquipmentBox", -1, -1);
			this.background.gotoAndStop(2);
			break;
		case Rarity.Rare:
			this.background.LoadFromGraphicName("UI_EquipmentBox", -1, -1);
			this.background.gotoAndStop(3);
			break;
		case Rarity.Epic:
			this.background.LoadFromGraphicName("UI_EquipmentBox", -1, -1);
			this.background.gotoAndStop(4);
			break;
		}
	}

	private void ShowName(bool includeName)
	{
		// Detached first so that repeated Init calls never leave an old name attached when
		// includeName is false.
		this.nameText.RemoveFromParent();
		if (includeName)
		{
			this.addChild(this.nameText);
			this.SetNameText();
		}
	}

	private void SetCount(int count)
	{
		if (count > 0)
		{
			// For example, a count of 3 shows "x3".
			this.countText.SetText("x" + count, "Tiamat36", "left", 1f);
			this.addChild(this.countText);
		}
		else
		{
			this.countText.RemoveFromParent();
		}
	}

	private void SetNameText()
	{
		// Only loot definitions set the name text; buff and familiar tiles leave it unchanged.
		if (this.lootDef == null)
		{
			return;
		}
		string nameToSet = (!this.lootDef.Golden) ? this.lootDef.Name : ("{Golden Epic} " + this.lootDef.Name);
		this.nameText.SetTextWithHighlightFormating(nameToSet, new Color(1f, 0.902f, 0.251f), "Verdana12", "center", 1f);
	}

	/// <summary>
	/// Shows the first box frame with a chest graphic and the chest count; the count label appears
	/// even when the count is zero.
	/// </summary>
	public void InitAsChests(int chests)
	{
		this.lootDef = null;
		this.background.LoadFromGraphicName("UI_EquipmentBox", -1, -1);
		this.background.gotoAndStop(1);
		this.lootGraphic.SetGraphicByID(758, 1);
		this.countText.SetText("x" + chests, "Tiamat36", "left", 1f);
		this.addChild(this.countText);
	}

	private void ShowCardToolTip(Drawable e)
	{
		if (this.lootDef != null)
		{
			this.toolTipData.BuildFrom(this.lootDef);
			// Loot tooltips are anchored 100 pixels lower than buff and familiar tooltips.
			GameDialogs.Instance.ShowColoredToolTip(this.toolTipData, this.ScreenX, this.ScreenY + 100, null, ColoredGameToolTip.Position.Above);
		}
		if (this.buffDef != null)
		{
			this.toolTipData.BuildFrom(this.buffDef, false, true);
			GameDialogs.Instance.ShowColoredToolTip(this.toolTipData, this.ScreenX, this.ScreenY, null, ColoredGameToolTip.Position.Above);
		}
		if (this.familiarDef != null)
		{
			this.toolTipData.BuildFrom(this.familiarDef);
			GameDialogs.Instance.ShowColoredToolTip(this.toolTipData, this.ScreenX, this.ScreenY, null, ColoredGameToolTip.Position.Above);
		}
	}

	private void HideCardToolTip(Drawable e)
	{
		GameDialogs.Instance.HideColoredToolTip();
	}

	public void Layout(int width, int height, int padding = 15)
	{
		this.background.Width = width;
		this.background.Height = height;
		this.lootGraphic.X = padding;
		this.lootGraphic.Y = padding;
		// The graphic fills the box less the padding on each side; a 32x32 box with padding 2
		// gives a 28x28 graphic.
		this.lootGraphic.SetSize((int)(width - padding * 2f), (int)(height - padding * 2f), 2f, false);
		// Name text is placed only when ShowName attached it, and then sits 5 pixels under the
		// box.
		if (this.nameText.HasParent)
		{
			this.nameText.TextAreaWidth = width;
			this.nameText.Y = height + 5f;
			this.SetNameText();
		}
		// The count sits 5 pixels in from the bottom-right corner, measured from its current text.
		this.countText.Y = height - this.countText.TextHeight - 5f;
		this.countText.X = width - this.countText.TextWidth - 5f;
	}

	public bool OnGamepadSelectionChanged(bool wasSelected)
	{
		return false;
	}

	public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
	{
		// Pressing a button hides the tooltip and releasing it shows the tooltip again.
		if (mode == GamepadButtonMode.Down)
		{
			this.HideCardToolTip(this);
		}
		else if (mode == GamepadButtonMode.Up)
		{
			this.ConsoleShowCardToolTip(this);
		}
		return false;
	}

	public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		if (mode == GamepadAxisMode.Impulse)
		{
			this.HideCardToolTip(this);
		}
		else if (mode == GamepadAxisMode.Release)
		{
			this.ConsoleShowCardToolTip(this);
		}
		return false;
	}

	/// <summary>
	/// The console tooltip is centred across the tile and shown only for loot.
	/// </summary>
	private void ConsoleShowCardToolTip(Drawable e)
	{
		if (this.lootDef == null)
		{
			return;
		}
		this.toolTipData.BuildFrom(this.lootDef);
		GameDialogs.Instance.ShowColoredToolTip(this.toolTipData, this.ScreenX + (int)(this.background.Width / 2f), this.ScreenY, null, ColoredGameToolTip.Position.Above);
	}
}
}
