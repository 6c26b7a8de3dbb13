// Stand-in, not a real device: one app that answers, over HTTPS on Management:Port, just the
// management calls the agent's installers make, and serves each device's bound certificate on
// its own Serve:<Device> port (ServedCertificates).
var builder = WebApplication.CreateBuilder(args);
var served = new ServedCertificates();
builder.Services.AddSingleton(served);
builder.WebHost.ConfigureKestrel(k => served.Listen(k, builder.Configuration));
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
});

app.MapF5();
app.MapNetScaler();
app.MapPaloAlto();
app.MapAwsAcm();
app.MapDigitalOcean();
app.MapKubernetes();
app.MapVsphere();
app.MapXenApi();

app.Run();
