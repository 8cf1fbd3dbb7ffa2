/*
 * Base for objects that each handle one part of a user's data. Every virtual method is an empty
 * hook, so a subclass overrides only the load, setup, update, save and reset stages it needs. Its
 * only state is parentUser, which the parameterless constructor leaves null.
 */
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.GameScreen;

namespace CrusadersGame.User{
	public class UserDataHandler{
		
		protected UserData parentUser;
		
		public UserDataHandler(){
			
		}
		
		public UserDataHandler(UserData user){
			this.parentUser = user;
		}
		
		//called when loading information from server
		public virtual void ReadData(Dictionary<string, object> data){
			
		}
		
		//called when updating information from server
		public virtual void ReadData(Dictionary<string, object> data, uint timeOfDataRecieved)
		{
			// The receive time is dropped here, so a subclass that overrides only the one-argument
			// ReadData still receives server updates.
			ReadData(data);
		}
		
		public virtual void InitActive(CrusadersGameController controller){
			
		}
		
		public virtual void Setup(){
			
		}
		
		public virtual void Update(float timeElapsed, bool isPaused){
			
		}
		
		public virtual void AddSaveData(Dictionary<string, object> allData, bool includeAllData){	
			
		}
		
		public virtual void SaveFinished(Dictionary<string, object> details){
			
		}
		
		public virtual void ResetActive(CrusadersGameController controller){
			
		}
		
		public virtual void ResetData(){
			
		}
	}
}
