/*
 * Center panel of the ultimates wheel, showing a hero's ultimate name, an owner line, a
 * description, damage and cooldown, plus an A Use button only when the ultimate is ready. Init
 * sizes every text area from the wheel radius, then writes either the ultimate's texts or locked
 * placeholder texts. Both paths end in Layout, which stacks title and owner line down from the
 * top, the button, cooldown and damage up from the bottom, and scales the description into the gap
 * between them.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
   public class UltimatesWheelCenterDisplay : Drawable
   {
        private string titleText;
        private string heroDescText;
        private string descText;
        private string damageText;
        private string cooldownText;

        private const string title_font = "Tiamat36";
        private const string heroDesc_font = "Tiamat22";
        private const string desc_font = "Tiamat20";
        private const string damage_font = "Tiamat20";
        private const string cooldown_font = "Tiamat20";

        /// <summary>
        /// Created once and added as children in the constructor, then rewritten on each Init.
        /// </summary>
        private DropShadowText title = new DropShadowText(1, Color.red);
        private DropShadowText heroDesc = new DropShadowText(1, new Color(0.8f, 0.8f, 0.8f));
        private DropShadowText desc = new DropShadowText(1, Color.yellow);
        private DropShadowText damage = new DropShadowText(1, new Color(0.7f, 0.7f, 0.7f));
        private DropShadowText cooldown = new DropShadowText(1, new Color(0.7f, 0.7f, 0.7f));

        private ConsoleButton contextButtonA = new ConsoleButton();

        private Hero hero;
        private AttackDef ultimateDef;
        private int radius;

        public UltimatesWheelCenterDisplay()
        {

            // Starts every text as empty so none is null before the first Init.
            titleText = heroDescText = descText = damageText = cooldownText = string.Empty;

            contextButtonA.Init(new ConsoleButtonData(GamepadButton.A, "$Use", "Tiamat26", 48));

            this.addChild(title);
            this.addChild(heroDesc);
            this.addChild(desc);
            this.addChild(damage);
            this.addChild(cooldown);
            this.addChild(contextButtonA);
		}

        public void Init(Hero hero, bool disable, int radius)
        {
            this.hero = hero;
            ultimateDef = hero.UltimateAttack;

            // adjust the center graphics to fit the radius;
            this.radius = radius;
            // radius times √2 is the side of the square inscribed in the circle, so texts stay
            // inside it; radius 150 gives 212, and desc gets 242.
            int gap = (int)(radius * Mathf.Sqrt(2));

            title.TextAreaWidth = gap;
            heroDesc.TextAreaWidth = gap;
            desc.TextAreaWidth = gap + 30;
            damage.TextAreaWidth = gap;
            cooldown.TextAreaWidth = gap;

            // Shifting each text left by half its width centres it on this drawable's origin.
            title.X = -title.TextAreaWidth / 2f;
            heroDesc.X = -heroDesc.TextAreaWidth / 2f;
            desc.X = -desc.TextAreaWidth / 2f;
            damage.X = -damage.TextAreaWidth / 2f;
            cooldown.X = -cooldown.TextAreaWidth / 2f;  

            // update graphic

            this.removeChild(contextButtonA);

            if (hero.UltimateAttack != null)
            {
                UpdateTextsForUltimate();

                // only the ready ultimates give player an option to use it right away

                if (hero.UltimateAttack.Ready)
                {
                    this.addChild(contextButtonA);
                }

            }
            else
            {
                // is it locked or just empty?

                UpdateTextsDefault();
            }

        }

        /// <summary>
        /// With no ultimate, title and cooldown are blanked and the damage line reads Locked.
        /// </summary>
        void UpdateTextsDefault()
        {
            title.SetText(string.Empty, title_font, "center", 0.9f);
            cooldown.SetText(string.Empty, cooldown_font, "center", 1f);
            heroDesc.SetText(hero.Def.Name + "'s Ultimate Attack", title_font, "center", 0.9f);
            desc.SetText("Level up " + hero.Def.Name + " to unlock their ultimate attack!", desc_font, "center", 1f);
            damage.SetText("Locked",desc_font, "center", 1f);

            Layout();
        }

        void UpdateTextsForUltimate()
        {
            this.titleText = ultimateDef.Name;
            this.heroDescText = hero.Def.Name + "'s Ultimate Attack";
            this.descText = ultimateDef.Description;

            string damageAmountStr = string.Empty;
            string damageStr = string.Empty;

            // Damage is shown unless AnimationInfo has no_damage_display set to true.
            bool hasDamage = !ultimateDef.AnimationInfo.AllData.ContainsKey("no_damage_display") ||
                !SafeRead.Bool(ultimateDef.AnimationInfo.AllData, "no_damage_display");

            if (hasDamage)
            {
                damageStr = " Damage";

                string format = "{0}";

                // The first amount is the main attack alone; each chained attack appends "+amount"
                // and shortens the label, so no chain gives "A Damage" and one chain gives "A+B
                // Dmg".
                damageAmountStr = ( string.Format(format, 
                                                    Utils.FormatBigNumber(hero.AttackDamage(ultimateDef, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly), true)) 
                                                );

                for (var nextUltimateDef = ultimateDef.ChainedAttackDef; nextUltimateDef != null; nextUltimateDef = nextUltimateDef.ChainedAttackDef)
                {
                    damageStr = " Dmg";


                    damageAmountStr += "+" + (string.Format(format,
                                                        Utils.FormatBigNumber(hero.AttackDamage(nextUltimateDef, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly), true))
                                                    );

                }

                double totalDamageFromChainAtks = hero.AttackDamage(ultimateDef, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.IncludeChainedAttacks);
            }

            this.damageText = damageAmountStr + damageStr;
            // Up to two decimals are shown, so 12.5 becomes "12.5s Cooldown" and 10 becomes "10s
            // Cooldown".
            this.cooldownText = string.Format("{0:0.##}s Cooldown", ultimateDef.CooldownTime);

            this.title.SetText(titleText, title_font, "center", 0.9f);
            this.heroDesc.SetText(heroDescText, heroDesc_font, "center", 0.9f);
            this.damage.SetText(damageText, damage_font, "center", 1f);
            this.cooldown.SetText(cooldownText, cooldown_font, "center", 1f);
            this.desc.SetText(descText, desc_font, "center", 1f);

            Layout();
        }


        /// <summary>
        /// Coordinates are relative to the wheel center, with -radius at the top edge and radius at
        /// the bottom.
        /// </summary>
        private void Layout()
        {
            title.Y = -radius + 45;

            heroDesc.Y = title.Y + title.TextHeight;

            contextButtonA.X = -contextButtonA.Width / 2;
            // The button's bottom sits 30 above the bottom edge; cooldown goes 10 above the button
            // and damage directly above cooldown.
            contextButtonA.Y = radius - contextButtonA.Height- 30;
                
            cooldown.Y = contextButtonA.Y - cooldown.TextHeight-10;
            damage.Y = cooldown.Y - damage.TextHeight;

            float descStartY = heroDesc.Y + heroDesc.TextHeight;
            // While descStartY is negative, this is the space between the owner line and damage
            // minus 12; e.g. descStartY -80 and damage.Y 40 give 108.
            float descHeight = Math.Abs(descStartY) + damage.Y - 12f;

            desc.ScaleTextToFit(descHeight, UIConstants.TiamatFont.GetTiamatFonts());
            // Centres the scaled description inside that space, then lowers it by 6.
            desc.Y = descStartY + (descHeight - desc.TextHeight) / 2 + 6 ;
        }

    }
}
