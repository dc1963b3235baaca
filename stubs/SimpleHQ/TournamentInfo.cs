// Stand-in for SimpleHQ's tournament flag, which SimpleSell's tournament gate reads by reflection
// (SimpleHQ.TournamentInfo.Active): on while the host has a tournament running in the live plugin.
namespace SimpleHQ
{
    public static class TournamentInfo
    {
        public static bool Active => SimpleHQPlugin.Live?.Tournament ?? false;
    }
}
