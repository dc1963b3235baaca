// Stand-in for the engine's UI, scene and text modules (UnityEngine.UI, UnityEngine.SceneManagement,
// TMPro): only the members the plugin touches. The plugin names the UI and scene namespaces in
// its usings without calling them, so each holds only an empty marker.
namespace UnityEngine.UI { public class Image : UnityEngine.Behaviour { } }
namespace UnityEngine.SceneManagement { internal static class Module { } }

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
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
