// Stand-in, not a real device: PaloAlto management API (filled in next).
public static class PaloAltoStandIn
{
    public static void MapPaloAlto(this WebApplication app) { }
}
