/*
 * Draws one square top-bar slot for an active buff and keeps its tooltip up to date. A translucent
 * red mask covers the icon in proportion to the time left and shrinks downward as the buff runs
 * out. A glowing copy of the icon is visible only inside that mask. Init must run before Update or
 * any pointer event, because both use the buff, the controller and the tooltip builder that Init
 * sets. Hovering over or pressing the background shows the tooltip, which hides on exit or on the
 * next global mouse-up; a click reports the box's screen position to the owner.
 */
using CrusadersGame.Defs;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
    class ActiveBuffBox : Drawable
    {
        public static readonly int BoxSize = 48;

        Drawable activeBuffBG = new Drawable("BGThin");
        /// <summary>
        /// Both icons are 4 px smaller than the box, which leaves a 2 px border on each side once
        /// they are centered.
        /// </summary>
        UniformScaledGraphic iconBase = new UniformScaledGraphic(BoxSize - 4, BoxSize - 4);
        UniformScaledGraphic iconGlow = new UniformScaledGraphic(BoxSize - 4, BoxSize - 4);
        Drawable cooldownMask = new Drawable();
        private int maskLayer = 1;
        public float CoveredHeight;
        /// <summary>
        /// Red at 30% opacity, so the icon remains visible beneath the cooldown cover.
        /// </summary>
        private readonly Color cdColor = new Color(125f / 255f, 0f / 255f, 0 / 255f, 0.3f);

        private BuffDef buffDef;
        private string buffName;
        private Action<ActiveBuffBox> removeBuff;
        public Action<float, float> buffBoxClicked;

        private CrusadersGameController controller;
        private ToolTipData ToolTipDataBuilder;

        Vector2 emptyVector = new Vector2(0, 0);
        ColoredGameToolTip ItemToolTip = new ColoredGameToolTip();
        float iconEndY;

        public ActiveBuffBox()
        {
            activeBuffBG.NineRect = DefaultNineRect;
            activeBuffBG.Width = BoxSize;
            activeBuffBG.Height = BoxSize + 1;
            addChild(activeBuffBG);

            addChild(cooldownMask);
            addChild(iconBase);
            addChild(iconGlow);

            iconBase.MouseEnabled = false;
            iconBase.MouseChildren = false;
            iconGlow.MouseEnabled = false;
            iconGlow.MouseChildren = false;
            
            // The glow is masked by the cooldown rectangle, so it shows only over the part of the
            // icon that is still covered.
            cooldownMask.SetMask(maskLayer);
            iconGlow.SetMaskedBy(cooldownMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            iconGlow.Alpha = 0.35f;
            
            cooldownMask.MouseEnabled = false;


            // Enter and mouse-down both show the tooltip and subscribe to the global mouse-up, so
            // releasing the button anywhere hides it again.
            activeBuffBG.Events.MouseDown += ShowCardToolTipAndWaitForMouseUp;

            activeBuffBG.Events.MouseEnter += ShowCardToolTipAndWaitForMouseUp;
            activeBuffBG.Events.MouseExit += (Drawable d) => HideCardToolTipAndStopMouseUp(emptyVector);

            activeBuffBG.Events.MouseClick += ShowActiveBuffDetailsBox;
        }

        public BuffDef Def
        {
            get
            {
                return this.buffDef;
            }
        }

        public string BuffName { get { return buffName; } }

        public void Init(BuffDef def, CrusadersGameController controller, Action<ActiveBuffBox> removeBuff)
        {
            this.controller = controller;
            // Each box has its own builder, which Update and the tooltip handlers keep rewriting
            // in place.
            this.ToolTipDataBuilder = new ToolTipData(controller);
            this.removeBuff = removeBuff;
            buffDef = def;
            buffName = def.Name;
            iconBase.SetGraphicByID((int)def.InventoryGraphic);
            iconGlow.SetGraphicByID((int)def.InventoryGraphic);

            // Centers the icons in the background: for X, (48 - 44) / 2 = 2.
            iconGlow.X = iconBase.X = (activeBuffBG.Width - iconBase.MaxWidth) / 2;
            iconGlow.Y = iconBase.Y = (activeBuffBG.Height - iconBase.MaxHeight) / 2;
            iconGlow.Additive = true;

            // The mask is anchored to this bottom edge, so as the covered height falls, the top of
            // the mask moves down.
            iconEndY = iconBase.Y + iconBase.MaxHeight;
        }

        /// <summary>
        /// Both calls must be made again after a layer change, because the glow's mask link depends
        /// on the mask's layer.
        /// </summary>
        public void UpdateMaskLayer(int layer)
        {
            maskLayer = layer;
            cooldownMask.SetMask(maskLayer);
            iconGlow.SetMaskedBy(cooldownMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
        }

        public void Update()
        {
            // The fraction is capped at 1. For example, 30 s left of 120 gives 0.25, a 44 px icon
            // gets an 11 px cover, and the cover's Y is iconEndY - 11.
            float coveredFraction = (buffDef.RemainingTime) / buffDef.TotalDuration;
            if (coveredFraction > 1)
            {
                coveredFraction = 1;
            }

            int coverHeight = (int)(iconBase.MaxHeight * coveredFraction);
            cooldownMask.GetSprite().SetAsBox(iconBase.MaxWidth, coverHeight, cdColor, cdColor);
            cooldownMask.X = iconBase.X;

            cooldownMask.Y = iconEndY - coverHeight;
            

            int? remainingTime = (int)buffDef.RemainingTime;
            // Buffs that last until reset show their full duration instead of a countdown.
            ToolTipDataBuilder.BuffTimeRemaining = buffDef.LastsUntilReset ? buffDef.Duration : remainingTime;

            if(CrusadersUtils.EffectKey(buffDef.BaseEffectString) == "time_scale")
            {
                UpdateTimeScaleToolTipData();
            }

            ToolTipDataBuilder.KeepBuffOnReset = buffDef.KeepOnReset;

            this.ItemToolTip.Init(ToolTipDataBuilder);
        }

        private void RemoveBuffEvent(Drawable e)
        {
            if (removeBuff != null)
                removeBuff(this);
        }

        private void ShowCardToolTip(Drawable e)
        {
            ToolTipDataBuilder.BuildFrom(buffDef, false, true);

            if (CrusadersUtils.EffectKey(buffDef.BaseEffectString) == "time_scale")
            {
                UpdateTimeScaleToolTipData();
            }

            this.ItemToolTip.Init(ToolTipDataBuilder);
            this.ItemToolTip.Show(DialogManager.Instance.GetUILayer(), ScreenX, ScreenY);
        }

        /// <summary>
        /// Multiple game-speed buffs stack by doubling: two active ones give "x4". The time shown
        /// is the longest remaining time among them.
        /// </summary>
        private void UpdateTimeScaleToolTipData()
        {
            int multiplier = 1;
            float longesttimeRemaining = 0f;

            List<BuffDef> activeBuffs = controller.UserData.BuffHandler.ActiveBuffs;
            foreach (BuffDef activeBuff in activeBuffs)
            {
                // Expired entries (no remaining time) do not count toward the multiplier.
                if (CrusadersUtils.EffectKey(activeBuff.BaseEffectString) == "time_scale" && activeBuff.RemainingTime > 0)
                {
                    if(activeBuff.RemainingTime > longesttimeRemaining)
                    {
                        ToolTipDataBuilder.BuffTimeRemaining = (int)(activeBuff.RemainingTime);
                        longesttimeRemaining = activeBuff.RemainingTime;
                    }
                    
                    multiplier *= 2;
                }
            }

            ToolTipDataBuilder.Effect = "Multiplies game speed x" + multiplier;
        }

        private void HideCardToolTip(Drawable e)
        {
            this.ItemToolTip.Hide();
        }

        private void ShowCardToolTipAndWaitForMouseUp(Drawable e)
        {
            ShowCardToolTip(e);
            MouseUpdater.Instance.MouseUp += HideCardToolTipAndStopMouseUp;
        }

        /// <summary>
        /// Unsubscribing stops later mouse-ups from calling a tooltip that is already hidden.
        /// </summary>
        private void HideCardToolTipAndStopMouseUp(Vector2 vector)
        {
            HideCardToolTip(this);
            MouseUpdater.Instance.MouseUp -= HideCardToolTipAndStopMouseUp;
        }

        /// <summary>
        /// Passes the box's screen position so the owner can place the details box next to it.
        /// </summary>
        private void ShowActiveBuffDetailsBox(Drawable e)
        {
            if (buffBoxClicked != null)
                buffBoxClicked(this.ScreenX, this.ScreenY);
        }
    }
}
