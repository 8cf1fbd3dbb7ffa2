using System;
using System.Security.Permissions;


namespace CrusadersGame.GameUtils
{

	/// <summary>
	/// The stored controller is the default for every overload that takes none.
	/// </summary>
	public static class CrusadersObjects {
		//careful not to do this from the statically initialized constructor of a def,
		//because the controller's default constructor will check if defs were loaded
		//instead, we set the controller from an instance constructor in the controller
		private static CrusadersGame.GameScreen.CrusadersGameController controller = null;

		/// <summary>
		/// Until this runs, the controller-less overloads pass null and so skip the
		/// ISourceWithController step in GetAs.
		/// </summary>
		public static void SetGameController(CrusadersGame.GameScreen.CrusadersGameController controller) {
			CrusadersObjects.controller = controller;
		}

		//GetAs is the fundamental "safe cast" for CrusadersObjects. ISource<T> gives an object the opportunity to provide back a
		//source if it is not a T.
		//Can always call the shorter form unless you need to safe cast to a T which is non-null for a controller which is not the current one.
		public static T GetAs<T>(CrusadersGame.GameScreen.CrusadersGameController controller, ICrusadersObject obj) where T : class, ICrusadersObject {
			// The checks run in a fixed order and the first non-null result wins: a direct cast,
			// then ISource<T>, then ISourceWithController<T>. A null obj fails every test and
			// gives null.
			if(obj is T) {
				return (T)obj;
			}
			if(obj is ISource<T>) {
				T got = ((ISource<T>)obj).GetAs();
				if(got != null) {
					return got;
				}
			}
			// Skipped when no controller is supplied or set, so objects that need the controller
			// to resolve report failure.
			if(controller != null && obj is ISourceWithController<T>) {
				T got = ((ISourceWithController<T>)obj).GetAs(controller);
				if(got != null) {
					return got;
				}
			}
			return null;
		}
		
		//Is is used to determine if a safe cast should be made. Note when you call "IsThis", it uses all the systems in "Is" to determine whether
		//the safe cast would succeed.
		public static bool Is<T>(CrusadersGame.GameScreen.CrusadersGameController controller, ICrusadersObject obj) where T : class, ICrusadersObject {
			T t = GetAs<T>(controller, obj);
			return t != null;
		}
		
		//If<T> is used when a safe cast will be made in a straight line, so that you avoid nested If statements and make the readability worse.
		public static void If<T>(CrusadersGame.GameScreen.CrusadersGameController controller, ICrusadersObject obj, System.Action<T> action) where T : class, ICrusadersObject {
			T t = GetAs<T>(controller, obj);
			if(t != null) {
				action(t);
			}
		}
		
		//If<T> in a more where-clause friendly form
		public static V IfOr<T, V>(CrusadersGame.GameScreen.CrusadersGameController controller, ICrusadersObject obj, System.Func<T, V> func, V defaultValue = default(V)) where T : class, ICrusadersObject {
			T t = GetAs<T>(controller, obj);
			// func runs only when the cast succeeds. Otherwise defaultValue is returned untouched.
			return t==null ? defaultValue : func(t);
		}
		
		//These functions use the current controller and reduce typing overhead by allowing writes like
		//UnityGameEngine.Debug.ASSERT(proj.IsThis<AdFormationEnemySlot>());
		// Rather than the more verbose
		// Debug.ASSERT(CrusadersObjects.Is<AdFormationEnemySlot>(CrusadersGameController.Instance, proj));
		//There are two ways to write each. Prefer the last form in most cases.
		//Note that until Unity 5, extension methods can't use generics. So the IsThis method is aliased to Is above.
		public static bool Is<T>(ICrusadersObject obj) where T : class, ICrusadersObject { return Is<T>(controller, obj); }
		/// <summary>
		/// The extension forms only reorder arguments. Each pair, with and without an explicit
		/// controller, ends in the same GetAs call.
		/// </summary>
		public static bool IsThis<T>(this ICrusadersObject obj, CrusadersGame.GameScreen.CrusadersGameController controller) where T : class, ICrusadersObject { return Is<T>(controller, obj); }
		public static bool IsThis<T>(this ICrusadersObject obj) where T : class, ICrusadersObject { return Is<T>(obj); }
		
		public static T GetAs<T>(ICrusadersObject obj) where T : class, ICrusadersObject { return GetAs<T>(controller, obj); }
		public static T GetThisAs<T>(this ICrusadersObject obj, CrusadersGame.GameScreen.CrusadersGameController controller) where T : class, ICrusadersObject { return GetAs<T>(controller, obj); }
		public static T GetThisAs<T>(this ICrusadersObject obj) where T : class, ICrusadersObject { return GetAs<T>(obj); }
		
		public static void If<T>(ICrusadersObject obj, System.Action<T> action) where T : class, ICrusadersObject { If<T>(controller, obj, action); }
		public static void IfThis<T>(this ICrusadersObject obj, CrusadersGame.GameScreen.CrusadersGameController controller, System.Action<T> action) where T : class, ICrusadersObject { If<T>(controller, obj, action); }
		public static void IfThis<T>(this ICrusadersObject obj, System.Action<T> action) where T : class, ICrusadersObject { If<T>(obj, action); }
		
		public static V IfOr<T, V>(ICrusadersObject obj, System.Func<T, V> func, V defaultValue = default(V)) where T : class, ICrusadersObject { return IfOr<T, V>(controller, obj, func, defaultValue); }
		public static V IfThisOr<T, V>(this ICrusadersObject obj, CrusadersGame.GameScreen.CrusadersGameController controller, System.Func<T, V> func, V defaultValue = default(V)) where T : class, ICrusadersObject { return IfOr<T, V>(controller, obj, func, defaultValue); }
		public static V IfThisOr<T, V>(this ICrusadersObject obj, System.Func<T, V> func, V defaultValue = default(V)) where T : class, ICrusadersObject { return IfOr<T, V>(obj, func, defaultValue); }
	}
}
