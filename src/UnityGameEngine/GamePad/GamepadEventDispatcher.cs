/*
 * Relays two notifications to subscribers, a change of the focused IGamepadElementOwner and
 * whether the wheel is shown. Each event is raised only through its Fire method, which does
 * nothing while Active is false or no handler is attached.
 */
namespace UnityGameEngine.GamePad
{
	public class GamepadEventDispatcher
	{
		public delegate void EventHandler();
		public delegate void EventHandler<T>(T data);
		public delegate void EventHandler<T1, T2>(T1 data1, T2 data2);
		public delegate void EventHandler<T1, T2, T3>(T1 data1, T2 data2, T3 data3);
		public delegate void EventHandler<T1, T2, T3, T4>(T1 data1, T2 data2, T3 data3, T4 data4);

		/// <summary>
		/// Setting this false mutes both Fire methods without detaching any subscriber.
		/// </summary>
		public bool Active = true;

		
		public event EventHandler<IGamepadElementOwner> ChangeFocus;
		public void FireChangeFocus(IGamepadElementOwner newOwner)
		{
			if (Active && ChangeFocus != null)
			{
				ChangeFocus(newOwner);
			}
		}
		
		public event EventHandler<bool> WheelShown;
		public void FireWheelShown(bool shown)
		{			
			if (Active && WheelShown != null)
			{
				WheelShown(shown);
			}
		}
	}
}
