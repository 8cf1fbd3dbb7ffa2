/*
 * Lays out the items of one cinematic sequence as pages of speech bubbles, drawn from a pool of
 * five CinematicPopupItems. SetPanel fills as many slots as fit in maxHeight, starting at
 * sequenceIndex. Each click, B press or item timer reveals the next slot, and when a page is spent
 * the panel fades out, rebuilds the next page and shows again. After the last item it fades,
 * detaches and calls OnFinished. SaveState records where the page began, so a resize can rebuild
 * the same page at the new size.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class CinematicPopupPanel : UnityGameEngine.Display.Drawable, IGamepadElementOwner
    {
        UIController parentUIController;

        CinematicDef.CinematicSequence sequenceDef = null;
        /// <summary>
        /// Slots are reused for every page; a slot whose CinematicSequenceItem is null holds
        /// nothing on the current page.
        /// </summary>
        List<CinematicPopupItem> popUpItems = new List<CinematicPopupItem>();

        System.Action OnFinished = null;

        /// <summary>
        /// Counts only Hero and NPC lines and picks the portrait side, so speakers alternate sides.
        /// </summary>
        int speechShownCount = 0;

        int maxHeight = 0;
        int itemWidth = 0;

        bool noMoreItemsToShow = false;

        Drawable clickRegion = new Drawable();

        /// <summary>
        /// Slot last made visible on this page; -1 before the first is shown.
        /// </summary>
        int lastShownItemIndex = -1;

        int sequenceIndex = 0;

        SimpleTween fadeTween = new SimpleTween();

        /// <summary>
        /// Set once the last page is done, so late clicks, timers and gamepad presses are ignored.
        /// </summary>
        bool finished = false;

        int previousSequenceIndex = 0;
        int previousSpeechShownCount = 0;

        //Gamepad
        protected GamepadBottomContextMenu bottomContextMenu = null;
        protected ConsoleButtonData[] closeContextData = null;

        IGamepadElement[] gamepadElements = new IGamepadElement[0];
        public CinematicPopupPanel(UIController parentUIController)
        {
            this.parentUIController = parentUIController;

            for (int i = 0; i < 5; ++i)
            {
                popUpItems.Add(new CinematicPopupItem());
            }

            clickRegion.Events.MouseClick += PanelClicked;
            addChild(clickRegion);
        }

        public void Init(CinematicDef.CinematicSequence sequenceDef, System.Action OnFinished, int width, int height)
        {
            if (GameSettings.IsConsole && sequenceDef.SequenceItems.Count > 0)
            {
                GamepadManager.Instance.PushOwner(this);
                GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
                GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
                SetBottomContextMenu();
            }

            // An empty sequence ends at once through the given callback, without storing it or
            // building a page. The gamepad setup above requires at least one item, so it is
            // skipped in that case.
            if (sequenceDef.SequenceItems.Count == 0)
            {
                if (OnFinished != null) OnFinished();
                return;
            }
            this.OnFinished = OnFinished;

            this.sequenceDef = sequenceDef;

            maxHeight = height;
            itemWidth = width;

            speechShownCount = 0;
            sequenceIndex = 0;
            noMoreItemsToShow = false;
            finished = false;

            SetPanel();
        }

        void SetPanel()
        {
            foreach (var popupItem in popUpItems)
            {
                // Clears the callbacks of the previous page so a still-running auto-finish timer
                // cannot advance the new one.
                popupItem.RemoveEvents();
            }
            if (sequenceDef == null)
            {
                return;
            }
            noMoreItemsToShow = false;
            lastShownItemIndex = -1;

            // Records the page's starting position before the loop consumes items, for ResetPanel.
            SaveState();
            foreach (var item in popUpItems)
            {
                removeChild(item);
                item.CinematicSequenceItem = null;
            }

            // Layout all the events here and stick them into place, set the popupitems and show the next ones
            for (int i = 0; i < popUpItems.Count; ++i)
            {
                CinematicDef.CinematicSequenceItem newSequenceItem = sequenceDef.SequenceItems[sequenceIndex];
                // The side flag is true when speechShownCount is odd: false for the first spoken
                // line, true for the second, and so on.
                popUpItems[i].Init(newSequenceItem, OnElementClick, (speechShownCount % 2 == 0) == false);

                popUpItems[i].Layout(itemWidth, 115);

                // Stacks items 5 apart. If each item measures 115 and maxHeight is 400, items land
                // at 0, 120 and 240. A fourth would sit at 360, and 360 + 122 exceeds 400, so the
                // page holds three.
                int newY = i > 0 ? (int)(popUpItems[i - 1].Y + popUpItems[i - 1].Height + 5) : 0;
                // The i > 0 test places the first item even when it does not fit, so each page
                // consumes at least one item.
                if (i > 0 && newY + 122 > maxHeight)
                {
                    // The rejected item was not counted in sequenceIndex, so it opens the next
                    // page.
                    popUpItems[i].CinematicSequenceItem = null;
                    CenterItems(i - 1);
                    break;
                }

                popUpItems[i].Y = newY;
                if (newSequenceItem.Type == CinematicDef.CinematicSequenceItemType.Hero ||
                    newSequenceItem.Type == CinematicDef.CinematicSequenceItemType.NPC)
                {
                    ++speechShownCount;
                }

                ++sequenceIndex;
                // If all five slots fill before the end, no centering happens and the next page
                // starts at the current sequenceIndex.
                if (sequenceIndex == sequenceDef.SequenceItems.Count)
                {
                    noMoreItemsToShow = true;
                    CenterItems(i);
                    break;
                }
            }
        }

        void CenterItems(int lastItem)
        {
            // Treats the last item as 122 tall and moves every slot down by half the space left.
            // With the last item at 240 and maxHeight 400, the stack ends at 362 and each slot
            // moves by 19.
            int clansHeight = (int)(popUpItems[lastItem].Y + 122);
            int toMove = (maxHeight - clansHeight) / 2;
            foreach (var clan in popUpItems)
            {
                clan.Y += toMove;
            }
        }

        void PanelClicked(Drawable e)
        {
            if (lastShownItemIndex != -1 && lastShownItemIndex < popUpItems.Count)
            {
                // Stops the current item's own timer, which would otherwise advance the cinematic
                // a second time after this click.
                popUpItems[lastShownItemIndex].StopAutoFinish();
            }
            OnElementClick();
        }

        void OnElementClick()
        {
            if (finished)
            {
                return;
            }
            // If we are at the last item in the list of children or everything is null cotinune 
            // If we are at the last one, fade out and new things in
            if (lastShownItemIndex == popUpItems.Count - 1 || popUpItems[lastShownItemIndex + 1].CinematicSequenceItem == null)
            {
                // If we are out of items to show, hide
                if (noMoreItemsToShow)
                {
                    // Reached when the page is spent and SetPanel already hit the end of the
                    // sequence.
                    Finished();
                    return;
                }

                // The next page is built and shown only once the fade completes; SetPanel first
                // takes every slot off the panel.
                FadeOut(() =>
                {
                    //Reset Panel with the next items in it
                    SetPanel();
                    Show();

                });
            }
            else
            {
                //Otherwise just show the next one.
            	ShowNextItem();
            }
        }
        
        // This is just the first show, not the show specific to an element
        public void Show()
        {
            // Restores full opacity after the previous page faded out.
            Alpha = 1;
            ShowNextItem();
        }

        public void ShowNextItem()
        {
            // The slot is inserted at child index 0, ahead of the click region and of any context
            // menu added earlier; its Show starts the animation and the auto-finish timer.
            addChildAt(popUpItems[lastShownItemIndex + 1], 0);

            popUpItems[lastShownItemIndex + 1].Show();
            lastShownItemIndex += 1;

            if (GameSettings.IsConsole)
            {
                PlaceBottomContextMenu();
            }
        }

        public void Finished()
        {
            // Set before the fade, so input during the fade-out is ignored.
            finished = true;

            // Hide runs only when the fade ends, so the gamepad release below happens first.
            FadeOut(Hide);
            if (GameSettings.IsConsole)
            {
                GamepadManager.Instance.RemoveOwner(this);
                GamepadManager.Instance.EventDispatcher.ChangeFocus -= ChangeFocusEvent;
                GamepadManager.Instance.EventDispatcher.WheelShown -= WheelShownEvent;
            }
        }

        public void Hide()
        {
            if (parent != null)
                parent.removeChild(this);
            // With sequenceDef null, a later Layout does not rebuild pages and SetPanel returns
            // early.
            sequenceDef = null;
            foreach (var popUp in popUpItems)
            {
                popUp.RemoveEvents();
            }
            if (OnFinished != null)
            {
                // Runs after the panel is detached; in CinematicPopup this starts the next
                // sequence.
                OnFinished();
            }
        }

        public void FadeOut(System.Action fadeoutComplete)
        {
            // Any running fade is stopped and its completion handler replaced, so the newest
            // fadeoutComplete is the one attached.
            fadeTween.Stop();

            fadeTween.OnFinish = () =>
            {
                fadeoutComplete();
            };

            // Fades from the current alpha rather than from 1, so a fade restarted midway
            // continues from where it is.
            fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 0f, 0.4f);
        }

        void FadeUpdate(float cVal)
        {
            Alpha = cVal;
        }

        void LoadState()
        {
            sequenceIndex = previousSequenceIndex;
            speechShownCount = previousSpeechShownCount;
        }

        void SaveState()
        {
            previousSequenceIndex = sequenceIndex;
            previousSpeechShownCount = speechShownCount;
        }

        /// <summary>
        /// Rebuilds the current page for a new size. It rewinds to the page's first item, counts
        /// the slots that were visible, runs SetPanel, then shows that many again, skipping slots
        /// that no longer fit.
        /// </summary>
        void ResetPanel()
        {
            // Load last state
            LoadState();

            // Count number of items in the panel
            int itemsShown = 0;
            foreach (var childItem in popUpItems)
            {
                if (childItem.Parent == this)
                {
                    ++itemsShown;
                }
            }

            SetPanel();


            for (int i = 0; i < itemsShown; ++i)
            {
                if (popUpItems[i].CinematicSequenceItem == null) continue;
                addChildAt(popUpItems[i], 0);
                // Items not yet expanded are shown instantly with no timer; expanded ones are
                // shown animated and get a fresh auto-finish timer.
                popUpItems[i].Show(popUpItems[i].IsExpanded == false ? true: false);
                lastShownItemIndex = i;
            }
        }

        public void Layout(int width, int height)
        {
            // Create a clickregion
            clickRegion.GetSprite().SetAsBox(GameSettings.ScreenWidth, 7 * height / 8, Color.clear, Color.clear);
            // The click region spans the full screen width and the lower seven eighths of the
            // height, shifted left by ScreenX so it starts at the screen's left edge; with height
            // 800 it is 700 tall and starts at 100.
            clickRegion.X = -1 * ScreenX;
            clickRegion.Y = height / 8;

            // An unchanged size skips the rebuild, though the click region above is still resized
            // on each call.
            if (itemWidth == width && height == maxHeight)
            {
                return;
            }

            maxHeight = height;
            itemWidth = width;

            //We don't need to reset the panel if we havent even set it up yet
            if (sequenceDef != null)
            {
                ResetPanel();
            }
        }

        protected void SetBottomContextMenu()
        {
            if (bottomContextMenu == null)
            {
                bottomContextMenu = new GamepadBottomContextMenu();
                closeContextData = new ConsoleButtonData[1]{
                    new ConsoleButtonData(GamepadButton.B, "$Skip", "Tiamat22")
                };
            }
            bottomContextMenu.Init(closeContextData);
            // Prompt buttons are enabled only while this panel is the active gamepad owner;
            // ChangeFocusEvent and WheelShownEvent keep this current.
            bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == UnityGameEngine.GamePad.GamepadManager.Instance.ActiveOwner);

            addChild(bottomContextMenu);

            bottomContextMenu.Layout(itemWidth, 60);
        }

        void PlaceBottomContextMenu()
        {
            // Keeps the Skip prompt just below the newest visible item.
            this.bottomContextMenu.X = popUpItems[lastShownItemIndex].X;
            this.bottomContextMenu.Y = popUpItems[lastShownItemIndex].Y + popUpItems[lastShownItemIndex].Height;
        }

        public virtual IGamepadElement[] GetAllGamepadElements()
        {
            return gamepadElements;
        }

        public virtual IGamepadElement GetDefaultGamepadElement()
        {
            return null;
        }

        public virtual bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            // After finishing, every button is reported handled, so none reaches other owners.
            if (finished) return true;
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.B:
                        // B does exactly what a click on the panel does.
                        PanelClicked(this);
                        return true;
                    default:
                        break;
                }
            }
            return false;
        }

        public virtual bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            if (bottomContextMenu != null)
            {
                bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == newOwner);
            }
        }

        void WheelShownEvent(bool shown)
        {
            if (bottomContextMenu != null)
            {
                // While the wheel is shown the prompt is disabled, whoever owns focus.
                bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = !shown);
            }
        }

    }
}
