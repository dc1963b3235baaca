// Stand-in for the SimpleHQ companion plugin: its plugin (GUID local.simplehq) and the tournament
// flag SimpleSell's tournament gate reads by reflection (SimpleHQ.TournamentInfo.Active), which
// the host turns on and off.
using BepInEx;

namespace SimpleHQ
{
    [BepInPlugin("local.simplehq", "SimpleHQ", "1.0.0")]
    public class SimpleHQPlugin : BaseUnityPlugin { }

    public static class TournamentInfo
    {
        public static bool Active { get; set; }
    }
}
