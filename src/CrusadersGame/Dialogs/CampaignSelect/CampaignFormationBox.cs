/*
 * Draws a formation as one dot sprite per slot of the formation in the given GameRules, placed at
 * each slot's location scaled by the requested width divided by 70. Init can run repeatedly: it
 * detaches the previous dots, reuses the stored Drawables by index, resets each to the empty
 * frame, and then re-frames every slot named by an escort as unknown or friendly, depending on the
 * rules. ActualWidth and ActualHeight scale the size by the same factor, and the details panel
 * uses them to centre the box.
 */
namespace CrusadersGame.Dialogs.CampaignSelect
{
    using System.Collections.Generic;

    using CrusadersGame.Defs;
    using CrusadersGame.GameChanges;
    using CrusadersGame.GameScreen.UIComponents;
    using CrusadersGame.GameUtils;
    using CrusadersGame.User;
    
    using UnityEngine;

    using UnityGameEngine.Display;

    public class CampaignFormationBox : Drawable
    {
        /// <summary>
        /// Set from rules.Formation in Init and exposed through Def; null until Init has run.
        /// </summary>
        private FormationDef formationDef;

        /// <summary>
        /// Kept across Init calls and reused by index. The list only grows, so it can hold more
        /// dots than the current formation has slots; the extra dots stay detached.
        /// </summary>
        private List<Drawable> formationSpots = new List<Drawable>();

        /// <summary>
        /// Ratio of the width passed to Init to 70. It stays 1 until Init runs, so ActualWidth and
        /// ActualHeight equal Width and Height before then.
        /// </summary>
        private float scaleFactor = 1.0f;

        public CampaignFormationBox()
        {
            
        }

        public FormationDef Def
        {
            get
            {
                return this.formationDef;
            }
        }

        public float ActualWidth
        {
            get
            {
                return this.Width * this.scaleFactor;
            }
        }

        public float ActualHeight
        {
            get
            {
                return this.Height * this.scaleFactor;
            }
        }

        public void Init(GameRules rules, int width)
        {
            this.formationDef = rules.Formation;

            int defaultWidth = 80;
            int defaultHeight = 70;

            defaultWidth = width;

            // Example: width 55 gives 55 / 70 ≈ 0.786, so a slot at (35, 70) is drawn at about
            // (27.5, 55).
            this.scaleFactor = (float)defaultWidth / (float)defaultHeight;

            defaultHeight = (int)(defaultHeight * this.scaleFactor);

            // Every earlier dot is detached first. The loop below re-adds only the dots the
            // current formation uses, so leftovers from a larger formation don't stay on screen.
            foreach (var formationSpot in this.formationSpots)
            {
                this.removeChild(formationSpot);
            }
            // Find bounding box
            Rect boundingBox = new Rect(999.0f, 999.0f, 0.0f, 0.0f);

            List<Drawable> spots = new List<Drawable>();
            for (int i = 0; i < this.formationDef.Slots.Count; i++)
            {
                // A new dot is created only when this formation has more slots than any formation
                // shown before.
                if (this.formationSpots.Count <= i)
                {
                    this.formationSpots.Add(new Drawable("UI_FormationDotNew"));
                }

                Drawable spot = this.formationSpots[i];
                // A reused dot may still show an escort frame from the previous formation, so it
                // is reset before the escort pass below.
                spot.gotoAndStop(FormationSlotStates.EMPTY);

                this.addChild(spot);

                spots.Add(spot);

                spot.X = this.formationDef.Slots[i].Location.x * this.scaleFactor;
                spot.Y = this.formationDef.Slots[i].Location.y * this.scaleFactor;

                if (spot.X < boundingBox.x)
                {
                    boundingBox.x = spot.X;
                }

                if (spot.X > boundingBox.width)
                {
                    boundingBox.width = spot.X;
                }

                if (spot.Y < boundingBox.y)
                {
                    boundingBox.y = spot.Y;
                }

                if (spot.Y > boundingBox.height)
                {
                    boundingBox.height = spot.Y;
                }
            }

            // Escort frames overwrite the EMPTY frame set above. SlotID indexes formationSpots
            // directly, so it must be below the list's count or the indexer throws.
            var escortArray = rules.Escorts.GetAll();

            foreach (var escort in escortArray)
            {
                foreach (var slot in escort.Escorts)
                {
                    if (this.formationSpots[slot.SlotID] != null)
                    {
                        if (rules.UnknownFormationChanges)
                        {
                            this.formationSpots[slot.SlotID].gotoAndStop(FormationSlotStates.UNKNOWN);
                        }
                        else
                        {
                            this.formationSpots[slot.SlotID].gotoAndStop(FormationSlotStates.FRIENDLY);
                        }
                       
                    }
                }
            }
        }
    }
}
