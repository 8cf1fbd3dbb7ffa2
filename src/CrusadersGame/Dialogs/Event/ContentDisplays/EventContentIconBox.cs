/*
 * One square slot in an event content panel: a framed icon inset by four pixels, with an optional
 * completion checkmark, a tinted gradient and, for adventures, an event-token cost badge. A box is
 * created once and reused. Each Init overload for a hero, achievement, adventure, upgrade or loot
 * definition therefore resets the type, completion flag, graphics and tooltip data it depends on,
 * and a null definition empties the box. Tooltips open on mouse down over the icon and close on
 * the next global mouse up or mouse down. On a gamepad they close while a button or stick is
 * active and reopen on release.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Data;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventContentIconBox : Drawable, IGamepadElement
    {
        private EventContentDisplay.BoxType boxType;
        private DataDef data;
        /// <summary>
        /// Set by each Init and read by the owning display when counting completed boxes.
        /// </summary>
        private bool isComplete;
        private ToolTipData toolTipData;
        private const int icon_shrink = 8;
        private bool tooltipEnabled;
        private Drawable listenFor;
        private bool showingTooltip;

        private readonly Drawable background = new Drawable();
        private readonly Drawable gradient = new Drawable();
        private readonly UniformScaledGraphic icon = new UniformScaledGraphic();
        private readonly Drawable checkmark = new Drawable("UI_Event_Icon_Checkmark");

        private readonly Drawable tokenContainer = new Drawable("ContainerBox1_NoShadow");
        private readonly UniformScaledGraphic tokenIcon = new UniformScaledGraphic();
        private readonly DropShadowText tokenCount = new DropShadowText();
        private readonly ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();

        /// <summary>
        /// Stays -1 until an achievement Init records the real progress value.
        /// </summary>
        private double previousAchieveAmount = -1.0;

        public EventContentIconBox(string graphicName, int width, int height)
        {
            background.NineRect = DefaultNineRect;
            tokenContainer.NineRect = DefaultNineRect;

            //Background
            background.LoadFromGraphicName(graphicName);
            background.Width = width;
            background.Height = height;

            //Icon
            icon.SetSize(width - icon_shrink, width - icon_shrink);
            // The icon is square and width - 8 on each side, so a 72-wide box gets a 64-pixel icon
            // at (4, 4); the height argument does not affect it.
            icon.X = 4f;
            icon.Y = 4f;

            //Checkmark
            checkmark.MouseEnabled = false;
            // Scales the checkmark to a third of the icon width but never above its natural size,
            // then aligns it with the icon's top-right corner.
            checkmark.ScaleY = checkmark.ScaleX = (icon.MaxWidth/3)/checkmark.Width;
            if (checkmark.ScaleX > 1f)
                checkmark.ScaleY = checkmark.ScaleX = 1f;
            checkmark.X = icon.X + icon.MaxWidth - checkmark.Width;
            checkmark.Y = icon.Y;

            //Gradient
            gradient.MouseEnabled = false;
            // default(Color) is fully transparent black, so the gradient is invisible until an
            // Init gives it real colours and size.
            gradient.GetSprite().SetAsBox(icon.MaxWidth, icon.MaxWidth, default(Color), default(Color));
            gradient.X = icon.X;
            gradient.Y = icon.Y;

            // Tooltips are enabled from construction on.
            EnableTooltip();
            addChild(background);
            addChild(icon);
        }

        #region Accessors/Constructors
        public EventContentDisplay.BoxType BoxType
        {
            get { return boxType; }
        }

        public DataDef Def
        {
            get { return data; }
        }

        public bool IsComplete
        {
            get { return isComplete; }
        }

        private void EmptyBox()
        {
            icon.RemoveFromParent();
            gradient.RemoveFromParent();
            toolTipData = null;
        }
        #endregion

        public void Init(HeroDef def)
        {
            data = def;
            boxType = EventContentDisplay.BoxType.Hero;
            // A hero the user has no record of counts as not owned.
            if (CrusadersGame.User.UserData.Instance.HeroHandler.HeroesByID.ContainsKey(def.ID))
            {
                isComplete = CrusadersGame.User.UserData.Instance.HeroHandler.HeroesByID[def.ID].Owned;
            }
            else
            {
                isComplete = false;
            }

            icon.SetGraphicByID(def.PortraitGraphic);
            addChild(icon);
            if (isComplete)
                addChild(checkmark);
            else
                removeChild(checkmark);

            // Requires an active event; its first objective names the unlock adventure, or the
            // name is an empty string when there are no objectives.
            SpecialEventHandler specEvent = CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent();

            string adventureName = specEvent.Objectives.Count > 0 ? specEvent.Objectives[0].Name : string.Empty;
            string heroToDrop = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroInSeat(def.SeatID).Def.Name;
            // When the seat is held by this hero, the first other hero in the same seat is named
            // instead; if there is none, the hero's own name stays.
            if (heroToDrop == def.Name)
            {
                var characters = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroesBySeatID(def.SeatID);
                foreach(GameScreen.Hero hero in characters)
                {
                    if (hero.Def.ID != def.ID)
                    {
                        heroToDrop = hero.Def.Name;
                        break;
                    }
                }
            }
            string firstPart = "Unlock " + def.Name + " by completing the adventure " + adventureName + "!\n\n";
            string secondPart = def.Name + " can be swapped with " + heroToDrop;

            toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
            // Owned heroes get only the swap line; the unlock line is dropped.
            toolTipData.BuildFromDescription((isComplete ? string.Empty : firstPart) + secondPart);
        }

        public void Init(AchievementDef def)
        {
            data = def;
            boxType = EventContentDisplay.BoxType.Achievement;

            // A null achievement clears the icon, gradient, checkmark and tooltip data and leaves
            // the type set to Achievement.
            if (def == null)
            {
                removeChild(checkmark);
                EmptyBox();
                return;
            }

            isComplete = CrusadersGame.User.UserData.Instance.AchievementHandler.IsAchievementUnlocked(def.ID);

            icon.SetGraphicByID(def.Graphic);
            addChild(icon);
            if (isComplete)
                addChild(checkmark);
            else
                removeChild(checkmark);

            // Stored so RefreshTooltip rebuilds the tooltip only when progress changes.
            previousAchieveAmount = CrusadersGame.User.UserData.Instance.AchievementHandler.GetUserAchievementValue(def.ID);
            background.Tint = Color.white;
            toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
            toolTipData.BuildFrom(def);
            // A tooltip already on screen is hidden and reopened so it shows the new data.
            if(showingTooltip)
            {
                HideToolTip(null);
                ShowToolTip(null);
            }
        }

        public void Init(AdventureDef def, bool isComplete)
        {
            data = def;
            boxType = EventContentDisplay.BoxType.Adventure;

            // A null adventure also strips the token badge, gradient and checkmark added by an
            // earlier adventure Init.
            if (def == null)
            {
                removeChild(tokenContainer);
                removeChild(tokenIcon);
                removeChild(tokenCount);
                removeChild(gradient);
                removeChild(checkmark);
                EmptyBox();
                return;
            }

            this.isComplete = isComplete;

            icon.SetGraphicByID(def.GraphicID);
            addChild(icon);
            if (isComplete)
                addChild(checkmark);
            else
                removeChild(checkmark);

            // Badge height is a third of the icon minus 3, in integer steps; a 64-pixel icon gives
            // 64 / 3 = 21, minus 3 = 18, so the gradient band covers the icon's bottom 18 pixels
            // from Y 50 down.
            int gradientHeight = icon.MaxWidth/3 - 3;
            // Uses colours from black at 0.6 alpha to fully transparent.
            gradient.GetSprite().SetAsBox(icon.MaxWidth, gradientHeight, new Color(0f, 0f, 0f, 0.6f), new Color(0f, 0f, 0f, 0.0f));
            addChild(gradient);
            gradient.X = icon.X;
            gradient.Y = icon.Y + (icon.MaxHeight - gradientHeight);

            addChild(tokenContainer);
            addChild(tokenIcon);
            addChild(tokenCount);

            tokenContainer.Tint = new Color(0.8f, 0.8f, 0.8f);
            tokenContainer.Width = gradientHeight;
            tokenContainer.Height = gradientHeight;
            tokenContainer.X = 4f;
            // The badge sits 6 pixels above the box's bottom edge; a 74-high box with an 18-pixel
            // badge puts it at Y 50, the token icon at (5, 51) and the count at X 25.
            tokenContainer.Y = Height - tokenContainer.Height - 6;
            tokenCount.SetText(Utils.FormatBigNumber(def.EventTokenCost.Value), "Verdana10", "left");
            if (GameSettings.IsConsole)
            {
                tokenCount.SetText(tokenCount.GetText(), "Tiamat14", "left");
            }
            tokenIcon.SetSize(gradientHeight - 2, gradientHeight - 2);
            tokenIcon.SetGraphicByID(CrusadersGame.User.UserData.Instance.SpecialEvents.GetActiveEvent().EventToken.MiniGraphicID);
            tokenIcon.X = tokenContainer.X + 1f;
            tokenIcon.Y = tokenContainer.Y + 1f;
            tokenCount.X = tokenContainer.X + gradientHeight + 3;
            tokenCount.Y = tokenContainer.Y + ((gradientHeight - tokenCount.TextHeight)/2f) + 2;

            background.Tint = Color.white;
            toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
            // The tooltip variant depends on completion and on whether VariantAdventureID is -1.
            toolTipData.BuildFrom(def, !isComplete, def.VariantAdventureID == -1);
        }

        public void Init(UpgradeDef def, bool isSpec = false)
        {
            data = def;
            boxType = EventContentDisplay.BoxType.Upgrade;
            // Upgrades never count as complete.
            isComplete = false;

            if (def == null)
            {
                EmptyBox();
                return;
            }

            icon.SetGraphicByID(isSpec ? def.SpecializationGraphic : def.Graphic);
            addChild(icon);

            background.Tint = Color.white;

            // Tooltip data is rebuilt only while tooltips are enabled.
            if(tooltipEnabled)
            {
                toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
                toolTipData.BuildFrom(def, 0, null);
            }
        }

        public void Init(LootDef def, bool fromSummary = false, int silhouetteGraphic = -1, string heroName = "")
        {
            data = def;
            boxType = EventContentDisplay.BoxType.Loot;
            // Loot counts as complete only when shown from the summary and present; otherwise it
            // is incomplete.
            isComplete = fromSummary ? (def != null) : false;

            // Greyscale and tint are reset first because a reused box may still carry an earlier
            // silhouette's dimming.
            icon.Greyscale = false;
            icon.Tint = Color.white;

            if (def == null)
            {
                background.Tint = new Color(0.6f, 0.6f, 0.6f);
                // The silhouette is drawn in greyscale, dimmed to 0.4 and placed two pixels lower
                // than a normal icon.
                if(silhouetteGraphic != -1)
                {
                    icon.SetGraphicByID(silhouetteGraphic);
                    icon.Greyscale = true;
                    icon.Tint = new Color(0.4f, 0.4f, 0.4f);
                    icon.X = 4f;
                    icon.Y = 6f;
                }

                gradient.RemoveFromParent();
                removeChild(checkmark);
                toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
                toolTipData.BuildFromDescription("Gear up " + heroName + " by opening event chests!");
                return;
            }

            icon.SetGraphicByID(def.Graphic);
            icon.X = 4f;
            icon.Y = 4f;

            // The gradient is inserted at the icon's child index; if the icon is detached, the
            // gradient and then the icon are added.
            if (icon.HasParent)
            {
                addChildAt(gradient, getChildIndex(icon));
            }
            else
            {
                addChild(gradient);
                addChild(icon);
            }

            if (isComplete)
                addChild(checkmark);

            // The rarity colour tints the frame fully and the gradient only faintly, from 0.09 to
            // 0.03 alpha.
            Color color = UIConstants.RarityColors.GetRarityColor(def.RarityValue);
            background.Tint = color;
            gradient.GetSprite().SetAsBox(icon.MaxWidth, icon.MaxWidth, new Color(color.r, color.g, color.b, 0.09f), new Color(color.r, color.g, color.b, 0.03f));

            toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
            toolTipData.BuildFrom(def);
        }

        public void EnableTooltip()
        {
            // The flag keeps the icon's mouse-down handler from being subscribed twice.
            if(!tooltipEnabled)
            {
                icon.Events.MouseDown += ShowToolTipAndListen;
                tooltipEnabled = true;
            }
        }

        private void ShowToolTipAndListen(Drawable e)
        {
            // The tooltip stays up only while the button is held: the global mouse-up handler
            // hides it and unsubscribes itself.
            ShowToolTip(e);
            listenFor = e;
            MouseUpdater.Instance.MouseUp += HideToolTipAndStopListen;
        }

        private void HideToolTipAndStopListen(Vector2 e)
        {
            HideToolTip(listenFor);
            listenFor = null;
            MouseUpdater.Instance.MouseUp -= HideToolTipAndStopListen;
        }

        public void DisableTooltip()
        {
            if(tooltipEnabled)
            {
                // Hides any open tooltip before unhooking so it is not left on screen.
                HideToolTip(null);
                icon.Events.MouseDown -= ShowToolTipAndListen;
                tooltipEnabled = false;
            }
        }

        public void RefreshTooltip()
        {
            // Only an achievement that is still short of its required value is refreshed; e.g.
            // progress moving from 3 to 5 of 10 rebuilds the tooltip and, if it is visible,
            // reopens it, while reaching 10 leaves it unchanged.
            if (Def == null || toolTipData == null)
                return;

            if (boxType != EventContentDisplay.BoxType.Achievement)
                return;

            double currentVal = CrusadersGame.User.UserData.Instance.AchievementHandler.GetUserAchievementValue(Def.ID);
            if (currentVal >= ((AchievementDef)Def).RequiredAchievementValue)
                return;

            if (currentVal != previousAchieveAmount)
            {
                toolTipData.BuildFrom(data as AchievementDef);
                previousAchieveAmount = currentVal;
                if(showingTooltip)
                {
                    HideToolTip(null);
                    ShowToolTip(null);
                }
            }
        }

        private void ShowToolTip(Drawable e)
        {
            if (toolTipData == null)
                return;

            // Any later click anywhere hides the tooltip; GlobalHideToolTip removes itself when it
            // fires.
            MouseUpdater.Instance.MouseDown += GlobalHideToolTip;
            coloredGameToolTip.Init(toolTipData, null, true);
            // Mouse tooltips anchor at the box's top-left screen position.
            coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), ScreenX, ScreenY, ColoredGameToolTip.Position.Above);
            showingTooltip = true;
        }

        private void GlobalHideToolTip(Vector2 e)
        {
            MouseUpdater.Instance.MouseDown -= GlobalHideToolTip;
            HideToolTip(null);
        }
        
        private void HideToolTip(Drawable e)
        {
            coloredGameToolTip.Hide();
            showingTooltip = false;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// A button press hides the tooltip and its release shows it again; false is always
        /// returned.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                HideToolTip(this);
            }
            else if (mode == GamepadButtonMode.Up)
            {
                ConsoleShowToolTip(this);
            }
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            // Stick movement hides the tooltip and releasing the stick shows it again.
            if (mode == GamepadAxisMode.Impulse)
            {
                HideToolTip(this);
            }
            else if (mode == GamepadAxisMode.Release)
            {
                ConsoleShowToolTip(this);
            }
            return false;
        }

        private void ConsoleShowToolTip(Drawable e)
        {
            if (toolTipData == null)
                return;

            MouseUpdater.Instance.MouseDown += GlobalHideToolTip;
            coloredGameToolTip.Init(toolTipData, null, true);
            // Console tooltips anchor at the horizontal centre of the box instead of its left
            // edge.
            coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), ScreenX + (int)(background.Width/2), ScreenY, ColoredGameToolTip.Position.Above);
            showingTooltip = true;
        }
    }
}
