 /*
  * Instantiates one prefab and rocks it back and forth around Z, reversing at plus or minus
  * rotationMax degrees. Init must run before X, Y or Z is set, because the constructor creates no
  * object and the setters write to it.
  */
 using System;
 using UnityEngine;
 using UnityGameEngine.Utilities;

 namespace Test3d {
	 public class HoppingCrusader {
		 GameObject gameObject;
		 Vector3 position = new Vector3();
		 float rotation = 0;
		 float rotationDir = 1;
		 float rotationMax = 5;
		 float rotationSpeed = 50;

		 public HoppingCrusader() {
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
			 this.gameObject = GameObject.Instantiate(Resources.Load<GameObject>(prefabName));
		 }

		 public void Update(float timeElapsed) {
			 rotation += rotationDir * rotationSpeed * timeElapsed;
			 // Overshoot is clamped to the limit before turning around: at rotation 4.5 with a
			 // step of 1, it reaches 5.5, is set to 5, and rotationDir becomes -1.
			 if (Math.Abs(rotation) > rotationMax) {
				 rotation = rotationDir * rotationMax;
				 rotationDir *= -1;
			 }
			 this.gameObject.transform.localRotation = Quaternion.Euler(0, 0, rotation);
		 }
	 }
 }
