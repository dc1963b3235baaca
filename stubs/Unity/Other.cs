// Stand-in for the engine's UI, scene and text modules (UnityEngine.UI, UnityEngine.SceneManagement,
// TMPro): only the members the plugin touches. The plugin names the UI and scene namespaces in
// its usings without calling them, so each holds only an empty marker.
namespace UnityEngine.UI { public class Image : UnityEngine.Behaviour { } }
namespace UnityEngine.SceneManagement { internal static class Module { } }

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        private string _text = "";
        /// <summary>The box holds at most characterLimit characters (0: no limit); the rest is cut.</summary>
        public string text
        {
            get => _text;
            set => _text = characterLimit > 0 && value != null && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? "";
        }
        public int characterLimit { get; set; } = 50;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
