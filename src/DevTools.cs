/*
 * Unity component that exposes inspector buttons. Button titles and actions sit in parallel lists,
 * and a button id runs the action at that index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;

public class DevTools : UnityEngine.MonoBehaviour {
	
	public string TextToSet;
	public string FontToSet;
	public string AlignmentToSet;
	public float TextAreaWidthToSet;
	
	
	public List<System.Action> InspectorEvents = new List<System.Action>();
	[HideInInspector]
	public List<string> InspectorButtonTitles = new List<string>();
	
	public DevTools() {
		InitInspectorTextEvents();
	}

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	}
	
	/// <summary>
	/// An id outside the list's range throws.
	/// </summary>
	public void InspectorEventThrown(int id) {
		if(InspectorEvents[id] != null) {
			InspectorEvents[id]();
		}
	}
	
	
	#region Text Stuff
	/// <summary>
	/// Set Text needs a SimpleSprite on the same GameObject. It applies TextAreaWidthToSet before
	/// calling SetText.
	/// </summary>
	public void InitInspectorTextEvents() {
		InspectorButtonTitles.Add("Set Text");
		InspectorEvents.Add(
			() => {
				this.GetComponent<SimpleSprite>().TextAreaWidth = TextAreaWidthToSet;
				this.GetComponent<SimpleSprite>().SetText(TextToSet, FontToSet, AlignmentToSet, 1f);
			}
		);
	}
	#endregion
}
