// Stand-in, not a real device: F5 management API (filled in next).
public static class F5StandIn
{
    public static void MapF5(this WebApplication app) { }
}
