// Stand-in, not a real device: NetScaler management API (filled in next).
public static class NetScalerStandIn
{
    public static void MapNetScaler(this WebApplication app) { }
}
