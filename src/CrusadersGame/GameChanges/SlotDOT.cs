/*
 * Deals ongoing damage to heroes in chosen formation slots. It creates one SlotDOTHandler per slot
 * and registers it with the formation's timed actions. Removal marks the handlers inactive rather
 * than unregistering them.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges {
	public class SlotDOT : IActiveGameChange {
		public double PercentDamagePerSecond;
		public List<int> SlotIDs;
		public bool CanKill;
		private List<SlotDOTHandler> dots = new List<SlotDOTHandler>();

		public SlotDOT(Dictionary<string, object> details) {
			// Stored as a fraction, so a configured 5 becomes 0.05.
			this.PercentDamagePerSecond = SafeRead.Double(details, "percent_damage_per_second")/100;
			if(details.ContainsKey("slot_ids")) {
				this.SlotIDs = SafeRead.ListInt(details, "slot_ids");
			}
			if(details.ContainsKey("can_kill")) {
				this.CanKill = SafeRead.Bool(details, "can_kill");
			}
		}

		public void ApplyEffects(CrusadersGameController controller) {
			if(this.SlotIDs == null) {
				// Without slot_ids, the IDs of all slots in the formation def are used. These IDs
				// are then used as indices into Formation.Slots, and the filled list is reused on
				// later applies.
				this.SlotIDs = controller.ActiveCampaignData.GetFormationDef().Slots.Select((CrusadersGame.Defs.FormationSlotDef slotDef) => { return slotDef.ID; }).ToList();
			}
			foreach(int i in this.SlotIDs) {
                SlotDOTHandler dot = new SlotDOTHandler(this.CanKill, this.PercentDamagePerSecond, controller.Formation.Slots[i]);
                // The handler itself does the damage; this class only creates, registers and
                // deactivates it.
                controller.Formation.TimedActions.AddAction(1, dot);
                this.dots.Add(dot);
			}
		}

		public void RemoveEffects() {
			foreach(SlotDOTHandler dot in this.dots) {
				// Deactivating is what stops the damage; clearing the list lets a later apply
				// start with new handlers.
				dot.Active = false;
			}
			this.dots.Clear();
		}
	}
}
