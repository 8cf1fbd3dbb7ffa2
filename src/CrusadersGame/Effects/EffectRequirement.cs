using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class EffectRequirement
	{
		private Dictionary<string, object> data;
		private string requirement;
		
		public EffectRequirement(Dictionary<string, object> data)
		{
			this.data = data;
			if (data.ContainsKey("requirement"))
			{
				this.requirement = data.GetString("requirement");
			}
			// Set once, from the requirement string. A missing "requirement" key leaves that
			// string null.
			IsFormationRequirement = GameScreen.Formation.FormationRequirementStrings.Contains(requirement);
		}
		
		/// <summary>
		/// Full data dictionary. 
		/// Do not change it unless you want the vicious bugs.
		/// It's expected to behave as readonly with Data accessing members.
		/// </summary>
		public Dictionary<string, object> Data 
		{
			get { return data; }
		}
		
		public string Requirement
		{
			get { return requirement; }
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance is formation requirement.
		/// </summary>
		public bool IsFormationRequirement
		{
			get; internal set;
		}
		
		/// <summary>
		/// Determines if the requirement is met.
		/// </summary>
		/// <returns>
		/// The requirement met.
		/// </returns>
		/// <param name='controller'>
		/// Controller.
		/// </param>
		/// <param name='effect'>
		/// The effect instance.
		/// </param>
		public bool IsRequirementMet(CrusadersGameController controller, Effect effect)
		{
			FormationSlot ownerSlot = null;
			// Formation requirements need the owner's slot, and an effect without one fails
			// without being checked. Other requirements get a null slot.
			if (GameScreen.Formation.FormationRequirementStrings.Contains(this.requirement))
			{
				ownerSlot = effect.GetOwnerFormationSlot();
				if (ownerSlot == null)
				{
					return false;
				}
			}
			return controller.Formation.CheckFormationRequirement(this, ownerSlot);
		}
	}
}
