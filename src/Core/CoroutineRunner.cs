/*
 * Lazily creates one hidden GameObject that is kept across scene loads and returns its
 * CoroutineRunner component, giving static code a MonoBehaviour to start coroutines on.
 */
using UnityEngine;

namespace SimpleSell.Core
{
    /// <summary>Hidden, scene-persistent host for coroutines started from static code.</summary>
    internal sealed class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;

        internal static CoroutineRunner Instance
        {
            get
            {
                // Unity's overloaded == also reports destroyed objects as null, so a runner that
                // was destroyed is rebuilt on the next access.
                if (_instance == null)
                {
                    var go = new GameObject("SimpleSell.CoroutineRunner");
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<CoroutineRunner>();
                }
                return _instance;
            }
        }
    }
}
