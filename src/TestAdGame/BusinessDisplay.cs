 /*
  * Lays out one BusinessDisplayItem per business in a grid and forwards Update to each item.
  */
 using System.Collections.Generic;
 using UnityGameEngine.Core;
 using UnityGameEngine.Display;
 using UnityGameEngine.Utilities;

 namespace TestAdGame {
	 public class BusinessDisplay : Drawable {
		 List<BusinessDisplayItem> businessItems = new List<BusinessDisplayItem>();
		 public BusinessDisplay() {
		 }

		 public void Init(List<Business> businesses) {
			 int xPos = 0;
			 int yPos = 0;
			 int height = 110;
			 int width = 400;
			 int maxColumns = 5;
			 int columns = 0;
			 for (int i = 0; i < businesses.Count; i++) {
				 BusinessDisplayItem item = new BusinessDisplayItem();
				 businessItems.Add(item);
				 item.X = xPos;
				 item.Y = yPos;
				 this.addChild(item);
				 item.Init(businesses[i]);
				 yPos += height;
				 columns++;
				 // Items stack downward 110 apart, and every fifth one starts a new column 400 to
				 // the right, so ten businesses fill two columns of five.
				 if(columns == maxColumns) {
					 yPos = 0;
					 xPos += width;
					 columns = 0;
				 }
			 }
		 }

		 public void Update(float timeElapsed) {
			for (int i = 0; i < businessItems.Count; i++) {
				 businessItems[i].Update(timeElapsed);
			}
		 }
	 }
 }
