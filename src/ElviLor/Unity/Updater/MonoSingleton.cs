/*
 * Keeps one shared component of type T: the first one passed to SetInstance becomes Instance,
 * which is null before that.
 */
using UnityEngine;

namespace ElviLor.Unity.Updater
{
	public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T _instance;
		public static T Instance
		{
			get
			{
				return _instance;
			}
		}

		protected virtual void SetInstance(T instance)
		{
			//the default instance is the first instance
			if (_instance == null)
			{
				_instance = instance;
			}
			if (_instance != instance)
			{
				// Only the duplicate component is removed, not its GameObject.
				Destroy(instance);
				return;
			}
		}
	}
}
