// Stand-in for Zorro.Core, the game's helper library: the live asset or component of a type.
using System.Linq;
using UnityEngine;

namespace Zorro.Core
{
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        public static T Instance => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
    }

    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance => FindFirstObjectByType<T>();
    }
}
