using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace PhoneBackup.Windows;

public static class WebUploader
{
    public static void UseWebUploader(this WebApplication app, string webRoot)
    {
        // Without the folder, no upload routes are mapped at all, including the root redirect.
        if (!Directory.Exists(webRoot)) return;
        // This must be registered before the static files so that their responses also carry these
        // headers.
        app.Use(async (ctx, next) => {
            if (ctx.Request.Path.StartsWithSegments("/web")) {
                var h = ctx.Response.Headers;
                h["Cache-Control"] = "no-store";
                h["X-Content-Type-Options"] = "nosniff";
                h["Referrer-Policy"] = "no-referrer";
                h["Content-Security-Policy"] =
                    "default-src 'self'; img-src 'self' data:; " +
                    "connect-src 'self'; frame-ancestors 'none'; base-uri 'none'";
            }
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions {
            FileProvider = new PhysicalFileProvider(webRoot),
            RequestPath = "/web"
        });
        app.MapGet("/web/", () => Results.File(
            Path.Combine(webRoot, "index.html"),
            "text/html; charset=utf-8"));
        app.MapGet("/", () => Results.Redirect("/web/"));
    }
}
