// STAND-IN, not the product: replaces the licence Cloud Worker (/activate /check /revoke /reset-hwid
// /set-max-devices /activations /admin-state /health) and the website portal (/api/admin/...), which can't be
// had here. It listens on 127.0.0.1 only and ALWAYS REFUSES: GET /check answers 200 {"valid":false}, every other
// request answers 403 with a short JSON error. Run alone: dotnet run --project stubs/LicenseServerStandIn -- 8787
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace HighlightAnswer.LicenseCore;

public static class LicenseServerStandIn
{
    /// <summary>Starts the stand-in on 127.0.0.1:port (0 = a free port); its URL is in the app's Urls.</summary>
    public static async Task<WebApplication> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Run(ctx => HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Path == "/check"
            ? Results.Json(new { valid = false }).ExecuteAsync(ctx)
            : Results.Json(new { error = "Refused: this is the licence-server stand-in." }, statusCode: 403).ExecuteAsync(ctx));
        await app.StartAsync();
        return app;
    }

    public static async Task Main(string[] args)
    {
        var app = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8787);
        Console.WriteLine("Licence-server stand-in (always refuses) on " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }
}
