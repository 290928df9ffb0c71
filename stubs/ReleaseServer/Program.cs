/*
 * STAND-IN, not the real release service. It serves one package zip for the installer:
 *   GET /manifest     {"data":{product,version,fileSize,checksumSha256,downloadUrl}}, size and
 *                     SHA-256 computed from the zip at start, downloadUrl on this server
 *   GET /package.zip  the zip, honouring Range (206 with Content-Range)
 * With --ticket T, a manifest request without the header X-Installer-Ticket: T gets 403; the
 * installer sends the ticket with the manifest request only.
 * Usage: ReleaseServer --zip FILE --product user|operations --version V [--ticket T] --urls URL
 *   [--Kestrel:Certificates:Default:Path=cert.pem --Kestrel:Certificates:Default:KeyPath=key.pem]
 * Prints "ready URL" once listening, then one line a request: method, path, Range, status.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
string zip = Path.GetFullPath(app.Configuration["zip"] ?? throw new ArgumentException("--zip FILE is required"));
string product = app.Configuration["product"] ?? "user", version = app.Configuration["version"] ?? "1.0.0", ticket = app.Configuration["ticket"] ?? "";
long fileSize = new FileInfo(zip).Length;
string sha256;
using (var stream = File.OpenRead(zip)) sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));

app.Use(async (context, next) =>
{
    if (ticket != "" && context.Request.Path == "/manifest" && context.Request.Headers["X-Installer-Ticket"] != ticket) context.Response.StatusCode = 403;
    else await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Request.Headers.Range} {context.Response.StatusCode}");
});
app.MapGet("/manifest", (HttpRequest request) => Results.Json(new { data = new { product, version, fileSize, checksumSha256 = sha256, downloadUrl = $"{request.Scheme}://{request.Host}/package.zip" } }));
app.MapGet("/package.zip", () => Results.File(zip, "application/zip", enableRangeProcessing: true));

app.Start();
Console.WriteLine("ready " + app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
app.WaitForShutdown();
