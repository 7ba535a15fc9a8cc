using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// A component of which the program runs one. Instance gives the one in the scene and creates it
    /// when there is none; SafeInstance never creates one, for use during teardown.
    /// </summary>
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        static T _instance;

        public static T Instance
        {
            get
            {
                if (SafeInstance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }

        public static T SafeInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }
                return _instance == null ? null : _instance;
            }
        }

        public virtual void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
