/*
 * Shows up to four event equipment boxes stacked from the left, plus a chest icon on the right
 * whose hover tooltip shows the event's shop description. Init can be called repeatedly. The
 * listenersAdded and chestIconRemoved flags keep the icon's attachment and its mouse handlers from
 * being added or removed twice. The icon is shown only when the event has at least one chest.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventChestEquipmentDisplay : EventContentDisplay
    {
        private readonly UniformScaledGraphic chestIcon = new UniformScaledGraphic(80, 80);

        private ToolTipData toolTipData;
        private readonly ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();
        /// <summary>
        /// Tracks whether the enter and exit handlers are subscribed, so Init subscribes each once
        /// and unsubscribes only what it added.
        /// </summary>
        private bool listenersAdded;
        private bool chestIconRemoved;
        bool showingTooltip;

        public EventChestEquipmentDisplay() : base(Context.EquipmentAndChest)
        {
            for (int i = 0; i < 4; i++)
            {
                AddNewBox();
            }
            addChild(chestIcon);
            isGamepadTraversible = true;
        }

        public override void Init(SpecialEventHandler specialEvent)
        {
            base.Init(specialEvent);

            RemoveAllBoxes();
            for(int i = 0; i < boxes.Count; i++)
            {
                if(specialEvent.Equipment.Count <= i)
                    break;

                boxes[i].Init(specialEvent.Equipment[i]);
                addChild(boxes[i]);
                activeBoxes++;
            }

            // The icon uses the last chest in the list; with three chests, the third one's graphic
            // is shown.
            if (specialEvent.Chests.Count > 0)
            {
                ChestTypeDef chestDef = specialEvent.Chests[specialEvent.Chests.Count - 1];
                chestIcon.SetGraphicByID(chestDef.GraphicID);
                toolTipData = new ToolTipData(CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController);
                toolTipData.BuildFromDescription(specialEvent.ShopDesc);
                if (chestIconRemoved)
                {
                    addChild(chestIcon);
                    chestIconRemoved = false;
                }
                if (!listenersAdded)
                {
                    chestIcon.Events.MouseEnter += ShowToolTip;
                    chestIcon.Events.MouseExit += HideToolTip;
                    listenersAdded = true;
                }
            }
            else
            {
                if (listenersAdded)
                {
                    // A visible tooltip is hidden before unsubscribing, since once the exit
                    // handler is removed nothing in this class would hide it.
                    if (showingTooltip)
                        HideToolTip(chestIcon);
                    chestIcon.Events.MouseEnter -= ShowToolTip;
                    chestIcon.Events.MouseExit -= HideToolTip;
                    listenersAdded = false;
                }
                if (!chestIconRemoved)
                {
                    removeChild(chestIcon);
                    chestIconRemoved = true;
                }
            }
        }

        private void ShowToolTip(Drawable e)
        {
            if (toolTipData == null)
                return;
            coloredGameToolTip.Init(toolTipData, null, true);
            // The tooltip is anchored 20 pixels right of and below the icon's screen origin and
            // opens above that point.
            coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), chestIcon.ScreenX + 20, chestIcon.ScreenY + 20, ColoredGameToolTip.Position.Above);
            showingTooltip = true;
        }

        private void HideToolTip(Drawable e)
        {
            coloredGameToolTip.Hide();
            showingTooltip = false;
        }

        public override void Layout(int width, int height)
        {
            base.Layout(width, height);

            LayoutBoxes(BoxSpacing.LeftStack);

            // Right-aligns the icon with a margin of 0.4 of its width; e.g. width 400 and an
            // 80-pixel icon give X = 288, and height 100 gives Y = (100 - 80) / 2 + 4 = 14.
            chestIcon.X = width - chestIcon.MaxWidth * 1.4f;
            chestIcon.Y = (height - chestIcon.MaxHeight)/2 + 4;
        }
    }
}
