/*
 * Shows a row of small hero portraits, one for each hero buffed by each current special event,
 * with a press-and-hold tooltip that describes the buff. EventBuffNotificationStack keeps the list
 * of event handlers. It fills that list from the user's special events at Init, then edits it
 * through the campaign's EventEffectsAdded and EventEffectsRemoved callbacks. Every change returns
 * all portraits to an object pool and rebuilds the whole row, so the row mirrors currentEvents.
 * Each EventBuffNotification holds the one handler and hero set by its Init, and its tooltip reads
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
    public class EventBuffNotificationStack : Drawable
    {
        private CrusadersGameController controller;

        private ObjectPool<EventBuffNotification, CrusadersGameController> notificationPool = new ObjectPool<EventBuffNotification, CrusadersGameController>();

        private List<EventBuffNotification> activeNotifications = new List<EventBuffNotification>();

        private List<SpecialEvent.SpecialEventHandler> currentEvents = new List<SpecialEvent.SpecialEventHandler>(); 

        public EventBuffNotificationStack(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        private bool eventsAdded = false;
        /// <summary>
        /// Can run more than once. The dispatcher handlers are attached only on the first call, to
        /// that call's ActiveCampaignData, while the event list and the row are rebuilt every time.
        /// </summary>
        public void Init(CrusadersGameController controller)
        {
            this.controller = controller;
            if (!eventsAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.EventEffectsAdded += EffectsAdded;
                controller.ActiveCampaignData.EventDispatcher.EventEffectsRemoved += EffectsRemoved;
                eventsAdded = true;
            }

            // Keeps only events that are active and have per-crusader effects. The list is
            // replaced, not merged, so handlers added earlier by the callbacks are dropped here.
            currentEvents = CrusadersGame.User.UserData.Instance.SpecialEvents.Events.Where(e => e.Active && e.EffectsByCrusader != null).ToList();
            ClearNotifications();
            ShowNotificaitons();
        }

        private void ClearNotifications()
        {
            // Each portrait is detached and returned to the pool before the list is emptied, so
            // the next rebuild can reuse it.
            foreach (var dwna in activeNotifications)
            {
                dwna.RemoveFromParent();
                notificationPool.ReturnObject(dwna);
            }
            activeNotifications.Clear();
        }

        private void ShowNotificaitons()
        {
            foreach (var evnt in currentEvents)
            {
                // One notification per event-hero pair: an event that buffs three heroes yields
                // three portraits.
                foreach (var buffedHero in evnt.Heroes)
                {
                    var evtNotification = notificationPool.GetNextObject(controller);
                    evtNotification.Init(evnt, buffedHero);
                    activeNotifications.Add(evtNotification);
                    this.addChild(evtNotification);
                }
            }

            Layout();
        }

        public void EffectsAdded(ActiveCampaignData acd, SpecialEvent.SpecialEventHandler handler)
        {
            // Ignores a handler that is already listed, so a repeated add does not duplicate its
            // portraits.
            if (currentEvents.Contains(handler))
                return;
            currentEvents.Add(handler);
            ClearNotifications();
            ShowNotificaitons();
        }

        public void EffectsRemoved(ActiveCampaignData acd, SpecialEvent.SpecialEventHandler handler)
        {
            // Ignores handlers that are not listed, so no rebuild happens for them.
            if (!currentEvents.Contains(handler))
                return;

            currentEvents.Remove(handler);
            ClearNotifications();
            ShowNotificaitons();
        }

        public void Layout()
        {
            // Sizes each portrait ActiveBuffBox.BoxSize wide and one pixel taller, then places
            // them in a row with LayoutUtils.
            int buffBoxSize = ActiveBuffBox.BoxSize;
            activeNotifications.ForEach(n =>
                {
                    n.Layout(ActiveBuffBox.BoxSize, ActiveBuffBox.BoxSize + 1);
                });
            CrusadersGame.GameUtils.LayoutUtils.RepeatObjectsHorizontally(activeNotifications, 0, 4, buffBoxSize);
        }
    }

    public class EventBuffNotification : Drawable
    {
        private Drawable background = new Drawable("BGThin");
        private UniformScaledGraphic heroPortrait = new UniformScaledGraphic();

        private ToolTipData buffDetailsData;
        private SpecialEvent.SpecialEventHandler handler;
        private HeroDef hero;

        public EventBuffNotification(CrusadersGameController controller)
        {
            buffDetailsData = new ToolTipData(controller);
            background.NineRect = DefaultNineRect;
            heroPortrait.MouseEnabled = heroPortrait.MouseChildren = false;
            background.Events.MouseDown += ShowToolTipAndWaitForMouseUp;
            addChild(background);
            addChild(heroPortrait);
        }

        private void ShowToolTipAndWaitForMouseUp(Drawable e)
        {
            // The tooltip stays up while the button is held. The global MouseUp listener added
            // here hides it on release anywhere on screen, then removes itself.
            ShowTooltip(e);
            MouseUpdater.Instance.MouseUp += HideTooltipAndStopListening;
        }

        private void HideTooltipAndStopListening(Vector2 e)
        {
            HideTooltip(this);
            MouseUpdater.Instance.MouseUp -= HideTooltipAndStopListening;
        }
        
        
        private void HideTooltip(Drawable e)
        {
            CrusadersGame.Dialogs.GameDialogs.Instance.HideColoredToolTip();
        }

        private void ShowTooltip(Drawable e)
        {
            // Needs Init to have run, since it reads handler and hero. KeepBuffOnReset is set only
            // when the buff ID resolves to a definition; otherwise it keeps its earlier value.
            buffDetailsData.BuildFrom(handler, hero, true);
            if (handler != null && handler.BuffInfo != null && handler.BuffInfo.BuffID.HasValue)
            {
                var buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(handler.BuffInfo.BuffID.Value);
                if(buffDef != null)
                    buffDetailsData.KeepBuffOnReset = buffDef.KeepOnReset;
            }
            // Anchored at the horizontal center of the background's bottom edge, with the tooltip
            // placed above that point.
            CrusadersGame.Dialogs.GameDialogs.Instance.ShowColoredToolTip(buffDetailsData,
                background.ScreenX + (int)background.Width/2,
                background.ScreenY + (int)background.Height,
                null,
                ColoredGameToolTip.Position.Above);
        }

        public void Init(SpecialEvent.SpecialEventHandler handler, HeroDef hero)
        {
            this.handler = handler;
            this.hero = hero;
            // hero is dereferenced here, so it must not be null.
            heroPortrait.SetGraphicByID(hero.PortraitGraphic, 1);
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;
            heroPortrait.X = 3;
            heroPortrait.Y = 3;
            // Insets the portrait 3 pixels on each side: a 40 by 41 box gives a 34 by 35 portrait.
            heroPortrait.SetSize((int)(width - 6), (int)(height - 6));

        }
    }
}
