/*
 * Draws the status overlay for one hero in a formation slot: three arc bars for attack cooldown,
 * health and temporary HP, a damage label with a drop shadow, a level-up flare, and a pulsing glow
 * when an upgrade is affordable. ActiveHeroUIAttackBars draws each bar as a tinted sprite clipped
 * by a mask whose fan-shaped mesh is rebuilt on every value change. ActiveHeroUIOverlay owns one
 * such bar set and exposes under- and over-hero layers to its caller. Init stores the hero, and
 * the Update methods read that hero and do little while it is null.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Formations;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Each bar is added right after its mask, so the two sit next to each other in the child list,
    /// and the bar shows only inside its mask's mesh.
    /// </summary>
    public class ActiveHeroUIAttackBars : Drawable
    {
        public Drawable backgound = new Drawable("HeroCircle");
        public Drawable attackBar = new Drawable("HeroCircleAttackBar");
        public Drawable healthBar = new Drawable("HeroCircleHealthBar");
        /// <summary>
        /// Uses the same art as the health bar and is told apart only by the tint set in the
        /// constructor.
        /// </summary>
        public Drawable shieldBar = new Drawable("HeroCircleHealthBar");

        public Drawable attackMask = new Drawable();
        public Drawable healthMask = new Drawable();
        public Drawable shieldMask = new Drawable();

        /// <summary>
        /// The three masks are given the values 10, 11 and 12, so each one is different.
        /// </summary>
        private static readonly int MaskOffsetStart = 10;
        /// <summary>
        /// Largest arc that one fan triangle covers, so a 180-degree bar is built from 9 triangles.
        /// </summary>
        private static readonly double SectionDegrees = 20;
        /// <summary>
        /// Added to every vertex angle, so a bar angle of 0 is placed at -134 degrees on the
        /// circle.
        /// </summary>
        private static readonly double BaseAngle = -134;

        private static readonly float Radius = 60;

        public ActiveHeroUIAttackBars()
        {
            addChild(backgound);
            
            addChild(attackMask);
            addChild(attackBar);
            attackBar.Tint = new Color(0.294f, 0.376f, 0.631f);
            addChild(healthMask);
            addChild(healthBar);
            healthBar.Tint = new Color(0.847f, 0.039f, 0.106f);
            addChild(shieldMask);
            addChild(shieldBar);
            shieldBar.Tint = new Color(0.980f, 0.608f, 0.188f);

            attackMask.SetMask(MaskOffsetStart + 0);
            healthMask.SetMask(MaskOffsetStart + 1);
            shieldMask.SetMask(MaskOffsetStart + 2);
            attackBar.SetMaskedBy(attackMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            healthBar.SetMaskedBy(healthMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            shieldBar.SetMaskedBy(shieldMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
        }

        /// <summary>
        /// Builds a triangle fan centred at the origin. For startAngle 0 and endAngle 50,
        /// numSegments is ceil(2.5) = 3. The rim points fall at 0, 20, 40 and 50 degrees (before
        /// BaseAngle), giving 5 vertices and 3 triangles. When both angles are equal, numSegments
        /// is 0 and no triangles are written, so the bar shows nothing.
        /// </summary>
        public void GenerateMaskShape(Drawable mask, double startAngle, double endAngle)
        {
            double angleDif = endAngle - startAngle;
            int numSegments = (int)Math.Ceiling(angleDif / SectionDegrees);

            mask.StartCustomMesh(numSegments + 2, numSegments);
            mask.Vertex(new Vector2(0, 0));

            for (int s = 0; s <= numSegments; ++s)
            {
                // Math.Min stops the last rim point at endAngle when the arc is not a multiple of
                // 20 degrees.
                double currAngle = BaseAngle + Math.Min(endAngle, startAngle + (s * SectionDegrees));
                mask.Vertex((float)Math.Cos(currAngle * Math.PI / 180) * Radius, (float)Math.Sin(currAngle * Math.PI / 180) * Radius);
            }

            for (int s = 0; s < numSegments; ++s)
            {
                // Vertex 0 is the centre, and s+1 and s+2 are neighbouring rim points.
                mask.Triangle(0, s + 1, s + 2);
            }

            mask.DoneCustomMesh();
        }

        public void SetAttackPercent(double percent)
        {
            // The percent is clamped to 0..1 and then scaled onto a half circle of 0 to 180
            // degrees.
            GenerateMaskShape(attackMask, 0, 180 * Math.Max(0, Math.Min(1, percent)));
        }

        public void SetHealth(double health, double maxHealth, double tempHP, double maxTempHP)
        {
            // Current temp HP is added to the denominator, so health and shield share one
            // 180-degree arc. For example, with health 50, maxHealth 100 and tempHP 25, the total
            // is 125. The health arc runs from 0 to 72 degrees, and the shield arc from 72 to
            // 180*75/125 = 108 degrees.
            double totalHealth = maxHealth + tempHP;

            double angle = 180 * Math.Max(0, Math.Min(1, health / totalHealth));

            // A zero total makes health/totalHealth NaN or infinite, and the clamp does not turn
            // NaN into 0, so both cases are overridden here.
            if (totalHealth == 0 || health == 0)
            {
                angle = 0; // hitting 0% display sometimes shows full health, force angle to 0 if it equals 0%
            }

            GenerateMaskShape(healthMask, 0, angle);

            if (tempHP > 0)
            {
                shieldBar.Visible = true;
                // The shield arc starts exactly where the health arc ends.
                GenerateMaskShape(shieldMask, angle, 180 * Math.Max(0, Math.Min(1, (health + tempHP) / totalHealth)));
            }
            else
            {
                shieldBar.Visible = false;
            }
        }
    }

    public class ActiveHeroUIOverlay
    {
        private ActiveHeroUIAttackBars attackBars = new ActiveHeroUIAttackBars();
        private Drawable underHeroContainer = new Drawable();
        private Drawable overHeroContainer = new Drawable();
        private Drawable dpsText = new Drawable();
        private Drawable dpsShadow = new Drawable();
        private Drawable levelUpFlareBack = new Drawable("Effect_LevelUpBack");
        private Drawable levelUpFlareFront = new Drawable("Effect_LevelUpFront");
        private Drawable upgradeFlare = new Drawable("LevelUpFlareGlow");

        private FormationBubbleCircleStack bubbleStack = new FormationBubbleCircleStack();
        private SimpleTween upgradeFlareAnim = new SimpleTween();
        
        private FormationSlot parentSlot;
        protected Hero hero;
        /// <summary>
        /// Level seen at the last Init or UpdateDPS call. When it differs from the hero's level,
        /// UpdateDPS plays the level-up flare once and stores the new level.
        /// </summary>
        private int heroLevel;
        private ActiveCampaignData activeCampaign;
        /// <summary>
        /// Written by UpdateHeroUpgradeGlow and read by UpdateUpgradeFlare, which checks it against
        /// the gold passed in.
        /// </summary>
        private UpgradeDef nextAvailableUpdate;
        

        public ActiveHeroUIOverlay(ActiveCampaignData activeCampaign, FormationSlot parentSlot)
        {
            this.activeCampaign = activeCampaign;
            this.parentSlot = parentSlot;

            overHeroContainer.SetGameObjectName("HeroUI_OverLayer");
            underHeroContainer.SetGameObjectName("HeroUI_UnderLayer");

            // On console the damage label is never attached, but UpdateDPS still sets its text.
            if (!GameSettings.IsConsole)
            {
                overHeroContainer.addChild(dpsShadow);
                overHeroContainer.addChild(dpsText);
            }
            
            levelUpFlareBack.Y = 30;
            levelUpFlareFront.Y = 30;
            // Placed at index 0, ahead of the damage label. It starts at alpha 0 so it stays
            // unseen until DoUpgradeFlare runs.
            overHeroContainer.addChildAt(upgradeFlare, 0);
            upgradeFlare.Alpha = 0;
            upgradeFlare.MouseEnabled = false;
            upgradeFlare.X = 5;
            upgradeFlare.Y = 10;

            overHeroContainer.MouseEnabled = false;
            overHeroContainer.MouseChildren = false;

            underHeroContainer.MouseEnabled = false;
            attackBars.MouseEnabled = false;
            attackBars.MouseChildren = false;

            // Rebuilds the damage text when the number-format option changes.
            UserOptions.OnForceScientificChanged += (b) => { UpdateDPS(); };
        }

        public Drawable UnderLayer
        {
            get { return underHeroContainer; }
        }

        public Drawable OverLayer
        {
            get { return overHeroContainer; }
        }

        public FormationBubbleCircleStack BubbleStack
        {
            get { return bubbleStack; }
        }

        /// <summary>
        /// The level is stored before UpdateDPS runs, so the hero's starting level does not trigger
        /// a flare.
        /// </summary>
        public void Init(Hero hero, double gold = 0.0)
        {
            this.hero = hero;

            if (hero != null)
            {
                heroLevel = hero.Level;
            }

            UpdateHealth();
            UpdateTempHP();
            UpdateDPS();
            UpdateAttackTime();

            // Null heroes and both escort types get no cooldown or health ring and no bubble
            // stack. All other heroes have them attached again, so calling Init again with a new
            // hero can switch between the two.
            if (hero == null || hero.Type == Hero.HeroType.InvincibleEscort || hero.Type == Hero.HeroType.Escort)
            {
                underHeroContainer.removeChild(attackBars);
                if (!GameSettings.IsConsole)
                {
                    underHeroContainer.removeChild(bubbleStack);
                }
            }
            else
            {
                underHeroContainer.addChild(attackBars);
                if (!GameSettings.IsConsole)
                {
                    underHeroContainer.addChild(bubbleStack);
                }
            }

            UpdateHeroUpgradeGlow(gold);
        }

        /// <summary>
        /// Hero escorts get an empty label. Click-damage heroes use the localized template with
        /// $(amount) filled in. DPS heroes show their base attack damage plus " DMG". Any other
        /// damage type leaves dpsString null, which clears the label.
        /// </summary>
        public void UpdateDPS()
        {
            String dpsString = null;

            if (hero != null)
            {
                if (hero.IsEscort)
                {
                    dpsString = String.Empty;
                }
                else
                {
                    if ((int)hero.Def.HeroDamage == (int)HeroDef.DamageType.CLK)
                    {
                        string perClickAbbreviation = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_clk");
                        perClickAbbreviation = perClickAbbreviation.Replace("$(amount)", Utils.FormatBigNumber(hero.ClickDamage));
                        dpsString = perClickAbbreviation;
                    }
                    if (hero.Def.HeroDamage == HeroDef.DamageType.DPS)
                    {
                        dpsString = Utils.FormatBigNumber(hero.AttackDamage(hero.BaseAttack)) + " DMG";
                    }

                    if (heroLevel != hero.Level)
                    {
                        heroLevel = hero.Level;
                        DoLevelUpFlare();
                    }
                }
            }

            if (dpsString != null)
            {
                dpsText.SetText(dpsString, "Tiamat19");
                dpsShadow.SetText(dpsString, "Tiamat19");
                dpsShadow.Tint = Color.black;
            }
            else
            {
                dpsText.SetText(String.Empty, "Tiamat19");
                dpsShadow.SetText(String.Empty, "Tiamat19");
            }

            // The label is centred horizontally on the layer's origin. The shadow is offset by one
            // unit on each axis and was added before the text, so the text sits on top.
            dpsText.X = -dpsText.TextWidth / 2;
            dpsText.Y = -5;
            dpsShadow.X = dpsText.X + 1;
            dpsShadow.Y = dpsText.Y + 1;
        }

        /// <summary>
        /// Picks the first upgrade, in AvailableUpgrades order, that meets its level requirement,
        /// is not yet bought and is not a world-reset upgrade.
        /// </summary>
        public void UpdateHeroUpgradeGlow(double gold)
        {
            if (hero != null)
            {
                foreach (UpgradeDef upgrade in hero.AvailableUpgrades)
                {
                    if (upgrade.MeetsRequiredLevel(activeCampaign) && !upgrade.IsPurchased && !upgrade.IsWorldReset)
                    {
                        nextAvailableUpdate = upgrade;
                        break;
                    }
                }
            }
            else
            {
                nextAvailableUpdate = null;
            }
        }

        /// <summary>
        /// The tween is started only when doGlow turns true and stopped only when it turns false,
        /// so repeated calls do not restart the pulse.
        /// </summary>
        public void UpdateUpgradeFlare(double gold)
        {
            if (hero == null)
            {
                if (upgradeFlareAnim.Active)
                {
                    StopUpgradeFlare();
                }
                return;
            }

            bool doGlow = false;

            if (nextAvailableUpdate != null && 
                gold >= nextAvailableUpdate.GetFinalCost(activeCampaign) && 
                nextAvailableUpdate.MeetsRequiredLevel(activeCampaign) &&
                !nextAvailableUpdate.IsPurchased)
            {
                doGlow = true;
            }

            if (doGlow && !upgradeFlareAnim.Active)
            {
                DoUpgradeFlare();
            }
            else if (!doGlow && upgradeFlareAnim.Active)
            {
                StopUpgradeFlare();
            }
        }

        /// <summary>
        /// UpdateHealth and UpdateTempHP run the same check and both redraw the full health and
        /// shield arcs, because the two values share one denominator.
        /// </summary>
        public void UpdateHealth()
        {
            if (hero == null || hero.Type == Hero.HeroType.InvincibleEscort)
            {
                return;
            }

            UpdateHealthBars();
        }

        public void UpdateTempHP()
        {
            if (hero == null || hero.Type == Hero.HeroType.InvincibleEscort)
            {
                return;
            }

            UpdateHealthBars();
        }

        private void UpdateHealthBars()
        {
            if (hero == null)
            {
                return;
            }

            attackBars.SetHealth(hero.Health, hero.MaxHealth, hero.TemporaryHP, hero.MaxTemporaryHP);
        }

	    /// <summary>
	    /// Uses the base attack's cooldown fraction, and shows an empty bar when there is no base
	    /// attack.
	    /// </summary>
	    public void UpdateAttackTime()
        {
            if (hero == null || hero.Type == Hero.HeroType.InvincibleEscort || hero.Type == Hero.HeroType.Escort)
            {
                HideAttackBar();
                return;
            }

            attackBars.SetAttackPercent(hero.BaseAttack == null ? 0 : hero.BaseAttack.CooldownPercent);
        }

        public void HideAttackBar()
        {
            underHeroContainer.removeChild(attackBars);
            underHeroContainer.removeChild(bubbleStack);
        }

        /// <summary>
        /// The back flare goes just below the top child of the under layer, and the front flare
        /// goes to the bottom of the over layer, so the hero art sits between them. Each flare
        /// plays once and removes itself in its completion callback.
        /// </summary>
        public void DoLevelUpFlare()
        {
            underHeroContainer.addChildAt(levelUpFlareBack, underHeroContainer.NumChildren - 1);
            levelUpFlareBack.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            levelUpFlareBack.StopAtEnd = true;
            levelUpFlareBack.AnimationCompleted = LevelUpFlareBackComplete;

            overHeroContainer.addChildAt(levelUpFlareFront, 0);
            levelUpFlareFront.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            levelUpFlareFront.StopAtEnd = true;
            levelUpFlareFront.AnimationCompleted = LevelUpFlareFrontComplete;
        }

        private void LevelUpFlareBackComplete(Drawable flare)
        {
            underHeroContainer.removeChild(levelUpFlareBack);
        }

        private void LevelUpFlareFrontComplete(Drawable flare)
        {
            overHeroContainer.removeChild(levelUpFlareFront);
        }

        public void DoUpgradeFlare()
        {
            upgradeFlareAnim.Loop = true;
            // Tweens v linearly from 0 to 2π with duration 1.5 and loops. The alpha follows
            // sin(v), peaking at 1 when v is π/2.
            upgradeFlareAnim.Init((float v) =>
                {
                    upgradeFlare.Alpha = (float)Math.Sin(v);
                },
                SimpleTween.EaseLinear, 0, (float)(Math.PI * 2), 1.5f);
        }

        /// <summary>
        /// Alpha is reset as well, so the glow vanishes at once instead of freezing mid-pulse.
        /// </summary>
        public void StopUpgradeFlare()
        {
                upgradeFlare.Alpha = 0;
                upgradeFlareAnim.Stop();
        }
    }
}
