/*
 * Wedge tile for the ultimates wheel that shows the hero's ultimate icon on a button background
 * and a countdown while it cools down. A hero without an ultimate gets a centred question-mark
 * icon at half size instead. Update, called by the owner each frame, refreshes the countdown. When
 * the rounded cooldown drops from above zero to zero, it invokes RequestRefresh once so the owner
 * can rebuild.
 */
using System;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using UnityEngine;

namespace CrusadersGame.GamePad
{
    public class UltimatesWheelWedgeDisplay : Drawable
    {
        /// <summary>
        /// Groups background, icon and countdown so they can be centred together by offsetting the
        /// holder.
        /// </summary>
        private Drawable holder = new Drawable();
        private Drawable background = new Drawable("UltimatesBarItem_Button");
        private OutlineText cooldownText = new OutlineText(1, 1);
        private UniformScaledGraphic icon = new UniformScaledGraphic(icon_size, icon_size);
        private AttackDef ultimateDef;

        private CrusadersGameController controller;
        private Hero hero;
        /// <summary>
        /// Optional callback set by the owner, invoked only when a cooldown finishes.
        /// </summary>
        public Action RequestRefresh;
        /// <summary>
        /// Rounded seconds from the previous check, used to detect the step from cooling to ready.
        /// </summary>
        private int lastCooldownTimeRemaining;

        private const int icon_size = 150;
        private const string cooldown_font = "Verdana12";

        public UltimatesWheelWedgeDisplay()
        {
            background.NineRect = Drawable.DefaultNineRect;
            background.Width = 157;
            background.Height = 158;

            icon.X = 3;
            icon.Y = 3;

            this.addChild(holder);
            holder.addChild(background);
            holder.addChild(icon);
        }

        bool valid
        {
            get { return ultimateDef != null; }
        }

        public void Init(CrusadersGameController controller, Hero hero, bool disable)
        {

            this.controller = controller;
            this.hero = hero;

            ultimateDef = this.hero.UltimateAttack;

            if (ultimateDef != null)
            {
                // show icon and cooldown

                icon.SetGraphicByID(ultimateDef.AttackIconId);

                // Seeded by truncating the timer, so a ready ultimate starts at 0 and does not
                // trigger a refresh on its first update.
                this.lastCooldownTimeRemaining = (int)ultimateDef.CooldownTimer;
                UpdateCooldownText();

                icon.SetSize(icon_size, icon_size, 2);
                icon.X = 3; icon.Y = 3;
            }
            else
            {
                // dont have the hero or haven't unlocked ultimate
                icon.SetGraphicByName("Icon_Question_Large");

                icon.SetSize(icon_size / 2, icon_size / 2, 2);
                icon.X = (holder.Width - icon.Height) / 2;
                icon.Y = (holder.Height - icon.Height) / 2;
            }

            // Offsets the holder by half its size so the tile is centred on this drawable's
            // origin.
            holder.X = -holder.Width / 2;
            holder.Y = -holder.Height / 2;
        }

        void UpdateCooldownText()
        {
            // Rounds up, so 2.3 seconds shows as 3 and 0.2 as 1; the value reaches 0 only when the
            // timer is at or below zero.
            int secondsRemainingRounded = (int)Math.Ceiling(ultimateDef.CooldownTimer);

            if (secondsRemainingRounded > 0)
            {
                holder.addChild(cooldownText);
                cooldownText.SetText(Utils.FormatTimeAsTimer(secondsRemainingRounded), cooldown_font, "left");
                // Centres the countdown horizontally on the background, 4 above its bottom edge.
                cooldownText.X = background.X + (background.Width - cooldownText.TextWidth) / 2;
                cooldownText.Y = background.Y + background.Height - cooldownText.TextHeight-4; 
            }
            else
            {
                holder.removeChild(cooldownText);

                // ping refresh when cooldown ready to be used again

                if (lastCooldownTimeRemaining > 0)
                {
                    Debug.Log("Ultimate Ready to use again!");

                    if (RequestRefresh != null)
                    {
                        RequestRefresh();
                    }
                }
            }

            lastCooldownTimeRemaining = secondsRemainingRounded;
        }

        public void Update(float timeElapsed)
        {
            // Tiles without an ultimate have no countdown to update.
            if (ultimateDef != null)
            {
                UpdateCooldownText();
            }
        }
    }
}
