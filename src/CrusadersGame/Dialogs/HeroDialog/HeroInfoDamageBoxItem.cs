/*
 * Draws a card for one hero attack: a locked placeholder when there is no attack, and otherwise
 * damage-type icons, the attack name, a damage and cooldown line, and a description. Init fills or
 * detaches the children and then calls Layout, which places them. SetNumDamageTypes picks the
 * background frame from the icon count. Layout reads that frame index back through GetSequence to
 * indent the name and stats past the icon column. A size passed to Layout is remembered, so later
 * Layout(-1, -1) calls reuse it.
 */
using UnityGameEngine.Display;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroInfoDamageBoxItem : Drawable
	{
		/// <summary>
		/// Default card size, used by Layout until a positive size has been stored.
		/// </summary>
		public static int ItemWidth { get { return 165; } }
		public static int ItemHeight = 150;

		/// <summary>
		/// Icons sit at x 10, with the first at y 12 and each next one 30 lower, so a third icon
		/// lands at y 72.
		/// </summary>
		public static float DamageIconX = 10;
		public static float DamageIconStartY = 12;
		public static float DamageIconOffsetY = 30;

		protected Drawable background = new Drawable("HeroAttackDetailsContainer");
		
		Drawable containerNameText = new Drawable();
		protected Drawable attackName = new Drawable();
		protected Drawable descriptionText = new Drawable();
		protected Drawable statsText = new Drawable();

		Drawable lockedIcon = new Drawable("Icon_BigLock");

		string containerFont = "Tiamat10";
		public int maxAttackHeight = 20;
		public int maxStatsHeight = 48;
		public int maxDescHeight = 60;

		/// <summary>
		/// Candidate fonts, handed with the matching max height to SetText and ScaleTextToFit.
		/// </summary>
		public string[] attackFonts = new string[] { "Tiamat18", "Tiamat16", "Tiamat14" };
		public string[] descriptionFonts = new string[] { "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
		public string[] statsFonts = new string[] { "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };

		/// <summary>
		/// Pool of icon drawables that grows as needed and is reused across Init calls; Init
		/// detaches every pooled icon before re-adding only the ones it fills.
		/// </summary>
		protected List<Drawable> damageIcons = new List<Drawable>();
		/// <summary>
		/// -1 means no size has been given to Layout yet.
		/// </summary>
		protected int futureWidth = -1;
		protected int futureHeight = -1;

		public HeroInfoDamageBoxItem()
		{
			addChild(background);
			addChild(containerNameText);

			attackName.Tint = Color.red;
			statsText.Tint = new Color(255 / 255.0f, 206 / 255.0f, 0 / 255.0f);
			containerNameText.Tint = new Color(176 / 255.0f, 181 / 255.0f, 183 / 255.0f);
			descriptionText.Tint = new Color(176 / 255.0f, 181 / 255.0f, 183 / 255.0f);
			

			Layout(-1, -1);
		}

		public void Init(Hero hero, AttackDef attackDef, string containerName)
		{
			containerNameText.SetText(containerName, containerFont, "center", 1);

			// Detaching every pooled icon first keeps a previous attack's extra icons from staying
			// on screen.
			foreach (Drawable damageIcon in damageIcons)
			{
				damageIcon.RemoveFromParent();
			}

			if (attackDef == null)
			{
				SetNumDamageTypes(0);

				attackName.RemoveFromParent();
				statsText.RemoveFromParent();
				descriptionText.RemoveFromParent();
				addChild(lockedIcon);
				Layout(-1, -1);
				return;
			}

			// The set merges damage types over the whole chain of attacks. For example, an attack
			// with {fire} chained to one with {fire, ice} gives two icons, not three.
			HashSet<string> allDamageTypes = new HashSet<string>(attackDef.DamageTypes);

			AttackDef nextAttackDef = attackDef.ChainedAttackDef;
			while (nextAttackDef != null)
			{
				allDamageTypes.AddRange(nextAttackDef.DamageTypes);
				nextAttackDef = nextAttackDef.ChainedAttackDef;
			}

			// The frame count is clamped to 3, but every type in the set still gets its own icon.
			SetNumDamageTypes(allDamageTypes.Count);

			int index = 0;
			float iconY = DamageIconStartY;
			// Types are sorted so the icon order does not depend on HashSet enumeration order.
			foreach (string damageType in allDamageTypes.OrderBy(s => s))
			{
				if (index >= damageIcons.Count)
				{
					damageIcons.Add(new Drawable());
				}
				Drawable damageIcon = damageIcons[index];
				
				damageIcon.LoadFromGraphicName("Icon_DamageType_" + Utils.ToCamelCase(damageType), -1, -1);
				addChild(damageIcon);
				damageIcon.X = DamageIconX;
				damageIcon.Y = iconY;
				iconY += DamageIconOffsetY;
				index++;
			}

			addChild(attackName);
			addChild(statsText);
			addChild(descriptionText);
			lockedIcon.RemoveFromParent();

			attackName.SetText(attackDef.Name.ToUpper(), maxAttackHeight, attackFonts, "center", 1);
            string damage = string.Empty;
            string damageName = string.Empty;
            // The damage part is shown unless the animation data has no_damage_display set to
            // true; a missing key counts as shown.
            if (!attackDef.AnimationInfo.AllData.ContainsKey("no_damage_display") ||
                !SafeRead.Bool(attackDef.AnimationInfo.AllData, "no_damage_display"))
            {
                damageName = " Damage";
                string dmgString = "{0}";
                // Each attack's damage is computed on its own, as if fielded and against a single
                // target. Chained attacks are appended with "+", so damages A and B read "A+B
                // Damage".
                damage = string.Format(dmgString,
                    hero.AttackDamage(attackDef, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget,
                        Hero.ChainedAttacksMode.ThisAttackOnly).FormatBigNumber(true));

                AttackDef nextDamageAttackDef = attackDef.ChainedAttackDef;
                while (nextDamageAttackDef != null)
                {
                    damage += "+" +
                              string.Format(dmgString,
                                  hero.AttackDamage(nextDamageAttackDef, Hero.FieldedMode.ForceAsIfFielded,
                                      Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly)
                                      .FormatBigNumber(true));
                    nextDamageAttackDef = nextDamageAttackDef.ChainedAttackDef;
                }
            }

            // The second line shows the cooldown with up to two decimals, so 2.5 gives "2.5s
            // Cooldown" and 3 gives "3s Cooldown". When damage is hidden, the first line is empty.
            string statsString = damage + damageName + "\n" + string.Format("{0:0.##}s Cooldown", attackDef.CooldownTime);
			statsText.SetText(statsString, maxStatsHeight, statsFonts, "center", 1);

			// Shorten to Dmg when the stats don't fit
			if (statsText.NumTextLines > 2)
			{
				// Only shortened when damage is shown, so a hidden damage line stays empty.
				if (damageName == " Damage")
					damageName = " Dmg";

                statsString = damage + damageName + "\n" + string.Format("{0:0.##}s Cooldown", attackDef.CooldownTime);
                statsText.SetText(statsString, maxStatsHeight, statsFonts, "center", 1);
			}

			string description = attackDef.Description;
			
			descriptionText.SetText(description, maxDescHeight, descriptionFonts, "center", 1);

			Layout(-1, -1);
		}

		public void SetNumDamageTypes(int count)
		{
			// Clamps the count to 0..3, so 5 becomes 3 and -1 becomes 0.
			count = System.Math.Max(0, System.Math.Min(count, 3));

			// The frame index equals the clamped count; Layout uses it to decide whether icons are
			// present.
			background.SetSequence(count);

			switch (count)
			{
				case 0:
					background.NineRect = DefaultNineRect;
					break;
				case 1:
					background.NineRect = DefaultNineRect;
					break;
				// Two and three icons use their own nine-slice rectangles instead of the default.
				case 2:
					background.NineRect = new Rect(0.4f, 0.6f, 0.6f, 0.65f);
					break;
				case 3:
					background.NineRect = new Rect(0.4f, 0.65f, 0.6f, 0.75f);
					break;
				default:
					break;

			}
		}

		public virtual void Layout(int width, int height)
		{
			// Without a size, use the stored one; otherwise store the new size
			if (width == -1 && height == -1)
			{
				width = futureWidth > 0 ? futureWidth : ItemWidth;
				height = futureHeight > 0 ? futureHeight : ItemHeight;
			}
			else
			{
				futureWidth = width;
				futureHeight = height;
			}

			background.Width = width;
			background.Height = height;

			// The name and stats are indented 14 px whenever icons are present, but the
			// description is not, so it gets the full width. With a width of 165, the name area is
			// 165-12-14 = 139 with icons and 153 without.
			int iconsOffset = background.GetSequence() > 0 ? 14 : 0;
			int offsetX = 6;

			containerNameText.TextAreaWidth = width - offsetX * 2 - iconsOffset;

			attackName.TextAreaWidth = containerNameText.TextAreaWidth;
			statsText.TextAreaWidth = containerNameText.TextAreaWidth;
			descriptionText.TextAreaWidth = width - offsetX * 2;

			// Setting the same text again makes it rewrap to the new area width.
			containerNameText.SetText(containerNameText.GetText(), containerNameText.GetFont(), "center", 1);
			attackName.ScaleTextToFit(maxAttackHeight, attackFonts);
			descriptionText.ScaleTextToFit(maxDescHeight, descriptionFonts);
			statsText.ScaleTextToFit(maxStatsHeight, statsFonts);


			containerNameText.X = offsetX + iconsOffset;
			containerNameText.Y = 0;

			
		
			attackName.X = offsetX + iconsOffset;
			attackName.Y = 15;

			statsText.X = offsetX + iconsOffset;
			statsText.Y = attackName.Y + attackName.TextHeight + 4;
			
			descriptionText.X = offsetX;
			// Centers the description in the space below the stats, then raises it 5 px. For a
			// height of 150, a stats bottom of 60 and a description height of 40: 60 + (90-40)/2 -
			// 5 = 80.
			descriptionText.Y = statsText.Y + statsText.TextHeight + ((height - (statsText.Y + statsText.TextHeight)) - descriptionText.TextHeight)/ 2 - 5;

			// The lock icon is centered on the background.
			lockedIcon.X = (background.Width - lockedIcon.Width) / 2;
			lockedIcon.Y = (background.Height - lockedIcon.Height) / 2;
		}


	}
}
