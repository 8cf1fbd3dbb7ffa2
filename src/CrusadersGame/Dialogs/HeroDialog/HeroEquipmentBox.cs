/*
 * Shows one hero equipment slot as a rarity-framed icon with a name and an effect description
 * beside it, or as a bare icon for a chest card. The constructor builds the fixed children and
 * hooks the mouse; one of the two Init overloads then fills the slot, and each ends by calling
 * Layout with the last size so the icon and text are placed again. Hovering, or gamepad input,
 * builds a ToolTipData from whichever source was last set and shows it above the box through
 * GameDialogs. A click hands the current LootDef to OnIconClick.
 */
using UnityEngine;
using System;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using CrusadersGame.Defs;
using BestHTTP;
using UnityGameEngine.Network;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroEquipmentBox : Drawable, IGamepadElement
    {
        /// <summary>
        /// Name text for an empty slot, used when Init receives a null LootDef.
        /// </summary>
        private const string Empty_Equipment_Slot = "Empty Equipment Slot";

        /// <summary>
        /// Size of the text background; LayoutHeight is also the square cell that Layout centres
        /// the icon frame in.
        /// </summary>
        private static readonly int LayoutWidth = 346;
        private static readonly int LayoutHeight = 60;

        /// <summary>
        /// Null both for an empty slot and after the chest-card Init, which clears it so tooltips
        /// fall back to chestLootDetails.
        /// </summary>
        private LootDef lootDef;

        private Drawable equipmentBGBox = new Drawable("UI_EquipmentBox");
        private Drawable background = new Drawable("UI_EquipmentBox_TextBackground");
        private Drawable equipmentName = new Drawable();
        private Drawable equipmentDescription = new Drawable();

        private Drawable greyBox = new Drawable();
        /// <summary>
        /// Chooses how an unowned item is drawn in Init: a dark box masked by the icon when true,
        /// otherwise the icon is removed.
        /// </summary>
        private bool useGreyBox;

        private UniformScaledGraphic equipmentGraphic = new UniformScaledGraphic(25, 25);

        /// <summary>
        /// Receives the current lootDef, which is null for an empty slot or a chest card.
        /// </summary>
        public Action<LootDef> OnIconClick;

        private ToolTipData toolTipData;
        private CrusadersGameController controller;

        private bool displayOnlyMode;
        /// <summary>
        /// Unowned items get no mouse or gamepad tooltip and use the Trash rarity frame.
        /// </summary>
        private bool owned = true;

        private Color darkGrey = new Color(0.2f, 0.2f, 0.2f, 1.0f);

        /// <summary>
        /// Only read when lootDef is null, so the LootDef Init takes precedence for tooltips.
        /// </summary>
        private UserLootHandler.ChestLootDetails chestLootDetails;

        private FlashEffect flash = new FlashEffect();

        /// <summary>
        /// Remembered by Layout so that both Init overloads can lay out again at the same size
        /// after changing text.
        /// </summary>
        private int lastWidth;
        private int lastHeight;

        /// <summary>
        /// With displayOnlyMode the hover tooltip is never hooked up, though clicks still reach
        /// OnIconClick. The icon graphic is not added here; Init adds it once there is loot to
        /// show.
        /// </summary>
        public HeroEquipmentBox(CrusadersGameController controller, string alternateBoxBG = null, bool displayOnlyMode = false)
        {
            this.controller = controller;
            this.displayOnlyMode = displayOnlyMode;

            background.NineRect = Drawable.CenterNineRect;

            background.Width = LayoutWidth;
            background.Height = LayoutHeight;
            // Added before the frame box, so it is drawn underneath it.
            addChild(background);            

            toolTipData = new ToolTipData(controller);

            addChild(equipmentBGBox);

            if (alternateBoxBG != null)
            {
                equipmentBGBox.LoadFromGraphicName(alternateBoxBG);
            }
            
            if(!displayOnlyMode)
            {                
                equipmentGraphic.Events.MouseEnter += ShowCardToolTip;
                equipmentGraphic.Events.MouseExit += HideCardToolTip;
            }

            // In the large info box the icon ignores the mouse and the whole frame box takes the
            // click instead.
            if(UISettings.LargeHeroInfoBox)
            {
                equipmentGraphic.MouseEnabled = false;
                equipmentBGBox.Events.MouseDown += OnClickEvent;
            }
            else
            {
                equipmentGraphic.Events.MouseDown += OnClickEvent;
            }

            equipmentBGBox.NineRect = Drawable.DefaultNineRect;

            // Gives the frame a 64-pixel square, four larger than the row height, and seeds
            // lastWidth and lastHeight for later Init calls.
            Layout(LayoutHeight + 4, LayoutHeight + 4);
            
            equipmentName.SetText("Empty Equipment Slot", "Tiamat18", "left", 1);
            equipmentDescription.SetText("Hollow and Empty...", "Verdana12", "left", 1);
            // 346 - 60 - 16 leaves 270 pixels for wrapping beside the icon cell.
            equipmentDescription.TextAreaWidth = LayoutWidth - LayoutHeight - 16;
            equipmentDescription.Tint = Color.yellow;
            
            addChild(equipmentName);
            addChild(equipmentDescription);
        }

        public Drawable EquipmentBGBox
        {
            get { return equipmentBGBox; }
        }

        public float EquipBoxHeight
        {
            get { return LayoutHeight; }
        }

        public float EquipBoxWidth
        {
            get { return LayoutWidth; }
        }

        void OnClickEvent(Drawable e)
        {
            // Fires for empty slots too, passing null.
            if (OnIconClick != null)
                OnIconClick(lootDef);
        }
                
        void ShowCardToolTip(Drawable e)
        {
            // The owned check comes first, so an unowned item shows no tooltip on hover.
            if(!owned)
                return;

            if(lootDef != null)
            {
                toolTipData.BuildFrom(lootDef);
            }
            else if (chestLootDetails != null)
            {
                toolTipData.InitCard(chestLootDetails);
            }
            GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY, null, ColoredGameToolTip.Position.Above);
        }

        void HideCardToolTip(Drawable e)
        {
            if(!owned)
                return;

            GameDialogs.Instance.HideColoredToolTip();
        }

        /// <summary>
        /// Repeated calls are expected: each call adds or removes children to match the new state,
        /// so a box can be refilled in place. noDescription leaves only the frame and icon.
        /// </summary>
        public void Init(LootDef lootDef, Hero hero = null, bool noDescription = false, bool owned = true)
        {
            this.lootDef = lootDef;
            this.owned = owned;

            equipmentGraphic.Alpha = 1;

            if (noDescription)
            {
                removeChild(equipmentDescription);
                removeChild(equipmentName);
                removeChild(background);
            }
            else
            {
                // Index 0 keeps the text background behind the frame, icon and text even after it
                // was removed by an earlier call.
                addChildAt(background, 0);
                addChild(equipmentName);
                addChild(equipmentDescription);
            }            

            if (lootDef == null)
            {
                removeChild(equipmentGraphic);
                // The frame's frame index is the rarity value; an empty slot shows the None frame,
                // half transparent, with dimmed text.
                equipmentBGBox.gotoAndStop((int)Rarity.None);
                equipmentBGBox.Alpha = 0.5f;
                equipmentName.Alpha = 0.6f;
                equipmentDescription.Alpha = 0.6f;
                equipmentName.SetText(Empty_Equipment_Slot, "Tiamat18", "left", 1);
                equipmentDescription.SetText(string.Empty, "Verdana12", "left", 1);
            }
            else
            {
                addChild(equipmentGraphic);
                equipmentGraphic.SetGraphicByID(lootDef.Graphic, 1);
                
                // Unowned loot is framed as Trash whatever its real rarity.
                equipmentBGBox.gotoAndStop(owned ? (int)lootDef.RarityValue : (int)Rarity.Trash);
                
                equipmentBGBox.Alpha = 1;
                equipmentName.Alpha = 1;
                equipmentDescription.Alpha = 1;

                // Concatenating with an empty string turns a null name into empty text.
                equipmentName.SetText(string.Empty + lootDef.Name, "Verdana12", "left", 1);
                // Only the first effect is described, so Effects must hold at least one entry.
                string effectDescription = lootDef.Effects[0].EffectDef.GetEffectDescription(controller, lootDef, hero);
                // The height limit is what remains below the name: with name Y 2 and a text height
                // of 18, 60 - (2 + 18 + 8) leaves 32 pixels. Two font names are passed, Verdana12
                // first and then Verdana10.
                equipmentDescription.SetText(effectDescription, LayoutHeight - (equipmentName.Y + equipmentName.TextHeight + 8), 
                                             new[] { "Verdana12", "Verdana10" }, "left", 1);
            }
            
            // Runs after the loot branch, so for an unowned item without the grey box the icon
            // added above is taken away again.
            if(!owned)
            {
                if(useGreyBox)
                {
                    equipmentGraphic.SetMask(13);
                    greyBox.SetMaskedBy(equipmentGraphic, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
                    greyBox.Width = equipmentGraphic.MaxWidth;
                    greyBox.GetSprite().SetAsBox(equipmentGraphic.MaxWidth, equipmentGraphic.MaxHeight, darkGrey, darkGrey);
                    addChild(greyBox);
                }
                else
                {
                    removeChild(equipmentGraphic);
                }
            }
            else
            {
                if(useGreyBox)
                {
                    equipmentGraphic.ClearMask();
                    greyBox.ClearMasked();
                    removeChild(greyBox);
                }
                else
                {
                    if(lootDef != null)
                    {
                        addChild(equipmentGraphic);
                    }
                }
            }

            // The new name text may change its height, and the description's Y depends on it.
            Layout(lastWidth, lastHeight);
        }

        /// <summary>
        /// Chest cards show only frame and icon: the text children and background are removed, and
        /// the name text is set but not displayed.
        /// </summary>
        public void Init(UserLootHandler.ChestLootDetails lootDef)
        {
            this.lootDef = null;
            this.chestLootDetails = lootDef;
            this.owned = true;

            equipmentGraphic.Alpha = 1;

            removeChild(equipmentDescription);
            removeChild(equipmentName);
            removeChild(background);
           

            addChild(equipmentGraphic);
            equipmentGraphic.SetGraphicByID(lootDef.CardGraphic, 1);

            // owned was just set to true, so the frame always shows the card's own rarity.
            equipmentBGBox.gotoAndStop(owned ? (int)lootDef.CardRarity : (int)Rarity.Trash);

            equipmentBGBox.Alpha = 1;
            equipmentName.Alpha = 1;
            equipmentDescription.Alpha = 1;

            equipmentName.SetText(string.Empty + lootDef.CardName, "Verdana12", "left", 1);

            if (useGreyBox)
            {
                equipmentGraphic.ClearMask();
                greyBox.ClearMasked();
                removeChild(greyBox);
            }
            else
            {
                if (lootDef != null)
                {
                    addChild(equipmentGraphic);
                }
            }

            Layout(lastWidth, lastHeight);
        }

        /// <summary>
        /// Each child is placed relative to the frame box, so the frame's position must be set
        /// before the icon and text.
        /// </summary>
        public void Layout(int width, int height)
        {
            lastWidth = width;
            lastHeight = height;

            equipmentBGBox.Width = width;
            equipmentBGBox.Height = height;

            equipmentGraphic.SetSize(width, height);

            // Centres the frame in the 60-pixel cell against the icon's maximum size; if that size
            // is 64, X and Y become (60 - 64) / 2 = -2.
            equipmentBGBox.X = (LayoutHeight - equipmentGraphic.MaxWidth) / 2;
            equipmentBGBox.Y = (LayoutHeight - equipmentGraphic.MaxHeight) / 2;
            
            equipmentGraphic.X = equipmentBGBox.X + (equipmentBGBox.Width - equipmentGraphic.MaxWidth) / 2;
            equipmentGraphic.Y = equipmentBGBox.Y + (equipmentBGBox.Height - equipmentGraphic.MaxHeight) / 2;

            // Text starts 8 pixels right of the frame, with the description directly under the
            // name's measured height.
            equipmentName.X = equipmentBGBox.X + equipmentBGBox.Width + 8;
            equipmentName.Y = 2;

            equipmentDescription.X = equipmentName.X;
            equipmentDescription.Y = equipmentName.Y + equipmentName.TextHeight;
        }

        /// <summary>
        /// Selection changes are not handled here; the method returns false in every case.
        /// </summary>
        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// Pressing a button hides the tooltip and releasing it shows it again; false is returned
        /// for every button and mode.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                HideCardToolTip(this);
            }
            else if (mode == GamepadButtonMode.Up)
            {
                ConsoleShowCardToolTip(this);
            }
            return false;
        }

        /// <summary>
        /// Same pattern for sticks: an impulse hides the tooltip and a release shows it.
        /// </summary>
        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            if (mode == GamepadAxisMode.Impulse)
            {
                HideCardToolTip(this);
            }
            else if (mode == GamepadAxisMode.Release)
            {
                ConsoleShowCardToolTip(this);
            }
            return false;
        }

        /// <summary>
        /// Unlike the hover version, it does nothing when neither loot source is set, and it
        /// anchors the tooltip at the horizontal middle of the frame box.
        /// </summary>
        private void ConsoleShowCardToolTip(Drawable e)
        {
            if (!owned || (lootDef == null && chestLootDetails == null))
                return;

            if(lootDef != null)
            {
                toolTipData.BuildFrom(lootDef);
            }
            else
            {
                toolTipData.InitCard(chestLootDetails);
            }
            GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX + (int)(EquipmentBGBox.Width / 2f), ScreenY, null, ColoredGameToolTip.Position.Above);
        }
    }
}
