 /*
  * Wraps one instantiated card prefab and caches its position, pushing it to the transform
  * whenever a coordinate is set. Update spins the card around Y, and the flip methods animate it
  * with a SimpleTween that hides the card when the tween ends. The constructor calls Init, so
  * gameObject exists before any setter writes to it.
  */
 using System.Collections.Generic;
 using System.Linq;
 using UnityEngine;
 using UnityGameEngine.Utilities;

 namespace Test3d {
	 public class Card3d {
		 public GameObject gameObject;
		 /// <summary>
		 /// Cached world position; each setter changes one axis and writes the whole vector back,
		 /// so axes that were never set stay at 0.
		 /// </summary>
		 Vector3 position = new Vector3();
		 float rotation = 0;
		 float rotationDir = 1;
		 float rotationMax = 5;
		 float rotationSpeed = 50;

		 public Card3d() {
			 Init("3dTest/Card");
		 }


		 public float X {
			 get {
				 return position.x;
			 }
			 set {
				 position.x = value;
				 gameObject.transform.position = position;
			 }
		 }

		 public float Y {
			 get {
				 return position.y;
			 }
			 set {
				 position.y = value;
				 gameObject.transform.position = position;
			 }
		 }

		 public float Z {
			 get {
				 return position.z;
			 }
			 set {
				 position.z = value;
				 gameObject.transform.position = position;
			 }
		 }

		 public void Init(string prefabName) {
			 gameObject = GameObject.Instantiate(Resources.Load<GameObject>(prefabName));
			 // Only descendants move to layer 8; GetAllChildren leaves out the root, so the root
			 // keeps the prefab's layer.
			 List<GameObject> allChildren = GetAllChildren(gameObject);
			for (int i = 0; i < allChildren.Count; i++) {
				 allChildren[i].layer = 8;
			 }
		 }


		 public void FlipToFront() {
			 UpdateRotation(180f);
			 gameObject.SetActive(true);
			 // The angle is set to 180 just above, so the first frame shows no jump; the tween
			 // eases it to 0 through UpdateRotation, then FlipComplete deactivates the card.
			 SimpleTween flip = new SimpleTween(UpdateRotation, SimpleTween.QuadEaseIn, 180f, 0, 1);
			 flip.OnFinish = FlipComplete;
		 }

		 private void FlipComplete() {
			 gameObject.SetActive(false);
		 }

		 public void Disable() {
			 gameObject.SetActive(false);
		 }

		 public void FlipToBack() {
			 UpdateRotation(0);
			 gameObject.SetActive(true);
			 SimpleTween flip = new SimpleTween(UpdateRotation, SimpleTween.QuadEaseIn, 0, 180f, 1);
			 flip.OnFinish = FlipComplete;
		 }

		 private void UpdateRotation(float f) {
			 this.gameObject.transform.localRotation = Quaternion.Euler(0, f, 0);
		 }


		 /// <summary>
		 /// Depth-first list of every descendant, excluding parent itself; each child comes just
		 /// before its own subtree.
		 /// </summary>
		 public List<GameObject> GetAllChildren(GameObject parent) {
			 List<GameObject> results = new List<GameObject>();
			foreach (Transform child in parent.transform) {
				results.Add(child.gameObject);
				List<GameObject> subResults = GetAllChildren(child.gameObject);
				results = results.Concat(subResults).ToList();
			}
			 return results;
		 }

		 public void Update(float timeElapsed) {
			 // Rotation only grows: at rotationSpeed 50, each second of elapsed time adds 50
			 // degrees around Y.
			 rotation += rotationDir * rotationSpeed * timeElapsed;
			 this.gameObject.transform.localRotation = Quaternion.Euler(0, rotation, 0);
		 }
	 }
 }
