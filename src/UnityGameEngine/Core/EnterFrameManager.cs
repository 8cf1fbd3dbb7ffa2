/*
 * Runs per-frame callbacks in two independent queues, one driven by EnterFrame and one by
 * PostFrame, each keyed by the registering object so one object holds at most one callback per
 * queue. Add and Remove only record pending changes, and these are applied at the start of the
 * next frame call, removals first and then additions, before every registered callback runs. Each
 * callback gets either game time or real time, depending on the flag given when it was added. The
 * shared OnException handler decides whether a throwing callback aborts the pass or is reported
 * and skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Core
{
	public delegate void EnterFrameUpdate(float timeElapsed);

	//game object with an onenterframe - an item that the will receive an on enter frame event
	public class EnterFrameManager
	{
		private static volatile EnterFrameManager _instance;
		private static object _lock = new object();

		private CallbackQueue enterFrameQueue;
		private CallbackQueue postFrameQueue;

		private EnterFrameManager()
		{
			enterFrameQueue = new CallbackQueue (this);
			postFrameQueue = new CallbackQueue (this);
		}
		
		public static EnterFrameManager Instance
		{
			get
			{
				if(_instance == null)
				{
					lock(_lock)
					{
						if(_instance == null)
						{
							_instance = new EnterFrameManager();
						}
					}
				}
				
				return _instance;
			}
		}

	    public void Add(object obj, EnterFrameUpdate func, bool useRealTime = false)
	    {
		    enterFrameQueue.Add(obj, func, useRealTime);
	    }

	    public void Remove(object obj)
	    {
		    enterFrameQueue.Remove(obj);
	    }

	    public void EnterFrame(float timeElapsed, float realTimeElapsed)
	    {
		    enterFrameQueue.EnterFrame(timeElapsed, realTimeElapsed);
	    }
	    
	    
	    public void AddPostFrame(object obj, EnterFrameUpdate func, bool useRealTime = false)
	    {
		    postFrameQueue.Add(obj, func, useRealTime);
	    }

	    public void RemovePostFrame(object obj)
	    {
		    postFrameQueue.Remove(obj);
	    }

	    public void PostFrame(float timeElapsed, float realTimeElapsed)
	    {
		    postFrameQueue.EnterFrame(timeElapsed, realTimeElapsed);
	    }
	    
	    private class CallbackQueue
	    {
		    private EnterFrameManager owner;
		    private Dictionary<object, bool> usesRealTime = new Dictionary<object, bool>();
		    private Dictionary<object, EnterFrameUpdate> enterFrameCallbacks = new Dictionary<object, EnterFrameUpdate>();
		    private Dictionary<object, EnterFrameUpdate> addQueue = new Dictionary<object, EnterFrameUpdate>();
		    private List<object> removeQueue = new List<object>();

		    public int LastItemsUpdated;
		    public float LastTimeUpdated;
		    
		    public CallbackQueue(EnterFrameManager owner)
		    {
			    this.owner = owner;
		    }

		    public void Add(object obj, EnterFrameUpdate func, bool useRealTime)
		    {
				//avoid exception from dupe item
				if (useRealTime && !usesRealTime.ContainsKey(obj)) usesRealTime[obj] = true;
				// The time choice takes effect at once, before the add itself is applied, and a
				// later Add with false switches an already registered object back to game time.
				if (!useRealTime && usesRealTime.ContainsKey(obj)) usesRealTime.Remove (obj);

				// Re-adding an object that is waiting to be removed cancels the removal; if it is
				// still registered, its existing callback is kept and the new func is ignored.
				if (removeQueue.Contains(obj))
				{
					removeQueue.Remove(obj);
					if (enterFrameCallbacks.ContainsKey(obj)) return;
				}
				// Only the first pending func per object is kept, and at the next frame an object
				// that is already registered keeps its old callback.
				if (!addQueue.ContainsKey(obj)) addQueue.Add(obj, func);
		    }

		    /// <summary>
		    /// An object waiting in addQueue and not yet registered is just dropped. Otherwise it is
		    /// removed before the next update, so it is not called again.
		    /// </summary>
		    public void Remove(object obj)
		    {
			    if (usesRealTime.ContainsKey (obj)) usesRealTime.Remove (obj);
			    if (addQueue.ContainsKey(obj))
			    {
				    addQueue.Remove(obj);
				    if (!enterFrameCallbacks.ContainsKey(obj)) return;
			    }
			    if (!removeQueue.Contains(obj)) removeQueue.Add(obj);
		    }

		    /// <summary>
		    /// Pending changes are applied only here, before the callbacks run, so an Add or Remove
		    /// made by a callback during the loop below touches only the queues and never the
		    /// dictionary being enumerated.
		    /// </summary>
		    public void EnterFrame(float timeElapsed, float realTimeElapsed)
		    {
				//called to removes things before starting
				foreach(object obj in removeQueue)
			    {
				    if(enterFrameCallbacks.ContainsKey(obj))
				    {
					    enterFrameCallbacks.Remove(obj);
				    }
			    }
			    
			    removeQueue.Clear();
			    //called to add things before starting
			    foreach(KeyValuePair<object, EnterFrameUpdate> pair in addQueue)
			    {
				    if(!enterFrameCallbacks.ContainsKey(pair.Key))
				    {
					    enterFrameCallbacks.Add(pair.Key, pair.Value);
				    }
			    }
			    addQueue.Clear();
			    
			    LastItemsUpdated = 0;
			    //update all callbacks
			    foreach(KeyValuePair<object, EnterFrameUpdate> pair in enterFrameCallbacks)
			    {
					// Only objects added with useRealTime are stored in usesRealTime, so every
					// other callback gets game time.
					float elapsed = usesRealTime.ContainsKey(pair.Key) && usesRealTime[pair.Key] ? realTimeElapsed : timeElapsed;

				    // Without a handler, an exception from a callback escapes and skips the
				    // remaining callbacks for this frame; with one, each failure is reported and
				    // the loop continues, and LastItemsUpdated counts only callbacks that returned
				    // normally.
				    if (owner.OnException == null)
				    {
					    pair.Value(elapsed);
					    LastItemsUpdated++;
				    }
				    else
				    {
					    try
					    {
						    pair.Value(elapsed);
						    LastItemsUpdated++;
					    }
					    catch (Exception ex)
					    {
						    owner.OnException(ex);
					    }
				    }
			    }
			    
			    // Records game time even when some callbacks ran on real time.
			    LastTimeUpdated = timeElapsed;
		    }
	    }
	    
	    /// <summary>
	    /// Both queues read this through their owner reference on every callback, so setting it
	    /// applies from the next callback onward.
	    /// </summary>
	    public Action<Exception> OnException;
	}
}
