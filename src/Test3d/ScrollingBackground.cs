 /*
  * Lays three copies of a ground prefab side by side, backgroundObjectWidth apart, and shifts them
  * all left as distance grows, so the strip seems to move without end.
  */
 using System.Collections.Generic;
 using UnityEngine;

 namespace Test3d {

	 public class ScrollingBackground {
		 List<GameObject> backgroundObjects = new List<GameObject>();
		 List<GameObject> randomDoodads = new List<GameObject>();
		 float distance = 0;
		 float backgroundObjectWidth = 100;
		 float speed = 10;

		 public ScrollingBackground() {
		 }

		 public void Init(string prefabName) {
			 backgroundObjects.Add(GameObject.Instantiate(Resources.Load<GameObject>(prefabName)));
			 backgroundObjects.Add(GameObject.Instantiate(Resources.Load<GameObject>(prefabName)));
			 backgroundObjects.Add(GameObject.Instantiate(Resources.Load<GameObject>(prefabName)));
		 }

		 public void Update(float timeElapsed) {
			 distance += speed * timeElapsed;
			 // distance wraps back by one width, so the layout repeats every 100 units; at
			 // distance 30 the copies sit at X -30, 70 and 170.
			 if (distance >= backgroundObjectWidth) {
				 distance = distance - backgroundObjectWidth;
			 }
			for (int i = 0; i < backgroundObjects.Count; i++) {
				 Vector3 objPos = backgroundObjects[i].transform.localPosition;
				 objPos.x = backgroundObjectWidth * i - distance;
				 backgroundObjects[i].transform.localPosition = objPos;
			 }
		 }
	 }
 }
