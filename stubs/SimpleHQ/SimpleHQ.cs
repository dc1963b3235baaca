// Stand-in for the SimpleHQ companion plugin: its plugin (GUID local.simplehq) and the bank figure
// SimpleSell reads by reflection (SimpleHQ.BankInfo.Total). Its state is set up by the host: the
// bank total and whether a tournament runs. It answers from the live plugin only.
using BepInEx;

namespace SimpleHQ
{
    [BepInPlugin("local.simplehq", "SimpleHQ", "1.0.0")]
    public class SimpleHQPlugin : BaseUnityPlugin
    {
        internal static SimpleHQPlugin Instance;

        public int BankTotal;
        public bool Tournament;

        private void Awake() => Instance = this;

        internal static SimpleHQPlugin Live => Instance != null ? Instance : null;
    }

    public static class BankInfo
    {
        public static int Total => SimpleHQPlugin.Live?.BankTotal ?? 0;
    }
}
