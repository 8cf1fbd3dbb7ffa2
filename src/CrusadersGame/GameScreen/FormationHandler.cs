/*
 * Runs the formation each frame. Slots update in an order that puts queued ultimates first,
 * earliest queued first, and then the slot attacked longest ago. When no drag or transition is
 * active, the slot under the mouse is tracked, first through the display tree and then by nearest
 * slot. Changes in it switch slot UI, the hero summary and, with circles hidden, the five-second
 * fade timer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen
{
    public partial class Formation
    {
        /// <summary>
        /// slotsByColumn is indexed by column, with index 0 scanned first for the front.
        /// </summary>
        List<FormationSlot> byDPS = new List<FormationSlot>();
        List<List<FormationSlot>> slotsByColumn = new List<List<FormationSlot>>();

        private FormationSlot mouseOverSlot;

        public void Update(float timeElapsed)
        {            
            byDPS.Sort((a, b) =>
                {      
                    // Check for ultimate queued
                    bool queuedA = a.HasHero && a.GetHero().UltimateAttack != null && a.GetHero().UltimateAttack.Queued;
                    bool queuedB = b.HasHero && b.GetHero().UltimateAttack != null && b.GetHero().UltimateAttack.Queued;
                    if (queuedA && queuedB)
                        return (int)((ulong)a.GetHero().UltimateAttack.LastQueueTime - (ulong)b.GetHero().UltimateAttack.LastQueueTime);
                    if (queuedA)
                        return -1;
                    if (queuedB)
                        return 1;

                    // No ultimate queued, check that last attack time
                    return a.LastAttackedTime.CompareTo(b.LastAttackedTime);
                });
            // Slots up to and including the first whose Update returns true get true as the second
            // argument; every later slot gets false.
            bool nonSelectedAttacked = false;
            for (int i = 0; i < byDPS.Count; i++)
                if (byDPS[i].Update(timeElapsed, !nonSelectedAttacked))
                    nonSelectedAttacked = true;            
            
            // Hover is not tracked during drags or transitions, and with circles hidden no fade
            // may start then.
            if (IsDragging || inTransition)
            {
                if (UserOptions.HideFormationCircles)
                {                    
                    StopFadeSlotsTimer();
                }
                        

                mouseOverSlot = null;
            }
            else
            {
                FormationSlot newMouseOverSlot = null;
                // Walks up from the mouse target until a drawable carries a FormationSlot; if none
                // does, the nearest occupied slot is used while over the world.
                for (Drawable toCheck = MouseUpdater.Instance.MouseOverTarget; toCheck != null; toCheck = toCheck.Parent)
                    if (toCheck.UserData is FormationSlot)
                    {
                        newMouseOverSlot = (FormationSlot)toCheck.UserData;
                        break;
                    }
                    
                if (newMouseOverSlot == null && gameController.GameScreen.MouseOverWorld)
                {
                    Vector2 mousePos = MouseUpdater.MousePos;
                    newMouseOverSlot = GetClosestSlot(mousePos, new Vector2(), false);
                }
                if (mouseOverSlot != newMouseOverSlot)
                {
                    if (mouseOverSlot != null)                    
                        mouseOverSlot.MouseExit();
                    gameController.GameScreen.UIController.HideHeroSummaryPopUp();

                    mouseOverSlot = newMouseOverSlot;                                        

                    for (var i = 0; i < slots.Count; i++)
                    {
                        if (mouseOverSlot == null)
                        {
                            // if this mouse is out of options then we should show everyone                            
                            if (!UserOptions.HideFormationCircles)
                                slots[i].ShowUI(true);                            
                        }
                        else if (slots[i] == mouseOverSlot)
                        {
                            // ignore the slot showing the UI                            
                            slots[i].ShowUI(false);

                            if (slots[i].HasHero)
                                gameController.GameScreen.UIController.ShowHeroSummaryPopUp(slots[i].GetHero());
                        }
                        else
                        {
                            // show only the important info
                            slots[i].HideUI(true);
                        }
                    }

                    // With circles hidden, hovering a slot cancels the fade and leaving every slot
                    // starts a fresh five-second fade.
                    if (mouseOverSlot != null)
                    {
                        if ((UserOptions.HideFormationCircles))
                           StopFadeSlotsTimer();
                                                

                        mouseOverSlot.MouseEnter();                        
                    } else if (UserOptions.HideFormationCircles)
                        StartFadeSlotsTimer();                       
                }
            }
        }
        public void StopFadeSlotsTimer()
        {
            fadeAllSlotsTimer.Stop();         
        }    

        /// <summary>
        /// Stopping first makes the five seconds count from the latest call.
        /// </summary>
        public void StartFadeSlotsTimer()
        {
            fadeAllSlotsTimer.Stop();
            fadeAllSlotsTimer.Start(5, FadeAllSlots);
        }

        void FadeAllSlots()
        {
            foreach (var slot in slots)
                slot.HideUI(true);

        }
    }
}
