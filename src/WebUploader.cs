/*
 * Sets up the HTTP pipeline for the browser uploader and the phone setup page. UseWebUploader adds
 * strict response headers to /web requests, serves the web root's files under /web, returns
 * index.html for /web/ and redirects / there. UseSetupPage ends plain-HTTP requests outside /setup
 * with a 404. It serves the CA certificate and a page that shows the certificate's fingerprint.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace PhoneBackup.Windows;

public static class WebUploader
{
    public static void UseWebUploader(this WebApplication app, string webRoot)
    {
        // If the folder is missing, none of the uploader headers, files or routes are added.
        if (!Directory.Exists(webRoot)) return;
        // The headers are set before next() runs, so they are in place before static files or
        // endpoints write the response.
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
        // /web/ is mapped to index.html explicitly, because static file middleware on its own
        // serves only named files and not a default document.
        app.MapGet("/web/", () => Results.File(
            Path.Combine(webRoot, "index.html"),
            "text/html; charset=utf-8"));
        app.MapGet("/", () => Results.Redirect("/web/"));
    }

    /// <summary>
    /// The page that the iPhone QR code opens over plain HTTP on Port+1: the CA fingerprint, the CA
    /// certificate to install, and the link on to the HTTPS uploader with the same #n= nonce.
    /// Plain HTTP serves this page and the certificate only.
    /// </summary>
    public static void UseSetupPage(this WebApplication app, ServerIdentity identity, int httpsPort)
    {
        app.Use(async (ctx, next) => {
            // Plain-HTTP requests outside /setup stop here with an empty 404 and never call next.
            if (!ctx.Request.IsHttps && !ctx.Request.Path.StartsWithSegments("/setup")) { ctx.Response.StatusCode = 404; return; }
            await next();
        });
        // iOS offers to install a profile served with this content type.
        app.MapGet("/setup/root-ca.cer", () => Results.File(identity.CertificateAuthority.RawData, "application/x-x509-ca-cert", "root-ca.cer"));
        // The $$ raw string keeps single braces literal, so only {{...}} interpolates. The script
        // builds the HTTPS link from the page's own hostname and httpsPort. It appends
        // location.hash, so the fragment stays in the browser and is never sent to the server.
        app.MapGet("/setup/", () => Results.Content($$"""
            <!doctype html>
            <html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
            <title>Phone Backup 연결 안내</title></head>
            <body style="font-family: -apple-system, sans-serif; max-width: 36em; margin: 1.5em auto; padding: 0 1em">
            <h1>Phone Backup 연결 안내</h1>
            <p>프로파일을 설치할 때 설정 앱의 인증서 세부 정보에 보이는 SHA-256 지문이 아래 지문과 같은지 확인하세요. 대소문자와 띄어쓰기는 달라도 됩니다.</p>
            <p><code id="fingerprint" style="word-break: break-all">{{identity.CaFingerprint}}</code></p>
            <ol>
            <li><a href="/setup/root-ca.cer">인증서 내려받기</a></li>
            <li>설정 앱에서 내려받은 프로파일을 설치하세요.</li>
            <li>설정 &gt; 일반 &gt; 정보 &gt; 인증서 신뢰 설정에서 이 인증서의 완전 신뢰를 켜세요.</li>
            <li><a id="next" href="#">백업 페이지 열기</a></li>
            </ol>
            <script>document.getElementById('next').href = 'https://' + location.hostname + ':{{httpsPort}}/web/' + location.hash;</script>
            </body></html>
            """, "text/html; charset=utf-8"));
    }
}
