/*
 * Keeps a singleton registry of GUI callbacks keyed by object and runs them all on each GUIEvent
 * call. Add and Remove only queue changes, which GUIEvent applies before invoking the callbacks,
 * so edits made from inside a callback wait until the next event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityGameEngine.Display
{
	public delegate void GUIUpdate();

	public class GUIManager
	{
		//This is a singleton class
		private static volatile GUIManager _instance;
		private static object _lock = new Object();

		private Hashtable d = new Hashtable();
		private List<System.Object> addQue = new List<System.Object>();
		private List<GUIUpdate> addQueFuncs = new List<GUIUpdate>(); 
		private List<System.Object> removeQue = new List<System.Object>();
		private bool midUpdate = false;
		public int LastItemsUpdated = 0;
		public float LastTimeUpdated = 0.0f;
		
		private GUIManager()
		{
			
		}
		
		public static GUIManager Instance
		{
			get 
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
							_instance = new GUIManager();
					}
				}
				
				return _instance;
			}
		}
		
		
		
		/// <summary>
		/// Adding an object that is still waiting in the remove queue just cancels that removal and
		/// keeps its old callback; func is then dropped.
		/// </summary>
		public void Add(System.Object obj, GUIUpdate func)
		{
			if (removeQue.Contains(obj))
			{
				removeQue.Remove(obj);
			}
			else
			{
				addQue.Add(obj);
				addQueFuncs.Add(func);
			}
		}
		
		public void Remove(System.Object obj)
		{
			// A queued add is cancelled outright, together with the callback at the same index, so
			// the two add lists stay in step.
			if (addQue.Contains(obj))
			{
				int index = addQue.IndexOf(obj);
				addQue.RemoveAt(index);
				addQueFuncs.RemoveAt(index);
			}
			else
			{				
				removeQue.Add(obj);
			}
		}
		
		public void GUIEvent()
		{
			while(removeQue.Count > 0)
			{
				d.Remove(removeQue[0]);
				removeQue.RemoveAt(0);
			}
			
			while(addQue.Count > 0)
			{
				// Adding an object that is already registered replaces its callback rather than
				// adding a second one.
				d[addQue[0]] = addQueFuncs[0];
				addQue.RemoveAt(0);
				addQueFuncs.RemoveAt(0);
			}
			
			midUpdate = true;
			// Ends as the number of callbacks invoked during this event.
			LastItemsUpdated = 0;
			
			foreach(DictionaryEntry entry in d)
			{
				GUIUpdate guiu = (GUIUpdate)d[entry.Key];
				guiu();
				LastItemsUpdated++;
			}
			
			midUpdate = false;
		}
	}
}
