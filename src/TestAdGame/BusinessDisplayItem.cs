 /*
  * Draws one business as a panel: name, level, a production bar, an unlock bar, a button that
  * starts production and a button that levels up. The constructor builds and positions the parts.
  * Init binds the Business and fills in its text, and Update reads its progress values each frame.
  * Clicks go straight to Business.BeginProduction and Business.LevelUp.
  */
 using UnityEngine;
 using UnityGameEngine.Display;
 using UnityGameEngine.Utilities;

 namespace TestAdGame {
	 public class BusinessDisplayItem : Drawable {
		 Business business;
		 protected Drawable background = new Drawable("TopBar_QuestContainer");
		 protected DrawableButton buyButton = new DrawableButton("Button_Green", string.Empty);
		 protected DrawableButton actionButton = new DrawableButton("circle_button_64", string.Empty);
		 protected Drawable nameText = new Drawable();
		 protected Drawable levelText = new Drawable();
		 protected ProgressBar productionProgress = new ProgressBar(160, 30, Color.green, Color.black);
		 protected ProgressBar unlockProgress = new ProgressBar(64, 20, Color.yellow, Color.black);

		 public BusinessDisplayItem() {
			 this.addChild(background);
			 this.addChild(buyButton);
			 this.addChild(productionProgress);
			 this.addChild(nameText);
			 this.addChild(actionButton);
			 this.addChild(unlockProgress);
			 this.addChild(levelText);
			 int width = 300;
			 int height = 100;
			 background.NineRect = Drawable.DefaultNineRect;
			 background.Width = width;
			 background.Height = height;
			 actionButton.Y = 15;
			 // Positions chain off the action button: the name sits 10 to its right, the
			 // production bar 22 below the name, and the buy button 2 below the bar.
			 nameText.X = actionButton.Width + 10;
			nameText.Y = 5;
			 unlockProgress.X = actionButton.X;
			// Puts the unlock bar 30 above the action button's bottom edge; the level text is
			// drawn 2 lower, over the bar.
			unlockProgress.Y = actionButton.Y + actionButton.Height - 30;
			 productionProgress.X = nameText.X;
			productionProgress.Y = nameText.Y + 22;
			 buyButton.MatchTextSize = false;
			buyButton.SetWidth(160);
			buyButton.SetHeight(30);
			 buyButton.X = nameText.X;
			 buyButton.Y = productionProgress.Y + productionProgress.Height + 2;
			 buyButton.OnClick = BuyClicked;
			 buyButton.SetButtonText("Buy", "Tiamat14", "left", 1);
			 levelText.TextAreaWidth = actionButton.Width;
			 levelText.Y = unlockProgress.Y + 2;
			 levelText.SetText("0", "Tiamat18", "center", 1);
			 actionButton.OnClick = ActionClicked;
		 }

		 private void ActionClicked() {
			 business.BeginProduction();
		 }

		 public void Init(Business business) {
			 this.business = business;
			 nameText.SetText(business.Def.Name, "Tiamat18", "left", 1);
			 productionProgress.SetProgress(0);
			 levelText.SetText("" + business.Level, "Tiamat18", "center", 1);
			 buyButton.SetButtonText("Buy " + business.NextLevelCost.FormatBigNumber() + "", "Tiamat14", "left", 1);
		 }

		 private void BuyClicked() {
			 business.LevelUp();
			 // Relabelled right after LevelUp, because the price shown is for Level + 1, which has
			 // just changed.
			 buyButton.SetButtonText("Buy " + business.NextLevelCost.FormatBigNumber() + "", "Tiamat14", "left", 1);
		 }

		 public void Update(float timeElapsed) {
			 productionProgress.SetProgress(business.ProgressToNextRevenue);
			 levelText.SetText("" + business.Level, "Tiamat18", "center", 1);
			 unlockProgress.SetProgress(business.ProgressToNextUpdate);
		 }
	 }
 }
