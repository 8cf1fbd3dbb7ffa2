/*
 * Builds a scrolling list of the formation effects around one hero. The hero's own outgoing
 * formation abilities come first, under a source-mode header. The incoming buffs and then the
 * incoming debuffs follow, under a target-mode header. The scroll window holds only lightweight
 * TypedEffect entries with precomputed row heights, and it asks GetListItem for pooled rows as
 * they are needed and hands them back through ReturnListItem. Init attaches the box to a hero and
 * subscribes to that hero's incoming-ability changes, each of which rebuilds the list. Hide
 * detaches from the hero and empties the list.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class FormationDescriptionBox : Drawable
    {
        /// <summary>
        /// One entry in the scroll list. A null effect marks a header row, and type then chooses
        /// between the source header and the target header.
        /// </summary>
        public class TypedEffect
        {
            public FormationDescription.DescriptionType type;
            public Effect effect;

            public TypedEffect(FormationDescription.DescriptionType type, Effect effect)
            {
                this.type = type;
                this.effect = effect;
            }
        }

        Hero hero = null;
        int width;
        int height;
        CrusadersGameController controller;
        List<TypedEffect> addedEffects = new List<TypedEffect>();
        /// <summary>
        /// Rows are added as data with a fixed height and only turned into drawables through
        /// DisplayItemSource, so the heights must be known when the entries are added.
        /// </summary>
        ScrollWindow<TypedEffect> scrollWindow = new ScrollWindow<TypedEffect>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        Drawable noActiveBuffsTexts = new Drawable();

        ObjectPool<FormationDescription> itemPool = new ObjectPool<FormationDescription>();
        ObjectPool<FormationDescriptionHeader> headerPool = new ObjectPool<FormationDescriptionHeader>();
        List<Effect> effectsAppliedToUs = new List<Effect>();
         
        public FormationDescriptionBox()
        {
            addChild(scrollWindow);
            scrollWindow.DisplayItemSource = GetListItem;
            scrollWindow.DisplayItemReturn = ReturnListItem;

            noActiveBuffsTexts.TextAreaWidth = 200;
            noActiveBuffsTexts.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_info_no_formation_buffs"), "Tiamat20", "center", 1);
        }

        public ScrollBar ScrollBar { get { return scrollWindow.ScrollBar; } }
        public ScrollWindow<TypedEffect> ScrollWindow { get { return scrollWindow; } }

        private void ReturnListItem(Drawable returnItem) {
            ((FormationDescription)returnItem).Hide();
            if (returnItem is FormationDescriptionHeader)
            {
                headerPool.ReturnObject((FormationDescriptionHeader)returnItem);
            }
            else {
                itemPool.ReturnObject((FormationDescription)returnItem);
            }
        }

        /// <summary>
        /// Shared by every box and used only to measure row heights. They are initialised with temp
        /// set, so they never subscribe to any events.
        /// </summary>
        static FormationDescriptionHeader tempHeader = new FormationDescriptionHeader();
        static FormationDescription tempDescription = new FormationDescription();

        /// <summary>
        /// Header entries take a pooled header row and effect entries take a pooled description
        /// row, which subscribes to its effect because it is not initialised as temp.
        /// </summary>
        private Drawable GetListItem(TypedEffect effect) {
            if (effect.effect == null)
            {
                FormationDescriptionHeader header = headerPool.GetNextObject();
                header.Init(width, effect.type == FormationDescription.DescriptionType.IsSource);

                return header;
            }
            else
            {
                FormationDescription item = itemPool.GetNextObject();
                item.Init(effect.effect, effect.type, controller, hero, width);
                return item;
            }
        }

        public void Init(Hero hero, CrusadersGameController controller, int width, int height)
        {
            // Clears any previous hero's subscriptions and rows, so Init can be called again on a
            // reused box.
            Hide();
            this.controller = controller;

            this.hero = hero;
            this.width = width;
            this.height = height;

            hero.IncomingFormationAbilities.OnSourceAdded += FormationAbilityAddedOrRemoved;
            hero.IncomingFormationAbilities.OnSourceRemoved += FormationAbilityAddedOrRemoved;

            GenerateItems();
            Layout(width, height);
            
            // Starts the rebuilt list at the top.
            scrollWindow.SetScrollPercent(0);
        }

        void GenerateItems()
        {
            // Each rebuild starts from empty lists, so entries never pile up across hero changes.
            ClearEffects();
            scrollWindow.Clear();

            IEnumerable<Effect> sortedAbilities = hero.ActiveFormationAbilities;


            // Incoming sources are walked twice, first keeping the buffs and then the debuffs, so
            // every buff is listed ahead of every debuff. Effects that are neither a buff nor a
            // debuff on this hero are never listed.
            foreach (Effect source in hero.IncomingFormationAbilities.Sources)
            {
                if (!source.Def.ShowIncomingDescription)
                    continue;


                if (source.GetBuffOrDebuffOn(hero) == EffectDef.EffectBuffType.Buff)
                {
                    effectsAppliedToUs.Add(source);
                }
            }

            foreach (Effect source in hero.IncomingFormationAbilities.Sources)
            {
                if (!source.Def.ShowIncomingDescription)
                    continue;


                if (source.GetBuffOrDebuffOn(hero) == EffectDef.EffectBuffType.Debuff)
                {
                    effectsAppliedToUs.Add(source);
                }
            }

            // countAdded counts effect rows only, never headers. For example, two outgoing
            // abilities and one active incoming debuff give the rows source header, item, item,
            // target header, item, with countAdded equal to 3.
            int countAdded = 0;
            bool added = false;
            foreach (Effect e in sortedAbilities)
            {
                if (!e.Def.IsFormationAbility ||
                    !e.Def.ShowOutgoingDescription)
                    continue;

                // The header is added just before the first qualifying effect, so a section with
                // no effects gets no header.
                if (added == false)
                {
                    var typedEffect = new TypedEffect(FormationDescription.DescriptionType.IsSource, null);
                    addedEffects.Add(typedEffect);
                    tempHeader.Init(width, true);
                    scrollWindow.AddHeader(typedEffect, width, (int)tempHeader.BoxHeight);
                    added = true;
                }

                var effectItem = new TypedEffect(FormationDescription.DescriptionType.IsSource, e);
                addedEffects.Add(effectItem);
                countAdded++;
                tempDescription.Init(e, FormationDescription.DescriptionType.IsSource, controller, hero, width, null, true);
                // The measured height gets 4 extra pixels of spacing between rows. Headers get
                // none.
                scrollWindow.AddItem(effectItem, width, (int)tempDescription.BoxHeight + 4);
            }

            added = false;
            foreach (Effect e in effectsAppliedToUs)
            {
                // Incoming effects are gathered without checking whether they are active, and
                // inactive ones are dropped only here.
                if (!e.EffectActive) continue; 

                if (added == false)
                {
                    var typedEffect = new TypedEffect(FormationDescription.DescriptionType.IsTarget, null);
                    addedEffects.Add(typedEffect);
                    tempHeader.Init(width, false);
                    scrollWindow.AddHeader(typedEffect, width, (int)tempHeader.BoxHeight);
                    added = true;
                }

                var effectItem = new TypedEffect(FormationDescription.DescriptionType.IsTarget, e);
                addedEffects.Add(effectItem);
                countAdded++;
                tempDescription.Init(e, FormationDescription.DescriptionType.IsTarget, controller, hero, width, null, true);
                scrollWindow.AddItem(effectItem, width, (int)tempDescription.BoxHeight + 4);
            }

            // The empty message is removed first, so it is added at most once when nothing was
            // listed.
            removeChild(noActiveBuffsTexts);
            if (countAdded == 0)
                addChild(noActiveBuffsTexts);
        }

        public void Layout(int width, int height)
        {
            scrollWindow.Layout(width, height, 1, new Vector2(0, 20));
            scrollWindow.X = 0;
            scrollWindow.Y = 0;
            scrollWindow.Enabled = true;

            // Centres the 200-wide message. For example, a width of 400 gives X = (400 - 200) / 2
            // = 100.
            noActiveBuffsTexts.X = (width - noActiveBuffsTexts.TextAreaWidth) / 2;
            noActiveBuffsTexts.Y = 100;
        }

        public void Hide()
        {
            // The null check makes a repeated Hide skip the unsubscribing step, which was already
            // done, while still clearing the list.
            if (hero != null)
            {
                hero.IncomingFormationAbilities.OnSourceAdded -= FormationAbilityAddedOrRemoved;
                hero.IncomingFormationAbilities.OnSourceRemoved -= FormationAbilityAddedOrRemoved;
                hero = null;
            }

            ClearEffects();
            scrollWindow.Clear();
            removeChild(noActiveBuffsTexts);
        }

        void ClearEffects()
        {
            effectsAppliedToUs.Clear();
            addedEffects.Clear();
        }

        void UpdateIsApplied(Effect effect)
        {
            GenerateItems();
        }

        void FormationAbilityAddedOrRemoved(Effect formationAbility)
        {
            GenerateItems();
        }
    }
}
