/*
 * Lays out a multi-section tooltip from a ToolTipData by stacking text fields, icons and an
 * optional progress bar from top to bottom. Init takes the data's optional fields in a fixed
 * order. For each one that is non-null, it places a pooled text drawable at the running
 * contentHeight, advances contentHeight by the text height plus paddingY, and widens toolTipWidth
 * to the widest text so far. After every section, Init sets the height floor, can realign every
 * field to the final width, applies FixedBoxWidth, and repositions the gem icon and progress bar
 * against that width. Each Init starts with ClearContentList, which returns the previous layout's
 * pooled drawables. InitWithFont only stores padding, fonts and spacing on fields before
 * delegating to Init, so those settings persist into later plain Init calls.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using static CrusadersGame.GameUtils.UIConstants;

namespace CrusadersGame.GameScreen.UIComponents
{
    class ColoredToolTip : Drawable
    {
        /// <summary>
        /// Starting width when the data has no MinWidth; every section can only widen it through
        /// Math.Max, never narrow it.
        /// </summary>
        private const int toolTipDefaultSize = 61;
        /// <summary>
        /// Default text-area width for new fields; newTextField ignores it whenever FixedBoxWidth
        /// is set.
        /// </summary>
        private const int POPUP_TEXT_WIDTH = 280;
        private const int ACHIEVEMENT_PROGRESS_BAR_HEIGHT = 20;
        /// <summary>
        /// Minimum tooltip height used when the data gives no MinHeight.
        /// </summary>
        private const int TOOL_TIP_HEADER_HEIGHT = 50;

        /// <summary>
        /// Read by newTextField for FixedBoxWidth, so Init must assign it before creating any
        /// field.
        /// </summary>
        ToolTipData currData;

        /// <summary>
        /// Every pooled text and icon drawable added during the current layout, in creation order.
        /// ClearContentList returns them to their pools, and the alignment pass at the end of Init
        /// walks them. The gem icon, coin icon and progress bar are not in this list and are
        /// detached one by one instead.
        /// </summary>
        List<Drawable> contentList = new List<Drawable>();

        float toolTipWidth = toolTipDefaultSize;
        float toolTipHeight;

        /// <summary>
        /// Long-lived children rather than pooled ones; Init removes each of them and re-adds it
        /// only when its section is present.
        /// </summary>
        Drawable gemIcon = new UniformScaledGraphic("GemIcon", 20, 20);
        Drawable goldCoinIcon = new Drawable("Icon_General_GoldBG");
        ProgressBar achievementProgressBar = new ProgressBar("QuestBar_QuestProgressBorder", "QuestBar_QuestProgressBar");

        float idolIconScale = 1.0f;

        /// <summary>
        /// Layout defaults. InitWithFont overwrites them, and the new values stay in force for
        /// later plain Init calls.
        /// </summary>
        int paddingY = 8;
        string mainFont = "Verdana11";
        string subFont = "Verdana9";

        // pooling
        ObjectPool<UnityGameEngine.Display.Drawable> textPool = new ObjectPool<UnityGameEngine.Display.Drawable>();
        ObjectPool<UnityGameEngine.Display.UniformScaledGraphic> iconPool = new ObjectPool<UnityGameEngine.Display.UniformScaledGraphic>();

        /// <summary>
        /// When true, the plain name branch is used, and the gap after the current/next-level
        /// labels shrinks by 10 px. The field starts false, but InitWithFont defaults the parameter
        /// to true.
        /// </summary>
        private bool reduceSpacing = false;

        public ColoredToolTip()
        {
        }

        /// <summary>
        /// Valid only after Init; it reflects FixedBoxWidth when that is set.
        /// </summary>
        public float ToolTipWidth
        {
            get
            {
                return toolTipWidth;
            }
        }

        /// <summary>
        /// Set at the end of Init to at least MinHeight or TOOL_TIP_HEADER_HEIGHT.
        /// </summary>
        public float ToolTipHeight
        {
            get
            {
                return toolTipHeight;
            }
        }

        // Run through data and layout fields

        public void InitWithFont(ToolTipData data, int padding = 8, string mainFont = "Verdana11", string subFont = "Verdana9",
            float idolIconScale = 1.0f, string textAlignment = null, bool reduceSpacing = true)
        {
            // Stored on the instance rather than passed through, because Init and newTextField
            // read these fields.
            this.reduceSpacing = reduceSpacing;
            this.paddingY = padding;
            this.mainFont = mainFont;
            this.subFont = subFont;
            this.idolIconScale = idolIconScale;

            Init(data, textAlignment);
        }

        /// <summary>
        /// Rebuilds the whole layout for data; textAlignment, when non-null, triggers a final pass
        /// that realigns every field to the finished width.
        /// </summary>
        public void Init(ToolTipData data, string textAlignment = null)
        {
            currData = data;

            // Must run before any new field is created; otherwise the previous layout's drawables
            // would stay attached and remain in contentList.
            ClearContentList();

            toolTipWidth = data.MinWidth ?? toolTipDefaultSize;

            float contentHeight = 0f;

            // The "Next Upgrade:" header needs both UnlockLevel and UnlockLevelMet. The same pair
            // later produces the unlock-level line, so the header always comes with it. It uses a
            // fixed Verdana9 font rather than subFont.
            if (data.UnlockLevel != null)
            {
                if (data.UnlockLevelMet != null)
                {
                    Drawable levelText = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                    levelText.SetText("Next Upgrade:", "Verdana9", "left");

                    contentHeight += levelText.TextHeight + paddingY;

                    toolTipWidth = Math.Max(levelText.TextWidth, toolTipWidth);
                }
            }

            // Exactly one of the two name branches runs. This one tints by rarity, or white when
            // there is no rarity.
            if (data.Name != null && !reduceSpacing)
            {
                Drawable name = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                name.SetText(data.Name, "Tiamat14", "left");
                if (data.ItemRarity != null)
                {
                    name.Tint = RarityColors.GetRarityColor(data.ItemRarity.Value);
                }

                else
                {
                    name.SetTint(Color.white);
                }

                contentHeight += name.TextHeight + paddingY;

                toolTipWidth = Math.Max(name.TextWidth, toolTipWidth);
            }
            // The reduced-spacing name keeps the white tint from newTextField and never applies
            // the rarity color.
            if (data.Name != null && reduceSpacing)
            {
                Drawable name = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                name.SetText(data.Name, "Tiamat14", "left");
                if (GameSettings.IsConsole) {
                    // Re-setting the same text in the larger font before reading TextHeight makes
                    // the row height match what the console shows.
                    name.SetText(name.GetText(), "Tiamat20", "left");
                }

                contentHeight += name.TextHeight + paddingY;

                toolTipWidth = Math.Max(name.TextWidth, toolTipWidth);
            }


            if (data.Specialization != null)
            {
                Drawable specialization = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                specialization.SetText("Specialization Choice:", "Tiamat16", "left");

                contentHeight += specialization.TextHeight + paddingY;

                toolTipWidth = Math.Max(specialization.TextWidth, toolTipWidth);
            }

            // The rarity line shows the enum's ToString value, tinted with the same rarity color.
            if (data.ItemRarity != null)
            {
                Drawable rarity = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                rarity.SetText(data.ItemRarity.ToString(), mainFont, "left");
                rarity.Tint = RarityColors.GetRarityColor(data.ItemRarity.Value);

                contentHeight += rarity.TextHeight + paddingY;

                toolTipWidth = Math.Max(rarity.TextWidth, toolTipWidth);
            }

            // Detached on every Init, so the bar appears only when both UserAmount and
            // RequiredAmount are present in this data.
            removeChild(achievementProgressBar);

            if (data.UserAmount != null)
            {
                if (data.RequiredAmount != null)
                {
                    this.addChild(achievementProgressBar);
                    achievementProgressBar.X = 0;
                    // Starts one pixel above the running height, tucking the bar under the
                    // previous line.
                    achievementProgressBar.Y = contentHeight - 1;
                    achievementProgressBar.Init(0.2f, 0.6f, 0.5f);
                    achievementProgressBar.Layout((int)this.toolTipWidth, ACHIEVEMENT_PROGRESS_BAR_HEIGHT);
                    // The fill is inset 3 px on each side. For a width of 280, the inner rect is
                    // (3, 3, 274, 13).
                    achievementProgressBar.SetProgressBarMaxSize(new Rect(3, 3, (int)this.toolTipWidth - 6, ACHIEVEMENT_PROGRESS_BAR_HEIGHT - 7));
                    achievementProgressBar.UpdateBar((float)data.UserAmount, (int)data.RequiredAmount, false);

                    contentHeight += ACHIEVEMENT_PROGRESS_BAR_HEIGHT + paddingY;

                    // Width is the bar's width after Layout to the current tooltip width.
                    toolTipWidth = Math.Max(achievementProgressBar.Width, toolTipWidth);
                }
            }

            removeChild(goldCoinIcon);

            if (data.Cost != null)
            {
                Drawable cost = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                cost.SetText("Cost " + Utils.FormatBigNumber((int)data.Cost, false), mainFont, "left");

                // Yellow only when CostMet is true; red when it is false or null.
                cost.Tint = (data.CostMet != null && (bool)data.CostMet) ? Color.yellow : Color.red;

                addChild(goldCoinIcon);

                // The coin sits 5 px to the right of the measured text.
                goldCoinIcon.X = cost.TextWidth + 5;
                goldCoinIcon.Y = contentHeight + 1;

                contentHeight += cost.TextHeight + paddingY;

                toolTipWidth = Math.Max(cost.TextWidth, toolTipWidth);
            }

            removeChild(gemIcon);
            // Keeps the gem cost field so the icon can be moved again once the final width and
            // alignment are known.
            Drawable costDrawn = null;

            if (data.GemCost != null)
            {
                Drawable gemCost = newTextField(contentHeight, POPUP_TEXT_WIDTH);
                costDrawn = gemCost;

                gemCost.SetText("Cost " + Utils.FormatBigNumber((int)data.GemCost, false), mainFont, "left");

                gemCost.Tint = (data.CostMet != null && (bool)data.CostMet) ? Color.yellow : Color.red;

                addChild(gemIcon);
                // First guess: the left edge of centered text minus 5. For a 280 area and 80 px
                // text, that is 140 - 40 - 5 = 95. It is overwritten near the end with a 30 px
                // offset.
                gemIcon.X = gemCost.TextAreaWidth / 2 - gemCost.TextWidth / 2 - 5;
                gemIcon.Y = contentHeight + 1;

                contentHeight += gemCost.TextHeight + paddingY;

                toolTipWidth = Math.Max(gemCost.TextWidth, toolTipWidth);

            }

            if (data.RequiredLevelMet != null)
            {
                if (data.RequiredLevel != null)
                {
                    // The required-level line appears only when the requirement is known and not
                    // met; a met requirement adds nothing.
                    if (!(bool)data.RequiredLevelMet)
                    {
                        Drawable next = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                        next.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_requires_level") + " " + data.RequiredLevel, mainFont, "left");
                        next.Tint = Color.red;

                        contentHeight += next.TextHeight + paddingY;

                        toolTipWidth = Math.Max(next.TextWidth, toolTipWidth);
                    }
                }
            }

            if (data.UnlockLevel != null)
            {
                if (data.UnlockLevelMet != null)
                {
                    Drawable challengeLevel = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                    // Red "Unlocks at" when not met; yellow "Unlocked at" when met.
                    if (!(bool)data.UnlockLevelMet)
                    {
                        challengeLevel.SetText("Unlocks at level " + data.UnlockLevel, mainFont, "left");
                        challengeLevel.Tint = Color.red;
                    }
                    else
                    {
                        challengeLevel.SetText("Unlocked at level " + data.UnlockLevel, mainFont, "left");
                        challengeLevel.Tint = new Color(1, 1, 0);
                    }

                    contentHeight += challengeLevel.TextHeight + paddingY;

                    toolTipWidth = Math.Max(challengeLevel.TextWidth, toolTipWidth);

                }
            }

            if (data.RequiredMaxAreaCompletedMet != null)
            {
                if (data.RequiredMaxAreaCompleted != null)
                {
                    // Like the level requirement, the max-area line appears only while the
                    // requirement is unmet.
                    if (!(bool)data.RequiredMaxAreaCompletedMet)
                    {
                        Drawable next = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                        next.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_max_area_completed") + " " + data.RequiredMaxAreaCompleted, mainFont, "left");
                        next.Tint = Color.red;

                        contentHeight += next.TextHeight + paddingY;

                        toolTipWidth = Math.Max(next.TextWidth, toolTipWidth);
                    }
                }
            }

            //heroProperties
            if (data.HeroProperties != null)
            {
                Drawable name = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                name.SetText(data.HeroProperties, mainFont, "left");
                name.SetTint(new Color(1f, 0.917f, 0f));

                contentHeight += name.TextHeight + paddingY;

                toolTipWidth = Math.Max(name.TextWidth, toolTipWidth);
            }


            if (data.Description != null)
            {
                Drawable description = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                description.SetText(data.Description + string.Empty, subFont, "left");
                description.SetTint(Color.white);

                contentHeight += description.TextHeight + paddingY;

                toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);
            }

            if (data.AdventureStartCost != null)
            {
                Drawable description = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                description.SetText(data.AdventureStartCost, subFont, "left");
                description.SetTint(Color.yellow);

                contentHeight += description.TextHeight + paddingY;

                toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);
            }

            if (data.AttackName != null)
            {
                Drawable attackName = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                attackName.SetText(data.AttackName, "Tiamat20", "left");
                attackName.Tint = new Color(0.8666667f, 0f, 0f);

                contentHeight += attackName.TextHeight + paddingY;

                toolTipWidth = Math.Max(attackName.TextWidth, toolTipWidth);
            }

            if (data.AttackDescription != null)
            {
                // Removes the padding added by the previous section and adds back 2 px, so the
                // attack description sits 2 px under the attack name.
                contentHeight -= paddingY;
                contentHeight += 2;

                Drawable description = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                description.SetText(data.AttackDescription + string.Empty, subFont, "left");
                description.SetTint(new Color(0.5882353f, 0.5882353f, 0.5882353f));

                contentHeight += description.TextHeight + paddingY;

                toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);
            }

            if (data.Effect != null)
            {
                Drawable effect = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                effect.SetText(data.Effect + string.Empty, subFont, "left");
                effect.SetTint(new Color(1f, 0.917f, 0f));

                contentHeight += effect.TextHeight + paddingY;

                toolTipWidth = Math.Max(effect.TextWidth, toolTipWidth);
            }

            if (data.AttackDamage != null)
            {
                Drawable effect = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                effect.SetText(data.AttackDamage + string.Empty, subFont, "left");
                effect.SetTint(new Color(1.0f, 0.7372549f, 0.0f));

                contentHeight += effect.TextHeight + paddingY;

                toolTipWidth = Math.Max(effect.TextWidth, toolTipWidth);
            }

            if (data.AttackCooldown != null)
            {
                // Removes the previous padding, so the cooldown line butts directly against the
                // damage line above it.
                contentHeight -= paddingY;

                Drawable description = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                description.SetText(data.AttackCooldown + string.Empty, subFont, "left");
                description.SetTint(Color.white);

                contentHeight += description.TextHeight + paddingY;

                toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);
            }

            if (data.CurrentLevelDescription != null)
            {
                Drawable currentLevelLabel = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                currentLevelLabel.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_current_level") + ": ", subFont, "left");
                currentLevelLabel.SetTint(new Color(0.5f, 0.5f, 0.5f));

                // Under reduceSpacing with padding 8, the net step is -2, so the value starts 2 px
                // above the label's measured bottom.
                contentHeight += currentLevelLabel.TextHeight + paddingY + (reduceSpacing ? -10 : 0);

                Drawable currentLevel = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                currentLevel.SetText(data.CurrentLevelDescription, subFont, "left");

                contentHeight += currentLevel.TextHeight + paddingY;

                // Only the value line widens the tooltip; the label is assumed to be narrower.
                toolTipWidth = Math.Max(currentLevel.TextWidth, toolTipWidth);
            }

            if (data.NextLevelDescription != null)
            {
                Drawable level = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                level.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_next_level") + ": ", subFont, "left");
                level.SetTint(new Color(0.5f, 0.5f, 0.5f));

                contentHeight += level.TextHeight + paddingY + (reduceSpacing ? -10 : 0);

                Drawable description = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                description.SetText(data.NextLevelDescription, mainFont, "left");

                contentHeight += description.TextHeight + paddingY;

                toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);
            }

            // The max-level note adds height but is never counted toward the width.
            if (data.MaxLevel != null)
            {
                Drawable maxLevel = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                maxLevel.SetText("(" + CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_max_level") + ": " + data.MaxLevel + ")", subFont, "left");
                maxLevel.SetTint(new Color(0.5f, 0.5f, 0.5f));

                contentHeight += maxLevel.TextHeight + paddingY;
            }

            if (data.BuffTimeRemaining != null)
            {
                Drawable time = newTextField(contentHeight, POPUP_TEXT_WIDTH);

                if (data.BuffTimeRemaining > 0)
                {
                    // 60 * 60 * 24 * 365 = 31,536,000 seconds. Any duration of at least that
                    // length is shown as lasting until the adventure completes.
                    if (data.BuffTimeRemaining >= 60 * 60 * 24 * 365)
                    {
                        time.SetText("Duration: Lasts Until Adventure Complete", mainFont, "left");
                    }
                    else
                    {
                        string extraText = string.Empty;
                        // The suffix is added unless KeepBuffOnReset is true; null counts as
                        // false.
                        if (!data.KeepBuffOnReset.GetValueOrDefault(false))
                        {
                            extraText = " (or until adventure complete)";
                        }

                        time.SetText("Duration: " + Utils.FormatTime((int)data.BuffTimeRemaining, true, false) + extraText, mainFont, "left");
                    }
                }

                else
                {
                    // A zero or negative time still creates a field and adds paddingY below it.
                    time.SetText(string.Empty, mainFont, "left");
                }

                time.SetTint(new Color(1f, 0.917f, 0f));

                time.Y = contentHeight;

                contentHeight += time.TextHeight + paddingY;

                toolTipWidth = Math.Max(time.TextWidth, toolTipWidth);
            }

            if (data.BigDescription != null)
            {
                float bigDescriptionY = contentHeight;

                // Starts at MinWidth, or 280 when there is none.
                Drawable bigDescription = newTextField(bigDescriptionY, data.MinWidth ?? POPUP_TEXT_WIDTH);

                string bigDescriptionFont = data.OverrideFont ?? "Tiamat16";

                // no min width, fit the field to the text
                if (data.MinWidth == null)
                {
                    // Measures the text's natural width on a scratch pooled drawable with a 2000
                    // px area. The field then shrinks to that width if it is under 280. The
                    // scratch drawable never enters contentList and goes straight back to the
                    // pool.
                    Drawable d = textPool.GetNextObject();
                    d.TextAreaWidth = 2000;
                    d.SetText(data.BigDescription, bigDescriptionFont, "left");
                    bigDescription.TextAreaWidth = Math.Min(d.TextWidth, bigDescription.TextAreaWidth);
                    textPool.ReturnObject(d);
                }

                // Never narrower than the tooltip so far. For example, 150 px of text in a 200 px
                // tooltip gets a 200 px centered area.
                bigDescription.TextAreaWidth = Math.Max(bigDescription.TextAreaWidth, toolTipWidth);
                bigDescription.SetText(data.BigDescription, bigDescriptionFont, "center");

                // No paddingY after the big description, so the next section starts flush below
                // it.
                contentHeight += bigDescription.TextHeight;

                toolTipWidth = Math.Max(bigDescription.TextAreaWidth, toolTipWidth);
            }

            // render an item list within the tooltip

            if (data.ItemListTitle != null)
            {
                float itemTooltipTitleHeight = contentHeight;

                // The title uses the same shrink-to-fit rule as the big description, with a fixed
                // Tiamat16 font.
                Drawable tipTitle = newTextField(itemTooltipTitleHeight, data.MinWidth ?? POPUP_TEXT_WIDTH);

                // no min width, fit the field to the text
                if (data.MinWidth == null)
                {
                    Drawable d = textPool.GetNextObject();
                    d.TextAreaWidth = 2000;
                    d.SetText(data.ItemListTitle, "Tiamat16", "left");
                    tipTitle.TextAreaWidth = Math.Min(d.TextWidth, tipTitle.TextAreaWidth);
                    textPool.ReturnObject(d);
                }

                tipTitle.TextAreaWidth = Math.Max(tipTitle.TextAreaWidth, toolTipWidth);
                tipTitle.SetText(data.ItemListTitle, "Tiamat16", "center");

                contentHeight += tipTitle.TextHeight;

                toolTipWidth = Math.Max(tipTitle.TextAreaWidth, toolTipWidth);

                if (data.ItemListDescs != null && data.ItemListDescs.Count > 0)
                {
                    // A fixed 5 px gap separates the title from the item lines.
                    contentHeight += 5;

                    float greenPadding = 3f;

                    Drawable itemTooltipItems = newTextField(contentHeight, 1000);

                    // Sets a single sample line to measure one line's height; y is that height
                    // minus 3. It is used later to center icons within a row.
                    itemTooltipItems.SetText("AaJj", "Verdana14", "left");

                    float y = itemTooltipItems.TextHeight - greenPadding;

                    //create 1 line / item
                    string itemList = string.Empty;

                    int i = 0;

                    foreach (string itemDesc in data.ItemListDescs)
                    {
                        // Joins the descriptions with newlines, without a trailing newline after
                        // the last one.
                        itemList += itemDesc + ((i < data.ItemListDescs.Count - 1) ? "\n" : string.Empty);
                        i++;
                    }

                    itemTooltipItems.SetText(itemList, "Verdana14", "left");

                    // The area becomes the text width plus 10 px, or the tooltip width if larger,
                    // and the tooltip adopts that width. The text is then re-set centered with
                    // 1.35 line spacing.
                    itemTooltipItems.TextAreaWidth = Math.Max(itemTooltipItems.TextWidth + 10f, toolTipWidth);
                    toolTipWidth = itemTooltipItems.TextAreaWidth;
                    itemTooltipItems.SetText(itemList, "Verdana14", "center", 1.35f);

                    contentHeight += itemTooltipItems.TextHeight;

                    // Re-lays the title on the same width so it centers over the item list.
                    tipTitle.TextAreaWidth = itemTooltipItems.TextAreaWidth;
                    tipTitle.SetText(data.ItemListTitle, "Tiamat16", "center");

                    if (data.ItemListIcons != null && data.ItemListIcons.Count != 0)
                    {
                        List<UnityGameEngine.Display.UniformScaledGraphic> icons = new List<UniformScaledGraphic>();

                        float iconPaddingY = 2f;
                        // Per-row step is the item field's height divided by the description
                        // count, minus 2. For example, 90 px over 3 items gives dy 28 and an icon
                        // size of 24.
                        float dy = (itemTooltipItems.TextHeight / data.ItemListDescs.Count) - iconPaddingY;

                        int iconSize = (int)(dy - 4);
                        if (data.ItemListIcons != null)
                        {
                            for (int i2 = 0; i2 < data.ItemListIcons.Count; i2++)
                            {
                                // center the icon
                                float topLineY = itemTooltipItems.Y + iconPaddingY + (i2 * (dy + iconPaddingY));
                                float bottomLineY = topLineY + y;

                                // Centers the icon between the row top and the row top plus the
                                // sample line height y.
                                float iconPosY = topLineY + (((bottomLineY - topLineY) - iconSize) / 2f);

                                UnityGameEngine.Display.UniformScaledGraphic icon = newIconField(iconPosY);

                                icon.SetGraphicByName(data.ItemListIcons[i2], 1);
                                icon.SetSize(iconSize, iconSize);

                                icons.Add(icon);
                            }
                            // Adds a single 30 px allowance for the icon column, however many
                            // icons there are.
                            toolTipWidth += 30f;
                        }

                        itemTooltipItems.TextAreaWidth = Math.Max(itemTooltipItems.TextWidth + 10f, toolTipWidth);
                        toolTipWidth = itemTooltipItems.TextAreaWidth;
                        itemTooltipItems.SetText(itemList, "Verdana14", "left", 1.35f);
                        tipTitle.TextAreaWidth = itemTooltipItems.TextAreaWidth;
                        tipTitle.SetText(data.ItemListTitle, "Tiamat16", "center");

                        // Shifts the text right to leave room for icons. With width 300, text 200
                        // and iconSize 24, X = (300 - 200 + 36) / 2 = 68.
                        itemTooltipItems.X = (toolTipWidth - itemTooltipItems.TextWidth + (3 * iconSize / 2)) / 2f;
                        tipTitle.X = 0;

                        foreach (UnityGameEngine.Display.UniformScaledGraphic icon in icons)
                        {
                            // Each icon sits to the left of the text, offset by one and a half
                            // times its MaxWidth.
                            icon.X = itemTooltipItems.X - ((3 * icon.MaxWidth) / 2);
                        }
                    }
                }
            }

            if (data.Names != null && data.Names.Count != 0)
            {
                // Descriptions is indexed in step with Names, so it needs at least Names.Count
                // entries.
                for (int i = 0; i < data.Names.Count; i++)
                {
                    Drawable name = newTextField(contentHeight);
                    name.SetText(data.Names[i], "Tiamat14", "left");
                    name.SetTint(Color.white);

                    contentHeight += name.TextHeight + paddingY;

                    toolTipWidth = Math.Max(name.TextWidth, toolTipWidth);

                    Drawable description = newTextField(contentHeight);
                    description.SetText(data.Descriptions[i], mainFont, "left");
                    description.SetTint(new Color(1, 0.917f, 0));

                    contentHeight += description.TextHeight + paddingY;

                    toolTipWidth = Math.Max(description.TextWidth, toolTipWidth);

                    //separator
                    if (i != data.Names.Count - 1)
                    {
                        Drawable sep = newTextField(contentHeight);
                        sep.SetText("---", "Tiamat12", "left");

                        contentHeight += sep.TextHeight + paddingY;

                        toolTipWidth = Math.Max(sep.TextWidth, toolTipWidth);
                    }
                }
            }

            // The height floor is MinHeight, or 50 when there is none.
            toolTipHeight = Math.Max(contentHeight, data.MinHeight ?? TOOL_TIP_HEADER_HEIGHT);

            // Each field is widened to the final tooltip width and its text re-set with the
            // requested alignment. If the text became taller, meaning it wrapped, the area gains 1
            // px and the text is set again. The height is not recomputed afterwards.
            if (textAlignment != null)
            {
                foreach (Drawable d in contentList)
                {
                    d.TextAreaWidth = toolTipWidth;

                    // Truncated to int before the comparison, so any growth that pushes the height
                    // past the truncated value counts as a wrap.
                    int previousTextHeight = (int)d.TextHeight;

                    d.SetText(d.GetText(), d.GetFont(), textAlignment);

                    if (previousTextHeight < d.TextHeight)
                    {
                        d.TextAreaWidth = toolTipWidth + 1f;
                        d.SetText(d.GetText(), d.GetFont(), textAlignment);
                    }
                }
            }

            // Applied after the alignment pass, so it changes only the reported width, not the
            // fields just realigned.
            if (data.FixedBoxWidth != null)
            {
                toolTipWidth = (float)data.FixedBoxWidth;
            }

            // reposition the gem icon against the final width of the gem cost field
            if (costDrawn != null)
            {
                // Final position against the gem cost field's area width after alignment, now
                // offset 30 px instead of 5.
                gemIcon.X = costDrawn.TextAreaWidth / 2 - costDrawn.TextWidth / 2 - 30;
            }

            // HasParent is true only when this Init attached the bar, which also guarantees both
            // amounts are non-null for the casts below.
            if (this.achievementProgressBar.HasParent)
            {
                this.achievementProgressBar.Layout((int)this.toolTipWidth, ACHIEVEMENT_PROGRESS_BAR_HEIGHT);
                this.achievementProgressBar.SetProgressBarMaxSize(new Rect(3, 3, (int)this.toolTipWidth - 6, ACHIEVEMENT_PROGRESS_BAR_HEIGHT - 7));
                this.achievementProgressBar.UpdateBar((float)data.UserAmount, (int)data.RequiredAmount, false);
            }
        }

        /// <summary>
        /// Takes a pooled drawable, resets its tint to white, and attaches it both to this tooltip
        /// and to contentList. When FixedBoxWidth is set, the area is FixedBoxWidth + 10 and
        /// textWidth is ignored.
        /// </summary>
        private UnityGameEngine.Display.Drawable newTextField(float textPosY, float textWidth = POPUP_TEXT_WIDTH)
        {
            UnityGameEngine.Display.Drawable tf = textPool.GetNextObject();
            tf.Tint = Color.white;

            addChild(tf);

            contentList.Add(tf);

            tf.Y = textPosY;
            tf.TextAreaWidth = (currData.FixedBoxWidth == null) ? textWidth : ((float)currData.FixedBoxWidth) + 10;

            return tf;
        }

        /// <summary>
        /// Icons are not tinted or sized here; callers set the graphic, size and X.
        /// </summary>
        private UnityGameEngine.Display.UniformScaledGraphic newIconField(float textPosY)
        {
            UnityGameEngine.Display.UniformScaledGraphic tf = iconPool.GetNextObject();

            addChild(tf);

            contentList.Add(tf);

            tf.Y = textPosY;

            return tf;
        }

        /// <summary>
        /// Resets scale and position on every pooled drawable, clears each icon's graphic before
        /// returning it to the icon pool, and detaches everything. The gem icon, coin icon and
        /// progress bar are left to Init.
        /// </summary>
        public void ClearContentList()
        {
            foreach (Drawable content in contentList)
            {
                content.ScaleX = content.ScaleY = 1f;
                content.Y = 0f;
                content.X = 0f;

                if (content is UnityGameEngine.Display.UniformScaledGraphic)
                {
                    UnityGameEngine.Display.UniformScaledGraphic icon = (UnityGameEngine.Display.UniformScaledGraphic)content;
                    icon.SetGraphicDef(null);
                    iconPool.ReturnObject(icon);
                }

                else
                {
                    textPool.ReturnObject(content);
                }

                removeChild(content);
            }
            contentList.Clear();
        }
    }
}
