/*
 * Formation keeps the party's slots, built from a FormationDef, and is the hub between them and
 * the rest of the game screen. Mouse presses, clicks and drags move heroes between slots or to and
 * from the bench, under a chain of drop rules: locks, forced drags, active-hero limits, tag
 * balance and nearby monsters. It also picks the slots monsters attack by column and priority,
 * evaluates formation-based effect requirements, and runs the staggered area transitions, ability
 * arrows and wipe-all kill. The slots list, slotsByColumn and draggingSlot are the shared state,
 * so Init must run before most other calls and Clear empties them again.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen.Formations;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.User;
using CrusadersGame.FormationEffectIndicators.FormationArrows;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public partial class Formation
    {        
        /// <summary>
        /// Multiplies each slot's distance from the top-left corner of all slots in
        /// UpdateSlotPositions; that corner itself stays fixed, so only the spread between slots
        /// grows.
        /// </summary>
        public static float FORMATION_SCALE = 6.25f;
        /// <summary>
        /// Base offsets added to every slot def location and to the formation bounds before
        /// scaling.
        /// </summary>
        public static int FORMATION_SLOT_OFFSET_X = 145;
        public static int FORMATION_SLOT_OFFSET_Y = 395;

        private Rect formationBounds;

        private CrusadersGameController gameController;

        /// <summary>
        /// slotCache holds every FormationSlot ever created and hands them out again by index on
        /// each Init. slots holds only those of the current def, in def order, so GetSlotFromDef
        /// relies on each slot def's ID equalling its index in that order.
        /// </summary>
        private List<FormationSlot> slotCache = new List<FormationSlot>();
        private List<FormationSlot> slots = new List<FormationSlot>();

        private FormationDef formationDef;

        /// <summary>
        /// Guards Init so the campaign event handlers are subscribed only once, however often a new
        /// formation is loaded.
        /// </summary>
        protected bool hasListeners;

        /// <summary>
        /// Slot outside slots (created with false) that StartDragSlot fills when a hero is dragged
        /// in from the hero list.
        /// </summary>
        protected FormationSlot heroListDragSlot;
                    
        protected FormationTimedActionHandler timedActions;

        /// <summary>
        /// One-shot callback: the TempBlockFormationEvents setter runs it and clears it when
        /// blocking turns off.
        /// </summary>
        public Action OnUnblockFormationEvents;
        private bool tempBlockFormationEvents;        

        protected ObjectPool<PopText> popTextPool = new ObjectPool<PopText>();
        protected ObjectPool<FloatText> floatTextPool = new ObjectPool<FloatText>();

        /// <summary>
        /// When set, only the given hero may be picked up and it may only be dropped onto the given
        /// slot ID.
        /// </summary>
        private ForcedDrag forcedDrag;        

        private bool fingerDragAnimationActive;

        /// <summary>
        /// Both are recounted from scratch in SlotChanged. numFilledSlots skips every escort and is
        /// the count compared against MaxActiveCrusaders.
        /// </summary>
        private int numAliveHeroes;
        private int numFilledSlots;

        /// <summary>
        /// Slot pressed but not yet dragged; on mobile the hold timer turns it into a drag after
        /// 0.6 seconds unless MouseUp or a drag clears it first.
        /// </summary>
        private FormationSlot mouseDownSlot;        

        public FormationSlot GetSlotFromDef(FormationSlotDef def)
        {
            return Slots[def.ID];
        }

        public List<FormationSlot> GetSlotsForColumn(int column)
        {
            return slotsByColumn[column];
        }

        List<DropShadowText> indexOverlays = new List<DropShadowText>();

        private SimpleTimer holdToDragTimer = new SimpleTimer();

        protected FormationSlotArrowGenerator dragArrows = new FormationSlotArrowGenerator();

        /// <summary>
        /// Non-null exactly while a drag is in progress; IsDragging and many drop rules read it.
        /// </summary>
        protected FormationSlot draggingSlot;
        
        private bool inTransition;
        /// <summary>
        /// Counts slots still running their transition; TransitionDone fires through it once every
        /// slot has reported back.
        /// </summary>
        CountWaiter waitTransition = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);
        FormationSlotRunHandler.TransitionDirection transitionDir;
        Action transitionComplete;
        /// <summary>
        /// Pending stagger timers, kept so Clear can stop them before they start a slot transition
        /// on a cleared formation.
        /// </summary>
        List<SimpleTimer> transitionTimers = new List<SimpleTimer>();
        /// <summary>
        /// Upper bound in seconds on the random delay before each slot starts its transition run.
        /// </summary>
        public static readonly float TransitionStaggerVariance = .4f;

        protected ArrowContainer arrowContainer = new ArrowContainer();
        private SimpleTween arrowsFadeTween = new SimpleTween();
        private bool arrowsShowing;

        public enum FormationAbilityArrowsLayer { Formation, UI }
        protected FormationAbilityArrowsLayer arrowLayer;
        protected ArrowGenerator arrowGenerator;

        /// <summary>
        /// Sums over all slots, refreshed in AttackingMonstersChanged; a value above zero means the
        /// formation is under attack.
        /// </summary>
        private int numAttackingMonstersReached;
        private int numRangedAttackingMonsters;
        /// <summary>
        /// Arguments are new reached count, new ranged count, old reached count and old ranged
        /// count, in that order.
        /// </summary>
        public Action<int, int, int, int> OnAttackingMonstersChanged;

        public List<FormationSlot> Slots
        {        
            get { return slots; }
        }

        public Rect FormationBounds
        {
            get { return formationBounds; }
        }

        public CrusadersGameController GameController
        {
            get { return gameController; }
        }

        public ActiveCampaignData ActiveCampaign
        {
            get { return gameController.ActiveCampaignData; }
        }

        public FormationDef Def
        {
            get { return formationDef; }
        }

        public FormationTimedActionHandler TimedActions
        {
            get { return timedActions; } 
        }

        public ObjectPool<PopText> PopTextPool
        {
            get { return popTextPool; }
        }

        public ObjectPool<FloatText> FloatTextPool
        {
            get { return floatTextPool; }
        }

        public Action OnReadyToTransitionAfterWipe;
        /// <summary>
        /// Wipe overlay graphics still playing; ReadyToTransitionAfterWipe is true once it is
        /// empty.
        /// </summary>
        private HashSet<Drawable> wipeAllGraphics = new HashSet<Drawable>();
        /// <summary>
        /// Set by ActivateWipeAll and reset only by SetNewArea; while true, IsEndDragAllowed
        /// refuses every drop.
        /// </summary>
        private bool allWiped;

        public bool TempBlockFormationEvents
        { 
            get { return tempBlockFormationEvents; }
            set 
            {
                if (tempBlockFormationEvents != value)
                {
                    tempBlockFormationEvents = value;

                    if (!tempBlockFormationEvents)
                    {
                        // The callback is taken and cleared before it runs, so it fires once and
                        // any new callback it registers survives for the next unblock.
                        Action callback = OnUnblockFormationEvents;
                        OnUnblockFormationEvents = null;
                        if (callback != null)
                            callback();
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to resize, global mouse and option events once for the object's lifetime. The
        /// tint holder gets a very high Z and ignores the mouse so the overlay never swallows
        /// clicks meant for slots.
        /// </summary>
        public Formation(CrusadersGameController gameController)
        {
            this.gameController = gameController;                       

            timedActions = new FormationTimedActionHandler(gameController);
            arrowContainer.OnArrowsChanged += ApplyFormationArrowSlotEffects;

            gameController.OnResize += ResizeFormation;

            MouseUpdater.Instance.MouseDown += MouseDown;
            MouseUpdater.Instance.MouseClick += MouseClick;

            UserOptions.OnHideFormationCirclesChanged += HideFormationCirclesChanged;

            overlayTintHolder.addChild(overlayTintDrawable);
            overlayTintHolder.Z = 999999;
            overlayTintHolder.MouseEnabled = false;
            overlayTintHolder.MouseChildren = false;
        }

        public void SetForcedDrag(int heroId, int toSlotId)
        {
            forcedDrag = new ForcedDrag
            {
                HeroID = heroId,
                ToSlotID = toSlotId
            };
        }

        public void ClearForcedDrag()
        {
            forcedDrag = null;
        }

        public void DoFingerDragAnimation(int fromSlot, int toSlot)
    	{
            var from = Slots[fromSlot];
            var to = Slots[toSlot];                     		
		}

        /// <summary>
        /// Both branches stop the fade timer so a pending fade cannot undo the change; hiding fades
        /// every slot's UI at once.
        /// </summary>
        void HideFormationCirclesChanged(bool hideFormationCircles)
        {
            if (hideFormationCircles)
            {
                FadeAllSlots();
                StopFadeSlotsTimer();
            }
            else
            {
                foreach (var slot in slots)
                    slot.ShowUI(false);
                StopFadeSlotsTimer();
            }
        }

        /// <summary>
        /// Loads a formation, reusing cached slots by index so repeated loads create no new slots
        /// beyond the largest def seen. A null formation leaves slots and columns empty, but the
        /// drag slot and byDPS are still prepared.
        /// </summary>
        public void Init(FormationDef formation)
        {
            if (!hasListeners)
            {
                hasListeners = true;

                gameController.ActiveCampaignData.EventDispatcher.DPSChanged += UpdateSlotsDPSDisplay;
                gameController.ActiveCampaignData.EventDispatcher.ClickDamageChanged += UpdateSlotsDPSDisplay;
                gameController.ActiveCampaignData.EventDispatcher.HeroChanged += HeroChangedEvent;
                gameController.ActiveCampaignData.EventDispatcher.FormationResumedWalking += FormationResumedWalking;
                gameController.ActiveCampaignData.EventDispatcher.HeroKilled += HeroKilled;
            }

            formationDef = formation;            
            // Arrows refer to old slots, so they are removed before the slot list is rebuilt.
            ClearFormationArrowsInternal();
            arrowContainer.Clear();

            for (int i = 0; i < slotCache.Count; i++)
            {
                slotCache[i].Clear();
                // SlotChanged is added again below for every slot in use; without removing it here
                // a reused slot would call it once per Init it had been through.
                slotCache[i].OnSlotHeroChange -= SlotChanged;
            }

            numFilledSlots = 0;
            numAliveHeroes = 0;
            ClearForcedDrag();

            slotsByColumn.Clear();

            slots.Clear();

            foreach (DropShadowText overlay in indexOverlays)
                overlay.RemoveFromParent();

            if (formation != null)
            {
                // slotsByColumn gets one list per column index up to the highest, so a gap stays
                // as an empty list; columns 0 and 2 give three lists, with list 1 empty.
                int lastColumn = 0;
                for (int i = 0; i < formation.Slots.Count; i++)
                {
                    FormationSlotDef slot = formation.Slots[i];
                    if (slot.Column > lastColumn)
                        lastColumn = slot.Column;
                }

                for (int i = 0; i <= lastColumn; i++)
                {
                    slotsByColumn.Add(new List<FormationSlot>());
                }

                for (int i = 0; i < formation.Slots.Count; i++)
                {
                    FormationSlot slot = null;
                    FormationSlotDef slotDef = formation.Slots[i];                    

                    if (slotCache.Count > i)
                    {
                        slot = slotCache[i];
                    }
                    else
                    {                        
                        // The attack handler is attached only at creation, because a cached slot
                        // keeps it across later Init calls.
                        slot = new FormationSlot(this, true);
                        slot.OnAttackingMonstersChanged += AttackingMonstersChanged;
                        slotCache.Add(slot);
                    }

                    // Numbered labels, counting from 1, are created on demand and reused; in that
                    // settings mode they are placed over the slots in UpdateSlotPositions.
                    if (GameSettings.IsTwitchPlays)
                    {
                        if (indexOverlays.Count <= i)
                        {
                            DropShadowText txt = new DropShadowText();
                            txt.SetText("" + (i + 1), "Verdana12", "left", 1);
                            txt.MouseEnabled = false;
                            indexOverlays.Add(txt);
                        }
                        gameController.GameScreen.UILayer.addChild(indexOverlays[i]);
                    }

                    slots.Add(slot);

                    slot.InitFormation(slotDef);
                    // Column comes from the def, so InitFormation and the column lists above must
                    // be set up before this line.
                    slotsByColumn[slotDef.Column].Add(slot);

                    slot.OnDragging = SlotDragging;
                    slot.OnDragged = SlotDragged;
                    slot.OnSlotHeroChange += SlotChanged;

                    slot.UpdateFormationSlotClips();                                       

                    slot.ShowHero();
                }
                
                // Positions depend on the minimum over all slots, so they are computed once after
                // every slot is added.
                UpdateSlotPositions();
            }

            // Copy of slots that Update re-sorts every frame to decide the order in which slots
            // update.
            byDPS = new List<FormationSlot>(slots);

            if (heroListDragSlot == null)
                heroListDragSlot = new FormationSlot(this, false);

            if (UserOptions.HideFormationCircles)
            {
                foreach (FormationSlot slot in slots)
                    slot.HideUI(false);
                StopFadeSlotsTimer();
            }

            // LockedSlots holds indices into Slots; those slots reject every drop through
            // IsEndDragAllowed.
            if (gameController.CurrentRules.LockedSlots != null)
            {
                foreach(var slotIdx in gameController.CurrentRules.LockedSlots)
                {
                    Slots[slotIdx].Locked = true;                    
                }
            }
        }
                
        /// <summary>
        /// Puts each hero's graphic back to its normal state once the formation walks again.
        /// </summary>
        void FormationResumedWalking(ActiveCampaignData e)
        {
            foreach (var slot in slots)
                if (slot.HasHero)
                    slot.HeroGraphic.SetNormalGraphicState();
        }

        public int NumAliveHeroes
        {
            get { return numAliveHeroes; }
        }        

        void SlotChanged(FormationSlot s)
        {
            // Escorts are excluded here but not in CountAliveHeroes, which drops only
            // InvincibleEscort types; an escort that can die still counts as alive.
            numFilledSlots = slots.Count(slot => slot.HasHero && !slot.GetHero().IsEscort);
            CountAliveHeroes();
        }

        private void CountAliveHeroes()
        {
            numAliveHeroes = slots.Count(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort && slot.GetHero().Alive);
        }

        /// <summary>
        /// Escort heroes are removed outright because SetNewArea builds new ones for each area;
        /// other heroes only leave their slots. Event subscriptions stay, so a later Init can reuse
        /// everything.
        /// </summary>
        public void Clear()
        {
            foreach (FormationSlot slot in slots)
            {
                if (slot.HasHero && slot.GetHero().IsEscort)
                {
                    slot.GetHero().Remove();
                }

                slot.Clear();
            }

            // Stops stagger timers that have not fired yet, so no slot starts running after the
            // clear.
            foreach (var timer in transitionTimers)
                timer.Stop();
            transitionTimers.Clear();

            formationDef = null;
            Drawable characterLayer = gameController.GameScreen.CharacterLayer;

            ClearFormationArrowsInternal();
            arrowContainer.Clear();

            for (int i = 0; i < slotCache.Count; i++)            
                slotCache[i].HideHero();                                        

            slotsByColumn.Clear();

            slots.Clear();            

            timedActions.Clear();

            waitTransition.Clear();

            foreach (DropShadowText overlay in indexOverlays)
                overlay.RemoveFromParent();
        }

        /// <summary>
        /// Slots are only repositioned when a def is loaded, since UpdateSlotPositions reads
        /// formationDef; the tint overlay is resized either way.
        /// </summary>
        private void ResizeFormation(int width, int height)
        {
            if (formationDef != null)
                UpdateSlotPositions();
            UpdateTintOverlay();
        }

        private int GetSlotOffsetX()
        {
            return FORMATION_SLOT_OFFSET_X;
        }

        private int GetSlotOffsetY()
        {
            return FORMATION_SLOT_OFFSET_Y;
        }
          
        /// <summary>
        /// Two passes: the first adds base and per-area offsets and finds the smallest x and y, the
        /// second scales each slot's distance from that corner. With x values 145 and 165, the
        /// second slot lands at (165 - 145) * 6.25 + 145 = 270 and the first stays at 145.
        /// </summary>
        private void UpdateSlotPositions()
        {
            var offsetX = GetSlotOffsetX();
            var offsetY = GetSlotOffsetY();

            // Check offsets for area change along
            var slotOffsetData = ActiveCampaign.CurrentRules.SlotOffsets.UpdateAndGetCurrentChange(ActiveCampaign.CurrentAreaLevel);
                                 
            Dictionary<int, Vector2> newPos = new Dictionary<int, Vector2>();
            Vector2 minPos = new Vector2(9999f, 9999f);

            foreach (FormationSlot slot in slots)
            {
                Vector2 areaOffset = new Vector2();
                if (slotOffsetData != null && slotOffsetData.Offsets.ContainsKey(slot.SlotID))
                {
                    areaOffset = slotOffsetData.Offsets[slot.SlotID];                    
                }

                var pos = new Vector2(slot.SlotDef.Location.x + offsetX + areaOffset.x,
                                      slot.SlotDef.Location.y + offsetY + areaOffset.y);

                newPos[slot.SlotID] = pos;

                if (minPos.x > pos.x)                
                    minPos.x = pos.x;
                if (minPos.y > pos.y)
                    minPos.y = pos.y;
            }
            
            foreach (FormationSlot slot in slots)
            {                
                float scale = FORMATION_SCALE;

                slot.SetBasePosition(((newPos[slot.SlotID].x - minPos.x) * scale + (minPos.x)),
                                     ((newPos[slot.SlotID].y - minPos.y) * scale + (minPos.y)));
            }
            
            // Index labels sit 30 units above each slot's source point.
            float overlayOffset = -30;            

            for (int i = 0; i < slots.Count; i++)
            {
                VectorD pos = slots[i].GetSourceLocationGlobal();
                if (indexOverlays.Count > i)
                {
                    indexOverlays[i].X = (float)pos.x;
                    indexOverlays[i].Y = (float)pos.y + overlayOffset;
                }
            }

            // Bounds are shifted by the base offsets only; neither the per-area offsets nor the
            // scale apply to them.
            formationBounds = formationDef.FormationBounds;                        
            
            formationBounds.x += offsetX;            
            formationBounds.y += offsetY;                        

            // Expand the rect so there is area on the edges where they can drag and drop but don't have to         
            formationBounds.xMin -= 30;
            formationBounds.yMin -= 30;
            formationBounds.xMax += 90;
            formationBounds.yMax += 70;            
        }
        
        /// <summary>
        /// Called on each new area. It clears the wipe flag, then swaps escorts only when the
        /// escort rules report a change. Heroes pushed out by a new escort are moved into slots
        /// vacated by old escorts; with an old escort in slot 2 and a new one in slot 4 displacing
        /// hero H, H ends up in slot 2.
        /// </summary>
        public void SetNewArea(AreaLevel areaLevel)
        {
            allWiped = false;

            // Without rules neither escorts nor slot offsets can change, so nothing else is done.
            if (ActiveCampaign.CurrentRules == null)
                return;

            var escortInfo = ActiveCampaign.CurrentRules.Escorts;
            if (escortInfo.SetNewAreaAndCheckForChange(areaLevel.Level))
            {
                // Slots that held an escort; any still in the set after new escorts are placed are
                // free for displaced heroes.
                HashSet<FormationSlot> cleanUp = new HashSet<FormationSlot>();

                foreach (FormationSlot slot in slots)
                {
                    if (slot.HasHero && slot.GetHero().IsEscort)
                    {
                        cleanUp.Add(slot);

                        var hero = slot.GetHero();
                        slot.Locked = false;
                        slot.Init(null);
                        hero.Remove();
                    }
                }

                var current = escortInfo.CurrentChange;
                HashSet<Hero> usedHeroes = new HashSet<Hero>();
                if (current != null)
                {
                    foreach (var escort in current.Escorts)
                    {
                        // A fresh def per escort: a Graphic value makes an animal-tagged escort,
                        // while a HeroID copies that hero's tags, graphic and animation frames.
                        HeroDef def = new HeroDef();
                        int graphic = -1;
                        if (escort.Graphic.HasValue)
                        {
                            graphic = escort.Graphic.Value;
                            def.Tags.Add("animal");
                        }
                        else if (escort.HeroID.HasValue)
                        {
                            HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(escort.HeroID.Value); 
                            def.Tags = heroDef.Tags;
                            graphic = heroDef.Graphic;
                            def.AnimationFrames = heroDef.AnimationFrames;                            
                        }
                        def.Graphic = graphic;
                        def.Name = escort.Name;

                        var hero = new Hero(gameController.ActiveCampaignData, def);
                        hero.InitEscort(escort.HP, escort.EscortEffects);
                        hero.InitActive(gameController, true);
                        // escort.SlotID indexes slots directly and the escort's slot is locked, so
                        // players cannot drag onto it.
                        var slot = slots[escort.SlotID];
                        if (slot.HasHero && !slot.GetHero().IsEscort)
                            usedHeroes.Add(slot.GetHero());
                        cleanUp.Remove(slot);
                        slot.Init(hero);
                        slot.Locked = true;
                        slot.Sort = escort.Sort;
                    }
                }

                // Each vacated slot takes one displaced hero; once none are left the loop stops,
                // and the remaining vacated slots stay empty.
                foreach (var left in cleanUp)
                {
                    if (usedHeroes.Count > 0)
                    {
                        var heroSwap = usedHeroes.First();
                        usedHeroes.Remove(heroSwap);
                        left.Init(heroSwap);
                    }
                    else
                    {
                        break;
                    }
                }                
            }

            // Slot offsets can change per area as well, so slots are repositioned only when the
            // rules report a change.
            if (ActiveCampaign.CurrentRules.SlotOffsets.SetNewAreaAndCheckForChange(ActiveCampaign.CurrentAreaLevel))
            {
                UpdateSlotPositions();
            }
            
        }

        /// <summary>
        /// Walks from the last slot back to the first and places the hero in the first open slot
        /// that passes IsEndDragAllowed and the tag balance check, with the hero counted as coming
        /// in. If no slot passes, the hero is not placed.
        /// </summary>
        public void PlaceInAvailableSlot(Hero hero)
        {
            // In order to avoid having an adjacent slot used
            // by the same hero, see if we have an open slot
            // with that restriction in place.
            int preferAvoidHeroID = -1;
            int alternateSlot = -1;

            for (int i = slots.Count - 1; i >= 0; i--)
                if (slots[i].Open && 
                    IsEndDragAllowed(slots[i], hero) &&
                    CheckMatchingTags(null, hero))
                {                    
                    if (preferAvoidHeroID > 0)
                    {
                        var avoid = slots[i].SlotDef.Adjacent.Any(adjSlotId => slots[adjSlotId].HasHero && slots[adjSlotId].GetHero().Def.ID == preferAvoidHeroID);
                        if (avoid)
                        {
                            alternateSlot = i;
                        }
                        else
                        {
                            slots[i].Init(hero);
                            return;
                        }
                    }
                    else
                    {
                        slots[i].Init(hero);
                        return;
                    }                   
                }

            if (alternateSlot > 0)
            {
                slots[alternateSlot].Init(hero);
            }
        }

        /// <summary>
        /// Refreshes every slot's DPS text; both overloads do the same so either dispatcher event
        /// signature can subscribe.
        /// </summary>
        protected void UpdateSlotsDPSDisplay(ActiveCampaignData e)
        {
            foreach (FormationSlot slot in slots)
                slot.UpdateDPSText();
        }

        protected void UpdateSlotsDPSDisplay(ActiveCampaignData e, bool countUpNumbers)
        {
            foreach (FormationSlot slot in slots)
                slot.UpdateDPSText();
        }    

        /// <summary>
        /// Invincible escorts do not keep the party alive: the all-killed event fires as soon as no
        /// other living hero is left.
        /// </summary>
        private void HeroKilled(ActiveCampaignData e, Hero data)
        {
            CountAliveHeroes();

            if (slots.None(s => s.HasHero && s.GetHero().Type != Hero.HeroType.InvincibleEscort && s.GetHero().Alive))
            {                
                ActiveCampaign.EventDispatcher.FireAllHeroesKilled();
            }
        }

        /// <summary>
        /// Any hero change refreshes every slot's upgrade glow against the campaign's current gold.
        /// </summary>
        private void HeroChangedEvent(ActiveCampaignData e, Hero data)
        {
            foreach (FormationSlot slot in slots)
                if (slot.HasHero)
                    slot.UpdateHeroUpgradeGlow(gameController.ActiveCampaignData.Gold);
        }

        /// <summary>
        /// Snaps a screen position to a slot only when it is clearly near one: every slot within 70
        /// units scores 3 and each other one within 120 scores 1, and a score of 2 is needed. One
        /// slot at distance 100 scores 1 and gives null; one at 50 scores 3 and returns it; slots
        /// at 100 and 110 score 2 and return the nearer.
        /// </summary>
        public FormationSlot GetClosestSlot(Vector2 mousePos, Vector2 centerOffset, bool allowEmptySlots)
        {
            if (slots != null && slots.Count > 0)
            {
                mousePos = gameController.GameScreen.CharacterLayer.GlobalToLocal(mousePos);

                float closestDist = 9999;
                int countWithin70 = 0;
                int countWithin120 = 0;

                for (int i = 0; i < slots.Count; i++)
                {
                    // Hover and click only consider occupied slots; drops pass allowEmptySlots so
                    // empty slots can be targets.
                    if (slots[i].HasHero || allowEmptySlots)
                    {
                        var value = (mousePos - (slots[i].SlotBasePosition + centerOffset));
                        var dist = value.magnitude;

                        if (dist < 120)
                            countWithin120++;
                        if (dist < 70)
                            countWithin70++;

                        closestDist = Math.Min(closestDist, dist);
                    }
                }

                if ((countWithin70 * 2 + countWithin120) >= 2)
                {
                    FormationSlot closestSlot = null;

                    float closestSlotDist = 0.0f;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        FormationSlot slot = slots[i];
                        if (slot.HasHero || allowEmptySlots)
                        {                            
                            float x = (mousePos.x - (slot.SlotBasePosition.x + centerOffset.x));
                            float y = (mousePos.y - (slot.SlotBasePosition.y + centerOffset.y));
                            float closer = (float)Math.Sqrt(x * x + y * y);

                            if (closestSlot == null || closer < closestSlotDist)
                            {
                                closestSlot = slot;
                                closestSlotDist = closer;
                            }
                        }
                    }

                    return closestSlot;
                }
            }

            return null;
        }

        /// <summary>
        /// Global press handler; presses over the UI or during a drag are ignored.
        /// </summary>
        void MouseDown(Vector2 e)
        {            
            if (gameController.GameScreen.MouseOverWorld && !IsDragging)
            {
                FormationSlot slot = GetClosestSlot(e, new Vector2(0, 0), false);
                if (slot != null)
                    MouseDown(slot);                
            }
        }

        /// <summary>
        /// Only draggable slots react. On mobile a press must be held 0.6 seconds before
        /// DragInitiatedTimer starts the drag.
        /// </summary>
        public void MouseDown(FormationSlot slot)
        {
            if (slot.Dragable)
            {
                if (UISettings.MobileFormation)
                {
                    StopFingerForDrag();
                    holdToDragTimer.Start(.6f, DragInitiatedTimer, false);
                }
                mouseDownSlot = slot;
                slot.MouseDown();
            }
        }

        /// <summary>
        /// Releasing before the hold time passes cancels the pending drag.
        /// </summary>
        public void MouseUp(FormationSlot slot)
        {
            holdToDragTimer.Stop();
            mouseDownSlot = null;
        }

        /// <summary>
        /// Fires only from the hold timer; MouseUp and SlotDragging stop the timer and clear
        /// mouseDownSlot first.
        /// </summary>
        private void DragInitiatedTimer()
        {
            mouseDownSlot.DragInitiated();
            mouseDownSlot = null;
        }

        void MouseClick(Vector2 e)
        {     
            if (gameController.GameScreen.MouseOverWorld && !IsDragging)
            {
                FormationSlot slot = GetClosestSlot(e, new Vector2(0, 0), false);
                if (slot != null)                
                    slot.MouseClicked();                
            }
        }

        public FormationSlot DraggingSlot
        {
            get { return draggingSlot; }
        }

        public bool IsDragging
        {
            get { return draggingSlot != null; }
        }

        /// <summary>
        /// With a forced drag only the slot holding that hero can be picked up; otherwise every
        /// slot may start a drag.
        /// </summary>
        public bool IsStartDragAllowed(FormationSlot slot)
        {
            if (forcedDrag != null)
            {
                if (slot.HasHero && slot.GetHero().Def.ID == forcedDrag.HeroID)
                    return true;
                return false;
            }                

            return true;
        }

        /// <summary>
        /// Checks run in order and the first failure wins. Locked slots and a wiped formation
        /// always refuse, and a forced drag accepts only its target slot, skipping every later
        /// rule. swapIn is the incoming hero, while draggingSlot still describes the drag in
        /// progress.
        /// </summary>
        public bool IsEndDragAllowed(FormationSlot slot, Hero swapIn)
        {
            if (slot.Locked)
                return false;

            if (allWiped)
                return false;

            if (forcedDrag != null)
            {
                if (slot.SlotID == forcedDrag.ToSlotID)
                    return true;
                return false;
            }
            
            // A full formation still accepts an empty slot when the dragged hero is already on the
            // field, because moving it does not raise the count.
            if (!slot.HasHero && !CanDropMoreCrusaders)
            {
                if (draggingSlot == null || !draggingSlot.HasHero || draggingSlot.GetHero().Benched)
                    return false;
            }

            // Dropping an inactive hero into a full formation
            if (draggingSlot != null && draggingSlot.HasHero && draggingSlot.GetHero().Benched && !CheckMatchingTags(slot, draggingSlot))
                return false;

            if (slot.HaveAttackingMonstersReached)
                return false;

            // A slot must sit left of the front monster's x minus the slot size and 20 more units.
            var frontMonster = gameController.Area.GetFrontMonster(false, true, true, true, false, false, false);
            if (frontMonster != null)
            {
                if (slot.SlotBasePosition.x > (frontMonster.X - FormationSlot.SlotSize - 20))
                    return false;
            }
            
            // While monsters have reached the formation, drops are accepted only in columns with a
            // higher index than the frontmost targetable one, and nowhere if no column is
            // targetable.
            if (AttackingMonstersReached)
            {
                var frontmostSlot = GetFrontmostTargetableColumn();
                if (frontmostSlot == null)
                {
                    return false;
                }

                if (slot.Column <= frontmostSlot)
                {                                
                    return false;
                }
            }

            if (swapIn != null && swapIn.Blocked && gameController.CurrentRules.HeroesBlockedByArea != null &&
                !gameController.CurrentRules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
            {
                return false;
            }

            // A benched hero may not swap out a hero the rules force into the formation.
            if (slot.HasHero && swapIn != null && swapIn.Benched && gameController.CurrentRules != null && gameController.CurrentRules.ForceUseHeroes != null &&
                gameController.CurrentRules.ForceUseHeroes.Contains(slot.HeroDef.ID))
            {                
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Passes when the two tag groups differ by at most one: counts 3 and 2 pass, 3 and 1 fail.
        /// A hero matching both expressions counts in both groups.
        /// </summary>
        public bool CheckHeroSetHasMatchingTags(IEnumerable<Hero> heroes)
        {
            if (ActiveCampaign.CurrentRules.MustMatchTags == null)
                return true;

            var tag1 = ActiveCampaign.CurrentRules.MustMatchTags.First;
            var tag2 = ActiveCampaign.CurrentRules.MustMatchTags.Second;

            var count1 = heroes.Count(hero => hero.Def.ParseTagExpression(tag1, false));
            var count2 = heroes.Count(hero => hero.Def.ParseTagExpression(tag2, false));

            return Math.Abs(count1 - count2) <= 1;
        }

        /// <summary>
        /// Unwraps slots into their heroes, treating a null or empty slot as no hero.
        /// </summary>
        public bool CheckMatchingTags(FormationSlot removed, FormationSlot added)
        {            
            return CheckMatchingTags(removed != null && removed.HasHero ? removed.GetHero() : null,
                                     added != null && added.HasHero ? added.GetHero() : null);
        }

        /// <summary>
        /// Tests whether moving removed out and added in keeps the two tag groups balanced. Only
        /// Hero-type heroes are counted. removed counts only if it is on the field and added only
        /// if it comes from the bench, since a move within the formation changes neither count. A
        /// hero that matches both tags or neither shifts nothing.
        /// </summary>
        public bool CheckMatchingTags(Hero removed, Hero added)
        {
            if (ActiveCampaign.CurrentRules.MustMatchTags == null)
                return true;

            var tag1 = ActiveCampaign.CurrentRules.MustMatchTags.First;
            var tag2 = ActiveCampaign.CurrentRules.MustMatchTags.Second;

            var count1 = slots.Count(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().Def.ParseTagExpression(tag1, false));
            var count2 = slots.Count(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().Def.ParseTagExpression(tag2, false));

            // Take into account both swapping heroes
            int swap1 = 0;
            int swap2 = 0;

            if (removed != null && !removed.Benched)
            {
                bool tag1expr = removed.Def.ParseTagExpression(tag1, false);
                bool tag2expr = removed.Def.ParseTagExpression(tag2, false);

                if (tag1expr && !tag2expr)
                    swap1--;
                if (tag2expr && !tag1expr)                
                    swap2--;
            }

            if (added != null && added.Benched)
            {
                bool tag1expr = added.Def.ParseTagExpression(tag1, false);
                bool tag2expr = added.Def.ParseTagExpression(tag2, false);

                if (tag1expr && !tag2expr)
                    swap1++;
                if (tag2expr && !tag1expr)
                    swap2++;
            }

            // When one group leads, any change that widens the lead is rejected: adding to it or
            // removing from the other. With counts 3 and 2, adding a tag1-only hero from the bench
            // fails.
            if (count1 > count2)
            {
                if (swap2 < 0 || swap1 > 0)
                    return false;
            }
            if (count2 > count1)
            {
                if (swap2 > 0 || swap1 < 0)
                    return false;
            }
            // From equal counts one group may gain or lose a member, leaving a gap of one.
            // Removing a tag2 hero while adding a tag1 hero (swap1 1, swap2 -1) gives a negative
            // product and a gap of two, so it fails.
            if (count1 == count2 && swap1 * swap2 < 0)
                return false;

            return true;
        }        

        /// <summary>
        /// At the MaxActiveCrusaders limit, only a drag of a hero already on the field can still
        /// drop. A benched hero must also keep the tag groups balanced when counted as coming in.
        /// </summary>
        public bool CanDropMoreCrusaders
        {
            get
            {
                if (ActiveCampaign.CurrentRules.MaxActiveCrusaders != null &&
                    numFilledSlots >= ActiveCampaign.CurrentRules.MaxActiveCrusaders.Value)
                {
                    if (draggingSlot == null || !draggingSlot.HasHero || draggingSlot.GetHero().Benched)
                        return false;
                }
                // Dropping an inactive hero into a full formation
                if (draggingSlot != null && draggingSlot.HasHero && draggingSlot.GetHero().Benched && !CheckMatchingTags(null, draggingSlot))                         
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Called by a slot when its drag begins. It cancels the hold timer and marks the drag, and
        /// when the formation is full it shows empty slots as blocked instead of as targets. Drag
        /// arrows and the hero summary then appear.
        /// </summary>
        public void SlotDragging(FormationSlot slot, Vector2 pos)
        {
            holdToDragTimer.Stop();
            mouseDownSlot = null;
            draggingSlot = slot;
            ClearMouseOverSlot();

            // Read once, since the value depends on draggingSlot set just above.
            bool canDropMoreCrusaders = CanDropMoreCrusaders;
            
            for (int i = 0; i < slots.Count; i++)
            {
                // Mark empty circles as blocked if we can't place any more crusaders
                if (!canDropMoreCrusaders && !slots[i].HasHero)
                {
                    slots[i].ForceShowFormationCircle();
                    slots[i].ShowBlockedGraphic(true);
                }
                else
                {
                    slots[i].ShowFormationCircle(true, slot.GetHero());
                }

                slots[i].HideUI(true);
            }

            dragArrows.Init(draggingSlot, true);
            ShowFormationAbilityArrows(dragArrows);

            GameController.GameScreen.UIController.ShowHeroSummaryPopUp(slot.GetHero());            

            StopFingerForDrag();
        }

        public void ClearMouseOverSlot()
        {
            if (mouseOverSlot != null)
                mouseOverSlot.MouseExit();
            mouseOverSlot = null;
        }

        public void StopFingerForDrag()
        {            
        }

        /// <summary>
        /// Ends a drag. On a completed drag, events stay blocked while the swap and any benching
        /// happen, and run through the unblock callback once both are done. A position of (-1, -1)
        /// means there is no drop point, so no swap is tried.
        /// </summary>
        public void SlotDragged(FormationSlot slot, Vector2 pos, bool wasCompletedDrag)
        {
            bool removeDragArrows = true;

            FormationSlot swapSlot = null;
            if (wasCompletedDrag)
            {
                TempBlockFormationEvents = true;

                FormationSlot closestSlot = null;
                if (pos.x != -1 && pos.y != -1)
                {
                    closestSlot = GetClosestSlot(pos, new Vector2(), true);
                    if (closestSlot != null && !closestSlot.Locked && IsEndDragAllowed(closestSlot, slot.GetHero()))
                    {
                        swapSlot = closestSlot;
                        closestSlot.SwapIn(slot);
                    }
                }                
            }

            // Taken before draggingSlot is cleared: the dragged hero if it was on the field, used
            // for the tag check when it is benched.
            Hero draggedOut = draggingSlot != null && draggingSlot.HasHero && !draggingSlot.GetHero().Benched ? draggingSlot.GetHero() : null;                
            draggingSlot = null;

            if (wasCompletedDrag)
            {
                // Dropping below the bottom bar benches the dragged hero, unless a drag is forced,
                // the tag groups would unbalance or the rules force that hero to play.
                if (pos.y > GameSettings.ScreenHeight - UISettings.BottomBarHeight && forcedDrag == null)
                {     
                    if (draggedOut == null || CheckMatchingTags(draggedOut, null))
                    {
                        var hero = slot.GetHero();

                        bool canBench = true;
                        if (hero != null && gameController.CurrentRules != null && gameController.CurrentRules.ForceUseHeroes != null &&
                            gameController.CurrentRules.ForceUseHeroes.Contains(hero.Def.ID))
                        {
                            canBench = false;
                        }

                        if (canBench)
                        {
                            slot.Init(null);
                            ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
                        }                        
                    }                    
                }                                    
                                
                // The hero-list drag slot is emptied after every completed drag so it never keeps
                // a hero into the next one.
                if (heroListDragSlot.GetHero() != null)
                {
                    heroListDragSlot.Init(null);
                    ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
                }

                // On mobile a successful swap keeps the arrows and shows a fading arrow on the
                // target slot instead of clearing them.
                if (UISettings.MobileFormation && swapSlot != null)
                {
                    swapSlot.ShowFadeSlotArrow();
                    removeDragArrows = false;
                }

                TempBlockFormationEvents = false;
            }

            // Every slot drops its drag visuals; slot UI comes back only when the option to hide
            // circles is off.
            for (var i = 0; i < slots.Count; i++)
            {                
                slots[i].ShowFormationCircle(false, null);
                slots[i].ShowBlockedGraphic(false);
                if (!UserOptions.HideFormationCircles)
                    slots[i].ShowUI(true);
            }                    

            if (removeDragArrows)
                ClearFormationArrowsInternal();

            GameController.GameScreen.UIController.HideHeroSummaryPopUp();

            StartFingerAfterFailedDrag();
        }

        public void StartFingerAfterFailedDrag()
        {            
        }

        public bool InTransition
        {
            get { return inTransition; }
        }

        /// <summary>
        /// Starts a staggered move of every slot. Each slot adds one Wait before its timer is
        /// queued, and Go follows only after the loop, so TransitionDone cannot run until every
        /// slot's run has reported WaitDone. Empty slots hide their hero graphic for the move.
        /// </summary>
        public void Transition(FormationSlotRunHandler.TransitionDirection dir, Action transitionComplete)
        {              
            gameController.GameScreen.UIController.HideHeroSummaryPopUp();
            gameController.GameScreen.UIController.HideHeroFormationAbilityPopUp();

            inTransition = true;

            waitTransition.Init(TransitionDone);

            transitionDir = dir;
            this.transitionComplete = transitionComplete;

            for (int i = 0; i < slots.Count; i++)
            {
                if (dir == FormationSlotRunHandler.TransitionDirection.OffToLeft ||
                    dir == FormationSlotRunHandler.TransitionDirection.OffToRight)
                {
                    slots[i].StartingAreaTransition();
                }

                waitTransition.Wait();

                if (!slots[i].HasHero)
                    slots[i].HideHero();

                StaggerHero(i);
            }

            waitTransition.Go();
        }

        /// <summary>
        /// Delay is 0.4 times a random fraction; a fraction of 0.5 gives 0.2 seconds. The timer is
        /// kept so Clear can stop it.
        /// </summary>
        void StaggerHero(int slot)
        {            
            var timer = new SimpleTimer(TransitionStaggerVariance * (float)Utils.RandomDouble(),
                                        () => SlotTransition(slot));
            transitionTimers.Add(timer);
        }

        void SlotTransition(int slot)
        {                        
            slots[slot].RunHero(transitionDir, () => SlotTransitionDone(slot));
        }

        /// <summary>
        /// Reports one slot finished to the waiter after showing its hero again.
        /// </summary>
        void SlotTransitionDone(int slot)
        {                       
            slots[slot].ShowHero();

            waitTransition.WaitDone();
        }

        /// <summary>
        /// Only OffToLeft and OnFromRight finish the area transition on each slot. inTransition
        /// stays true until the callback has returned.
        /// </summary>
        void TransitionDone()
        {
            transitionTimers.Clear();

            if (transitionDir == FormationSlotRunHandler.TransitionDirection.OffToLeft ||
                transitionDir == FormationSlotRunHandler.TransitionDirection.OnFromRight)
            {
                SlotTransitionsDone();
            }

            if (transitionComplete != null)
                transitionComplete();

            inTransition = false;
        }

        /// <summary>
        /// Ends the area transition for each slot; console builds also recheck upgrade and
        /// hero-available effects.
        /// </summary>
        public void SlotTransitionsDone()
        {
            foreach (FormationSlot slot in slots)
            {
                slot.AreaTransitionDone();

                if (GameSettings.IsConsole)
                {
                    slot.CheckUpgradeEffect(ActiveCampaign);
                    slot.CheckHeroAvailableEffect(ActiveCampaign);
                }
            }                
        }        

        public void AreaActivated()
        {
            foreach (FormationSlot slot in slots)                        
                slot.AreaActivated();          
        }

        public void ShowHeroUIDisplays()
        {
            for (int i = 0; i < slots.Count; i++)
            {
                slots[i].ShowHeroUIDisplays();
            }
        }

        public void RestoreHeroHealth()
        {
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].GetHero() != null)
                {
                    slots[i].RestoreHeroHealth();
                }
            }
        }

        /// <summary>
        /// Scans columns from index 0 up and returns the first holding a targetable hero outside
        /// except, or null if none does.
        /// </summary>
        public int? GetFrontmostTargetableColumn(IEnumerable<FormationSlot> except = null)
        {
            for (int i = 0; i < slotsByColumn.Count; i++)
            {
                var column = slotsByColumn[i];
                for (int s = 0; s < column.Count; s++)
                {
                    if (column[s].ContainsTargetableHero)
                    {
                        if (except == null || !except.Contains(column[s]))
                            return i;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan from the highest column index down.
        /// </summary>
        public int? GetBackmostTargetableColumn(IEnumerable<FormationSlot> except = null)
        {
            for (int i = slotsByColumn.Count - 1; i >= 0; i--)
            {
                var column = slotsByColumn[i];
                for (int s = 0; s < column.Count; s++)
                {
                    if (column[s].ContainsTargetableHero)
                    {
                        if (except == null || !except.Contains(column[s]))
                            return i;
                    }
                }
            }

            return null;            
        }

        /// <summary>
        /// RANDOM draws from all slots by priority, BACK from the back column and FRONT from the
        /// front one; any other value falls through to FRONT. Null means nothing can be targeted.
        /// </summary>
        public FormationSlot GetAttackTarget(AttackDef.AttackTarget target, IEnumerable<FormationSlot> except = null)
        {
            switch (target)
            {
                case AttackDef.AttackTarget.RANDOM:
                    return GetPrioritySlot(slots, except);
                case AttackDef.AttackTarget.BACK:
                    var backColumn = GetBackmostTargetableColumn(except);
                    if (backColumn == null)
                        return null;
                    return GetPrioritySlot(slotsByColumn[backColumn.Value], except);                    
                case AttackDef.AttackTarget.FRONT:
                default:
                    var frontColumn = GetFrontmostTargetableColumn(except);
                    if (frontColumn == null)
                        return null;
                    return GetPrioritySlot(slotsByColumn[frontColumn.Value], except);
            }
        }

        /// <summary>
        /// FRONT_2_COL returns every slot in the frontmost targetable column and the next index,
        /// whether occupied or not, and empty when none is targetable; all other targets wrap the
        /// single pick.
        /// </summary>
        public IEnumerable<FormationSlot> GetAttackTargets(AttackDef.AttackTarget target, IEnumerable<FormationSlot> except = null)
        {
            if (target == AttackDef.AttackTarget.FRONT_2_COL)
            {
                var column = GetFrontmostTargetableColumn(except);                
                if (column == null)
                    return Enumerable.Empty<FormationSlot>();
                return Slots.Where(s => s.SlotDef.Column == column.Value || s.SlotDef.Column == column.Value + 1);                
            }

            return GetAttackTarget(target, except).ToSingleEnumerable();
        }

        /// <summary>
        /// Keeps the highest GetTargetPriority and breaks ties evenly: the k-th tied slot replaces
        /// the pick with chance 1/k. With three tied slots the second wins with 1/2 then the third
        /// with 1/3, so each ends up with 1/3. The parameter hides the slots field.
        /// </summary>
        FormationSlot GetPrioritySlot(IEnumerable<FormationSlot> slots, IEnumerable<FormationSlot> except = null)
        {
            int counter = 0;
            int bestPriority = 0;
            FormationSlot bestSlot = null;
            foreach(var slot in slots)
            {                
                if (slot.ContainsTargetableHero)
                {
                    if (except == null || !except.Contains(slot))
                    {
                        var hero = slot.GetHero();
                        var heroPriority = hero.GetTargetPriority();

                        if (bestSlot == null || heroPriority > bestPriority)
                        {                            
                            bestSlot = slot;
                            counter = 1;
                            bestPriority = heroPriority;
                        }
                        else if (heroPriority == bestPriority)
                        {
                            counter++;
                            var rand = (int)Math.Floor(Utils.RandomDouble() * counter);
                            if (rand == 0)
                                bestSlot = slot;
                        }
                    }                    
                }                
            }
                        
            return bestSlot;
        }
                        
        /// <summary>
        /// Holds a subset of the names CheckFormationRequirement handles; sleeping, formation_full
        /// and num_in_formation, among others, are absent.
        /// </summary>
        public static readonly HashSet<string> FormationRequirementStrings = new HashSet<string>() 
        { 
            "compare_targets",                        
            "crusader_adjacent",
            "has_adjacent",            
            "other_crusaders_in_col_under_attack",
            "any_crusaders_in_col_under_attack",
            "dead_hero_in_target_slots",
            "no_front",
            "no_adjacent",
            "no_adjacent_behind",
            "no_adjacent_ahead",
            "in_front_col",            
            "no_adjacent_humans",

            "num_in_column",
            "num_in_target_slots", 
            "num_adjacent",            

            "crusader_behind",
            "crusader_same_col",
            "crusader_ahead"
        };

        /// <summary>
        /// Optional with_tracked_effect narrows the result to slots whose hero has an incoming
        /// tracked effect from that source name.
        /// </summary>
        public IEnumerable<FormationSlot> GetFormationRequirementSlots(EffectRequirement req, FormationSlot baseSlot)
        {
            var slots = GetFormationRequirementSlotsBase(req, baseSlot);
            if (slots != null && req.Data != null && req.Data.ContainsKey("with_tracked_effect"))
            {
                string trackingName = SafeRead.GetString(req.Data, "with_tracked_effect");
                slots = slots.Where(slot => slot.HasHero && slot.GetHero().IncomingTrackedEffects.Sources.Any(s => s == trackingName));
            }
            return slots;
        }

        /// <summary>
        /// Returns the slots a requirement is judged over, and CheckFormationRequirement turns that
        /// set into a pass or fail. A null base slot or an unknown requirement gives null.
        /// </summary>
        IEnumerable<FormationSlot> GetFormationRequirementSlotsBase(EffectRequirement req, FormationSlot baseSlot)
        {            
            if (baseSlot == null)
                return null;

            var baseDef = baseSlot.SlotDef;
            
            switch (req.Requirement)
            {                
                case "has_adjacent":
                    return formationDef.ProcessTargetsFromKey(this, "adj", baseDef)
                                       .Select(GetSlotFromDef)
                                       .Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
                // The no_* cases return neighbours whether filled or not, because the check later
                // demands that none of them hold a hero.
                case "no_adjacent_behind":
                    return formationDef.ProcessTargetsFromKey(this, "adj_behind", baseDef)
                                       .Select(GetSlotFromDef);                
                case "no_adjacent_ahead":
                    return formationDef.ProcessTargetsFromKey(this, "adj_ahead", baseDef)
                                       .Select(GetSlotFromDef);                
                case "no_adjacent":
                case "no_adjacent_humans":
                    return formationDef.ProcessTargetsFromKey(this, "adj", baseDef)
                                       .Select(GetSlotFromDef);                
                // Slots in the next column that list the base slot as adjacent.
                case "no_front":
                    return formationDef.ProcessTargetsFromKey(this, "next_col", baseDef)
                                       .Where(def => def.Adjacent.Contains(baseSlot.SlotDef.ID))
                                       .Select(GetSlotFromDef);                
                // Returns a single slot only in column 0, so the check passes on a count of
                // exactly one.
                case "in_front_col":
                    if (baseSlot.Column == 0)
                        return baseSlot.ToSingleEnumerable();
                    return Enumerable.Empty<FormationSlot>();
                case "num_adjacent":
                    var adjacentSlots = formationDef.ProcessTargetsFromKey(this, "adj", baseDef)
                                                    .Select(GetSlotFromDef)
                                                    .Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
                    return FilterBySatisfiesTags(req.Data, adjacentSlots);
                // Only a fielded hero adjacent to the base slot counts; a benched one gives an
                // empty set.
                case "crusader_adjacent":
                    var hero = gameController.ActiveCampaignData.HeroHandler.GetHeroByID(SafeRead.Int(req.Data, "target_hero_id"));
                    if (hero != null && !hero.Benched && baseDef.Adjacent.Contains(hero.SlotID))
                        return Slots[hero.SlotID].ToSingleEnumerable();
                    return Enumerable.Empty<FormationSlot>();
                case "crusader_behind":
                case "crusader_same_col":
                // These return the target hero's slot anywhere in the formation; the column
                // relation is tested later in CheckFormationRequirement.
                case "crusader_ahead":
                case "hero_in_formation":
                    if (!req.Data.ContainsKey("target_hero_id"))
                        return Enumerable.Empty<FormationSlot>();
                    int heroId = SafeRead.Int(req.Data, "target_hero_id");
                    FormationSlot heroSlot = slots.Find(s => s.HasHero && s.GetHero().Def.ID == heroId);
                    if (heroSlot != null)
                        return heroSlot.ToSingleEnumerable();
                    return Enumerable.Empty<FormationSlot>();
                case "formation_full":
                    return slots;
                case "formation_not_full":
                    return slots.Where(slot => !slot.HasHero);
                case "num_in_column":
                    var column = formationDef.ProcessTargetsFromKey(this, "col", baseDef).Select(GetSlotFromDef);                                        
                    column = column.Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
                    return FilterBySatisfiesTags(req.Data, column);
                case "num_in_target_slots":
                    if (!req.Data.ContainsKey("targets"))
                        return Enumerable.Empty<FormationSlot>();
                    var targets = formationDef.ProcessTargetsFromKey(this, SafeRead.GetString(req.Data, "targets"), baseDef)
                                              .Select(GetSlotFromDef);                                                          
                    targets = targets.Where(slot => slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort);
                    return FilterBySatisfiesTags(req.Data, targets);
                case "num_in_formation":
                    var formation = slots.Where(slot => slot.HasHero);
                    return FilterBySatisfiesTags(req.Data, formation);
                case "other_crusaders_in_col_under_attack":                
                    return formationDef.ProcessTargetsFromKey(this, "col", baseDef)
                                       .Select(GetSlotFromDef)
                                       .Where(slot => slot != baseSlot && slot.HasHero && slot.HaveAttackingMonstersReached);
                case "any_crusaders_in_col_under_attack":                
                    return formationDef.ProcessTargetsFromKey(this, "col", baseDef)
                                       .Select(GetSlotFromDef)
                                       .Where(slot => slot.HasHero && slot.HaveAttackingMonstersReached);
                // Later keys override earlier ones, so any beats ids and ids beats all. With any
                // key the base slot may count and heroes are filtered by the listed IDs; with
                // none, every attacked slot except the base counts.
                case "crusaders_under_attack":                
                    HashSet<int> specificCrusaders = null;
                    string key = null;
                    FormationSlot disallowSlot = baseSlot;
                    if (req.Data.ContainsKey("all"))
                        key = "all";
                    if (req.Data.ContainsKey("ids"))
                        key = "ids";
                    if (req.Data.ContainsKey("any"))
                        key = "any";                        
                    if (key != null)
                    {
                       specificCrusaders = new HashSet<int>(SafeRead.ListInt(req.Data, key, null, true));
                       disallowSlot = null;
                    }

                    return formationDef.ProcessTargetsFromKey(this, "all", baseDef)
                                       .Select(GetSlotFromDef)
                                       .Where(slot => slot != disallowSlot &&
                                                      slot.HasHero && 
                                                      slot.HaveAttackingMonstersReached &&
                                                      (specificCrusaders == null || specificCrusaders.Contains(slot.GetHero().Def.ID)));
                // Union over every listed target key of slots holding a dead non-escort hero; a
                // missing targets entry gives an empty set.
                case "dead_hero_in_target_slots":
                    HashSet<FormationSlot> deadSlots = new HashSet<FormationSlot>();
                    if (req.Data.ContainsKey("targets"))
                    {
                        var targetKeys = SafeRead.ListString(req.Data, "targets", null, true);
                        foreach (var k in targetKeys)
                            deadSlots.AddRange(formationDef.ProcessTargetsFromKey(this, k, baseDef)
                                                       .Select(GetSlotFromDef)
                                                       .Where(slot => slot.HasHero && !slot.GetHero().IsEscort && !slot.GetHero().Alive));
                        return deadSlots;
                    }
                    return Enumerable.Empty<FormationSlot>();
                // Union of the two target sets; the counting comparison itself happens in
                // CheckFormationRequirement.
                case "compare_targets":
                    if (req.Data.ContainsKey("target1") && req.Data.ContainsKey("target2"))
                    {                                                
                        HashSet<FormationSlot> slots2 = new HashSet<FormationSlot>();
                        var t1 = new EffectTargetParams(req.Data["target1"]);
                        var t2 = new EffectTargetParams(req.Data["target2"]);
                        slots2.AddRange(formationDef.ProcessTargetsFromKey(this, t1.TargetName, baseSlot.SlotDef, t1.Data).Select(def => Slots[def.ID]));
                        slots2.AddRange(formationDef.ProcessTargetsFromKey(this, t2.TargetName, baseSlot.SlotDef, t2.Data).Select(def => Slots[def.ID]));
                        return slots2;
                    }
                    return Enumerable.Empty<FormationSlot>();
            }

            return null;
        }

        /// <summary>
        /// A condition entry takes precedence and skips satisfies_tag_exp; an unknown condition
        /// returns an empty list.
        /// </summary>
        IEnumerable<FormationSlot> FilterBySatisfiesTags(Dictionary<string, object> req, IEnumerable<FormationSlot> slots)
        {
            if (req.ContainsKey("condition"))
            {
                var result = new List<FormationSlot>();                
                switch (SafeRead.GetString(req, "condition"))
                {
                    // Keeps the first slot for each distinct combination of race tags, with tags
                    // sorted and joined so order does not matter. Heroes tagged elf, elf and human
                    // give two slots, and heroes with no race tag share one combination.
                    case "unique_race":
                        HashSet<string> uniques = new HashSet<string>();                                                   
                        var raceTags = SafeRead.ListString(CrusadersGameDataSet.Instance.GetGameRuleDefByRuleName("race_tags").Rule, "tags", null, true);
                        raceTags.Sort();
                        foreach (var slot in slots)
                        {
                            HeroDef def = slot.HeroDef;
                            string tagStr = String.Join("|", raceTags.Where(t => def.Tags.Contains(t)).ToArray());
                            if (!uniques.Contains(tagStr))
                            {
                                result.Add(slot);
                                uniques.Add(tagStr);
                            }
                        }
                        break;                    
                }
                return result;
            }
            if (req.ContainsKey("satisfies_tag_exp"))
            {
                var tagExpr = SafeRead.GetString(req, "satisfies_tag_exp");
                slots = slots.Where(slot => slot.HeroDef.ParseTagExpression(tagExpr, false));
            }
            return slots;
        }

        /// <summary>
        /// A few requirements are answered directly; the rest judge the slot set from
        /// GetFormationRequirementSlots by requirement name. Anything unmatched, including a null
        /// set, fails.
        /// </summary>
        public bool CheckFormationRequirement(EffectRequirement req, FormationSlot baseSlot)
        {
            if (req.Requirement == "compare_targets" && req.Data.ContainsKey("comparison") &&
                req.Data.ContainsKey("target1") && req.Data.ContainsKey("target2"))
            {
                var t1 = new EffectTargetParams(req.Data["target1"]);
                var t2 = new EffectTargetParams(req.Data["target2"]);
                var slots1 = formationDef.ProcessTargetsFromKey(this, t1.TargetName, baseSlot.SlotDef, t1.Data);
                var slots2 = formationDef.ProcessTargetsFromKey(this, t2.TargetName, baseSlot.SlotDef, t2.Data);
                // Only non-escort heroes count on each side; an unknown comparison name fails.
                var count1 = slots1.Where(s => Slots[s.ID].HasHero && !Slots[s.ID].GetHero().IsEscort).Count();
                var count2 = slots2.Where(s => Slots[s.ID].HasHero && !Slots[s.ID].GetHero().IsEscort).Count();

                switch (SafeRead.GetString(req.Data, "comparison"))
                {
                    case "less_than":
                        return count1 < count2;
                    case "less_than_equal":
                        return count1 <= count2;
                    case "greater_than":
                        return count1 > count2;
                    case "greater_than_equal":
                        return count1 >= count2;
                    case "equal":
                        return count1 == count2;
                }
                return false;
            }
            else if (req.Requirement == "sleeping")
            {
                if (baseSlot.IsThis<Hero>())
                {
                    Hero h = baseSlot.GetThisAs<Hero>();
                    return h.Blocked;
                }

                return false;
            }            
            else if (req.Requirement == "formation_not_moving")
            {
                return gameController.Area.ScrollingBackground.Paused;
            }
            else if (req.Requirement == "formation_not_under_attack")
            {
                return numAttackingMonstersReached == 0;
            }
                                
            var slots = GetFormationRequirementSlots(req, baseSlot);
            if (slots != null)
            {
                switch (req.Requirement)
                {
                    case "crusader_adjacent":
                    case "hero_in_formation":
                    case "has_adjacent":
                    case "formation_not_full":
                    case "other_crusaders_in_col_under_attack":
                    case "any_crusaders_in_col_under_attack":
                    case "dead_hero_in_target_slots":
                        return slots.Count() > 0;
                    // With an all or ids list, every listed hero must be under attack: ids [3, 7]
                    // with only 3 attacked gives 1 against 2 and fails. An any list needs just
                    // one.
                    case "crusaders_under_attack":
                        string key = null;
                        if (req.Data.ContainsKey("all"))
                            key = "all";
                        if (req.Data.ContainsKey("ids"))
                            key = "ids";
                        if (key != null)
                        {
                            List<object> crusaders = (List<object>)req.Data[key];
                            return crusaders != null && slots.Count() == crusaders.Count;
                        }

                        return slots.Count() > 0;
                    case "no_front":
                    case "no_adjacent":
                    case "no_adjacent_behind":
                    case "no_adjacent_ahead":
                        return slots.None(slot => slot.HasHero);
                    case "in_front_col":
                        return slots.Count() == 1;
                    case "no_adjacent_humans":
                        return slots.All(slot => !slot.HasHero || slot.GetHero().IsEscort || !slot.HeroDef.HasTag("human"));
                    case "formation_full":
                        return slots.None(slot => !slot.HasHero);
                    case "num_in_target_slots":
                    case "num_in_column":
                    case "num_in_formation":
                    case "num_adjacent":
                        // amount wins over greater_than, which wins over less_than; none of them
                        // set fails.
                        if (req.Data.ContainsKey("amount"))
                            return slots.Count() == SafeRead.Int(req.Data, "amount");
                        else if (req.Data.ContainsKey("greater_than"))
                            return slots.Count() > SafeRead.Int(req.Data, "greater_than");
                        else if (req.Data.ContainsKey("less_than"))
                            return slots.Count() < SafeRead.Int(req.Data, "less_than");
                        return false;
                    case "crusader_behind":
                    case "crusader_same_col":
                    case "crusader_ahead":                        
                        if (!req.Data.ContainsKey("target_hero_id"))
                            return false;

                        int heroId = SafeRead.Int(req.Data, "target_hero_id");

                        // The target must be in the base column plus this offset: behind uses +1,
                        // ahead -1 and same column 0. With base column 1 and the target in column
                        // 2, crusader_behind passes.
                        int colOffset = 0;
                        if (req.Requirement == "crusader_behind")
                            colOffset = 1;
                        if (req.Requirement == "crusader_ahead")
                            colOffset = -1;

                        return slots.Count() > 0 && slots.All(slot => slot.Column == baseSlot.Column + colOffset);
                }
            }            

            return false;
        }

        /// <summary>
        /// The def's slot ID of -1 marks the slot as outside the formation. It is then wired like a
        /// formation slot and pressed, so hero-list drags follow the same drag path, mobile hold
        /// timer included.
        /// </summary>
        public void StartDragSlot(Hero hero)
        {            
            FormationSlotDef def = new FormationSlotDef(null);
            def.SlotID = -1;
            heroListDragSlot.InitFormation(def);
            heroListDragSlot.Init(hero);

            heroListDragSlot.OnDragging = SlotDragging;
            heroListDragSlot.OnDragged = SlotDragged;

            MouseDown(heroListDragSlot);
        }

        public ArrowGenerator ArrowGenerator
        {
            get { return arrowGenerator; }
        }

        /// <summary>
        /// Replaces any current arrows, puts the container on the dialog UI layer or the character
        /// layer as the generator asks, and registers a per-frame update keyed by this formation
        /// that ClearArrowUpdating removes.
        /// </summary>
        public void ShowFormationAbilityArrows(ArrowGenerator generator)
        {
            ClearFormationArrowsInternal();
            arrowsShowing = true;

            arrowGenerator = generator;            
            arrowLayer = generator.GetArrowLayer();

            arrowContainer.MouseChildren = false;
            arrowContainer.MouseEnabled = false;
            arrowContainer.Alpha = 1.0f;

            var dialogManager = DialogManager.Instance;
            if (arrowLayer == FormationAbilityArrowsLayer.UI)
            {
                arrowContainer.Z = 99999f;

                dialogManager.GetUILayer().addChildAt(arrowContainer, 0);                    
            }
            else
            {
                arrowContainer.Z = -999f;
                gameController.GameScreen.CharacterLayer.addChild(arrowContainer);
            }

            generator.Setup(arrowContainer);

            arrowContainer.Update();            

            EnterFrameManager.Instance.Add(this, UpdateArrows);
        }

        public void UpdateArrows(float timeElapsed)
        {
            if (arrowGenerator != null)
            {
                arrowGenerator.Update();
                arrowContainer.Update();
            }
        }

        /// <summary>
        /// A slot both sourcing and receiving an arrow counts as a source only. Targeted living
        /// heroes get circles; during a drag, source heroes stay opaque, other living heroes and
        /// the dragged slot go to half alpha, and the rest reset.
        /// </summary>
        void ApplyFormationArrowSlotEffects()
        {            
            var sources = new HashSet<FormationSlot>(arrowContainer.AllSources.Where(s => s is FormationSlot).Select(s => (FormationSlot)s));
            var targets = new HashSet<FormationSlot>(arrowContainer.AllTargets.Where(s => s is FormationSlot).Select(s => (FormationSlot)s));

            targets.RemoveRange(sources);

            if (sources.Count + targets.Count > 0)
            {             
                foreach (var slot in slots)
                    if (slot.HasHero && slot.GetHero().Alive)
                        slot.ShowFormationCircle(targets.Contains(slot), null);

                if (IsDragging)
                {                    
                    foreach (var slot in slots)
                    {
                        if (slot.HasHero && slot.GetHero().Alive)
                            slot.SetHeroAlpha(sources.Contains(slot) ? 1.0f : 0.5f);
                        else if (slot == draggingSlot)
                            slot.SetHeroAlpha(0.5f);
                        else
                            slot.SetHeroAlpha(null);
                    }
                }
            }
        }

        /// <summary>
        /// Clears only when the caller still owns the arrows, so one generator cannot remove
        /// another's.
        /// </summary>
        public void ClearFormationArrows(ArrowGenerator generator)
        {
            if (generator == arrowGenerator)
                ClearFormationArrowsInternal();
        }

        /// <summary>
        /// Stops per-frame updates and fades the container to 0 over 2.8 seconds before removing
        /// the arrows.
        /// </summary>
        public void FadeFormationArrows()
        {                        
            if (arrowGenerator == null)
                return;

            ClearArrowUpdating();

            arrowsFadeTween.Init(UpdateArrowsAlpha, SimpleTween.QuadEaseIn, arrowContainer.Alpha, 0, 2.8f);
            arrowsFadeTween.OnFinish = RemoveArrows;
        }

        void ClearFormationArrowsInternal()
        {            
            if (arrowGenerator == null)
                return;

            ClearArrowUpdating();

            RemoveArrows();            
        }

        void ClearArrowUpdating()
        {
            foreach (var slot in slots)
                slot.SetHeroAlpha(null);

            EnterFrameManager.Instance.Remove(this);
        }        

        void UpdateArrowsAlpha(float v)
        {
            arrowContainer.Alpha = v;
        }

        /// <summary>
        /// Reached only after an arrowGenerator null check in the clear paths or through the fade
        /// started with one, since it clears the generator directly.
        /// </summary>
        void RemoveArrows()
        {            
            arrowContainer.Clear();
            arrowContainer.RemoveFromParent();
            arrowGenerator.Clear();
            arrowGenerator = null;
            arrowsFadeTween.Stop();
            arrowsShowing = false;

            foreach (var slot in slots)
                slot.ShowFormationCircle(false, null);
        }

        public int NumAttackingMonstersReached
        {
            get { return numAttackingMonstersReached; }
        }

        public int NumRangedAttackingMonsters
        {
            get { return numRangedAttackingMonsters; }
        }

        public bool AttackingMonstersReached
        {
            get { return numAttackingMonstersReached > 0; }
        }

        /// <summary>
        /// Recounts attackers across all slots and notifies both listeners. Slot animations change
        /// only when the formation crosses between no attackers and some.
        /// </summary>
        void AttackingMonstersChanged(FormationSlot slot, FormationSlot.AttackingMonsterChangeType type)
        {
            var wasAttackingReached = AttackingMonstersReached;
            var oldNumAttackingReached = numAttackingMonstersReached;
            var oldNumRangedAttackers = numRangedAttackingMonsters;

            numAttackingMonstersReached = slots.Sum(s => s.NumAttackingMonstersReached);
            numRangedAttackingMonsters = slots.Sum(s => s.NumRangedAttackingMonsters);

            if (OnAttackingMonstersChanged != null)
                OnAttackingMonstersChanged(numAttackingMonstersReached, numRangedAttackingMonsters, oldNumAttackingReached, oldNumRangedAttackers);

            ActiveCampaign.EventDispatcher.FireFormationAttackersChanged(numAttackingMonstersReached);

            if (wasAttackingReached != AttackingMonstersReached)
            {
                foreach (FormationSlot s in slots)
                    if (AttackingMonstersReached)
                        s.SetFormationUnderAttackAnimation();
                    else
                        s.SetNormalGraphicState();
            }
        }
        
        public void FormationCinematic()
        {            
            foreach (var slot in slots)
            {                                
                slot.SetNormalGraphicState();
            }
        }

        public void FormationCheer()
        {
            foreach (var slot in slots)
            {                                
                slot.StartHopAnimation();
            }
        }
        
        public bool ReadyToTransitionAfterWipe
        {
            get { return wipeAllGraphics.Count == 0; }
        }

        public bool AllWiped
        {
            get { return allWiped; }
        }

        /// <summary>
        /// Runs once until SetNewArea resets the flag. Living non-invincible heroes lose all their
        /// health, and the wiper always does. With a null def no overlays start, so
        /// ReadyToTransitionAfterWipe is already true and the callback never fires.
        /// </summary>
        public void ActivateWipeAll(Hero wiper, GraphicDef def)
        {
            if (allWiped)
                return;

            allWiped = true;

            foreach (var slot in slots)
            {
                if (slot.HasHero)
                {
                    var kill = slot.GetHero().Alive && slot.GetHero().Type != Hero.HeroType.InvincibleEscort;
                    if (slot.GetHero() == wiper)
                        kill = true;
                    if (kill)
                    {
                        slot.GetHero().ChangeHealthBy(-slot.GetHero().Health, false);
                        if (def != null)
                        {
                            Drawable wipe = slot.AddOverlayGraphicRemoveAtEnd(def, DoneWipeGraphic);
                            wipeAllGraphics.Add(wipe);
                        }                            
                    }
                }
            }
        }

        /// <summary>
        /// Fires OnReadyToTransitionAfterWipe once the last tracked wipe graphic ends; unknown
        /// graphics are ignored.
        /// </summary>
        void DoneWipeGraphic(Drawable wipe)
        {
            if (wipeAllGraphics.Contains(wipe))
            {
                wipeAllGraphics.Remove(wipe);
                if (wipeAllGraphics.Count == 0 && OnReadyToTransitionAfterWipe != null)
                    OnReadyToTransitionAfterWipe();
            }
        }       

        class ForcedDrag
        {
            public int HeroID;
            public int ToSlotID;
        }
    }
}
