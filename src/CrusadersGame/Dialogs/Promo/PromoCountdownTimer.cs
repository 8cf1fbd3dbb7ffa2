/*
 * Shows the promotion countdown labelled "PROMO ENDS". On console builds it keeps the text and
 * alignment but switches to a larger font.
 */
namespace CrusadersGame.Dialogs.Promo
{
	using CrusadersGame.Dialogs.Event;
	
	public class PromoCountdownTimer : EventTimerDisplay
	{
		public PromoCountdownTimer()
		{
			title.SetText("PROMO ENDS", "Verdana9", "center");
			if (GameSettings.IsConsole)
			{
				title.SetText(title.GetText(), "Tiamat14", title.GetAlignment());
			}
		}
	}
}
