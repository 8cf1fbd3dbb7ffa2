 /*
  * Sets up a 3D test scene with a camera that draws only the 3D layer, one directional light and
  * five Card3d objects in a row, which Update spins.
  */
 using System.Collections.Generic;
 using UnityEngine;

 namespace Test3d {
	 public class CardTest3d {
		 List<Card3d> cards = new List<Card3d>();
		 public CardTest3d() {
			 Create3DCamera();
			 GameObject lightObj = new GameObject("Light");
			 Light light = lightObj.AddComponent<Light>();
			 light.type = LightType.Directional;

			// i runs from 1 to 5, placing cards at X 200, 400, 600, 800 and 1000, all at Y 400.
			for (int i = 1; i < 6; i++) {
				 Card3d card = new Card3d();
				 cards.Add(card);
				 card.X = i * 200;
				 card.Y = 400;
			 }
		 }

		 public void Create3DCamera() {
			 GameObject cameraObj = new GameObject("3D Camera");
			 Camera camera = cameraObj.AddComponent<Camera>();
			 camera.depth = 4;
			camera.transform.position = new Vector3(Screen.width / 2, Screen.height / 2, -500);
			// Clears only depth, so this camera draws its layer over whatever lower-depth cameras
			// already rendered.
			camera.clearFlags = CameraClearFlags.Depth;
			camera.cullingMask = (1 << IdleGameManager.CameraLayer3D);
		 }

		 public void Update(float timeElapsed) {
			for (int i = 0; i < cards.Count; i++) {
				 cards[i].Update(timeElapsed);
			}
		 }
	 }
 }
