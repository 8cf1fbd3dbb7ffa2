 /*
  * Builds a scrolling ground plus a wedge of HoppingCrusader objects and forwards each Update to
  * all of them.
  */
 using System.Collections.Generic;
 using UnityEngine;

 namespace Test3d {
	 public class GameStage {
		 ScrollingBackground scrollingBackground;
		 List<HoppingCrusader> cursaders = new List<HoppingCrusader>();
		 public GameStage() {
			 scrollingBackground = new ScrollingBackground();
			 scrollingBackground.Init("3dTest/Ground2");
			 float offset = 0;
			 for (int i = 0; i < 4; i++) {
				// Row i holds 4 - i crusaders, ten in all. Each row steps 10 along X and starts 5
				// further along Z, so row 1 sits at X 30 with Z -30, -15 and 0.
				for (int j = 0; j < 4 - i; j++ ) {
					 HoppingCrusader crusader = new HoppingCrusader();
					 crusader.Init("3dTest/Crusader01");
					 crusader.X = 20 + (i * 10);
					 crusader.Z = -35 + (j * 15) + offset;
					 cursaders.Add(crusader);
				 }

				 offset += 5;
			 }
		 }

		 public void Update(float timeElapsed) {
			 scrollingBackground.Update(timeElapsed);
			for (int i = 0; i < cursaders.Count; i++) {
				 cursaders[i].Update(timeElapsed);
			}
		 }
	 }
 }
