// Stand-in for the vendor servers that DorneRa calls over HTTPS, in one loopback program: the
// commercial API (its licensing and pairing endpoints always refuse; its account cloud keeps what
// clients send), the update feed (static files) and the Cboe delayed-data CSV files (static files).
// Own code, written from the project's clients. README.md lists every endpoint.
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;

namespace HttpStandIn;

/// <summary>
/// Starts the stand-in on 127.0.0.1 over HTTPS with a self-signed certificate made at start, whose
/// PEM is written to <c>&lt;data&gt;/http-stand-in.pem</c>.
/// </summary>
public sealed class HttpStandInServer : IAsyncDisposable
{
    public const string CertificateFileName = "http-stand-in.pem";
    public const string UpdatesPath = "/updates";
    public const string CboePath = "/data/europe/equities/delayed_data";
    private readonly WebApplication _app;

    private HttpStandInServer(WebApplication app, Uri baseUri, X509Certificate2 certificate, string dataDirectory)
    {
        _app = app;
        BaseUri = baseUri;
        Certificate = certificate;
        DataDirectory = dataDirectory;
    }

    /// <summary>The origin, for example <c>https://127.0.0.1:5443/</c>.</summary>
    public Uri BaseUri { get; }

    public X509Certificate2 Certificate { get; }

    public string DataDirectory { get; }

    public string CertificatePath => Path.Combine(DataDirectory, CertificateFileName);

    /// <summary>Port 0 picks a free port; <see cref="BaseUri"/> tells which.</summary>
    public static async Task<HttpStandInServer> StartAsync(string dataDirectory, int port = 0, CancellationToken token = default)
    {
        var data = Directory.CreateDirectory(Path.GetFullPath(dataDirectory)).FullName;
        var certificate = CreateCertificate();
        await File.WriteAllTextAsync(Path.Combine(data, CertificateFileName), certificate.ExportCertificatePem() + "\n", token);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = data });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        ServeFolder(app, Path.Combine(data, "updates"), UpdatesPath);
        ServeFolder(app, Path.Combine(data, "cboe"), CboePath);
        Licensing.Map(app);
        var cloud = app.MapGroup("/api").AddEndpointFilter(RequireBearerAsync);
        new CloudDocuments(TimeProvider.System).Map(cloud);
        new MarketCloud(TimeProvider.System).Map(cloud);
        await app.StartAsync(token);
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new HttpStandInServer(app, new Uri(address.TrimEnd('/') + "/"), certificate, data);
    }

    /// <summary>A handler that trusts this server's certificate and no other untrusted one.</summary>
    public HttpClientHandler CreateTrustingHandler() => new()
    {
        ServerCertificateCustomValidationCallback = (_, presented, _, errors) =>
            errors == SslPolicyErrors.None
            || errors == SslPolicyErrors.RemoteCertificateChainErrors
                && presented is not null && presented.RawData.AsSpan().SequenceEqual(Certificate.RawData),
    };

    /// <summary>Completes when the program is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Certificate.Dispose();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
        // Reloaded from PKCS#12 so that the TLS stack gets a certificate with a usable private key.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    private static void ServeFolder(WebApplication app, string folder, string requestPath) =>
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(folder).FullName),
            RequestPath = requestPath,
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });

    /// <summary>The cloud endpoints take any non-empty bearer token; no issuer exists here.</summary>
    private static async ValueTask<object?> RequireBearerAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        if (Api.Token(context.HttpContext) is not null) return await next(context);
        context.HttpContext.Response.Headers.WWWAuthenticate = "Bearer";
        return Api.Problem(401, "Authentication required", "Send Authorization: Bearer <installation token>.");
    }
}

/// <summary>Stand-in for the vendor's licence service: every registration, entitlement and pairing call is refused.</summary>
internal static class Licensing
{
    public const string ProblemType = "https://vendor.example/problems/licence-service-unavailable";

    public static void Map(WebApplication app)
    {
        foreach (var prefix in new[] { "/api/v1/installations", "/api/v1/entitlements", "/api/v1/pairings" })
        {
            app.Map(prefix, Refuse);
            app.Map(prefix + "/{**rest}", Refuse);
        }
    }

    private static IResult Refuse(HttpContext http)
    {
        var correlation = Guid.NewGuid().ToString("N");
        http.Response.Headers["X-Correlation-Id"] = correlation;
        return Results.Problem(
            "The licence service is not available here: no installation is registered, no entitlement is issued and no device is paired.",
            statusCode: 403,
            title: "Licence service not available",
            type: ProblemType,
            extensions: new Dictionary<string, object?> { ["correlationId"] = correlation });
    }
}

/// <summary>Shared JSON, problem and caller helpers of the cloud endpoints.</summary>
internal static class Api
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static IResult Ok(object value) => Results.Json(value, Json);

    public static IResult Problem(int status, string title, string detail, Dictionary<string, object?>? extensions = null) =>
        Results.Problem(detail, statusCode: status, title: title, extensions: extensions);

    public static IResult BadRequest(string detail) => Problem(400, "Invalid request", detail);

    public static string? Token(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim() is { Length: > 0 } token
            ? token : null;
    }

    /// <summary>
    /// Each token stands for one installation of the single account served here: a token that is a
    /// GUID is that installation's id, any other token maps to a GUID taken from its SHA-256.
    /// </summary>
    public static string Installation(HttpContext http)
    {
        var token = Token(http)!;
        return (Guid.TryParse(token, out var id) ? id : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(token)).AsSpan(0, 16)))
            .ToString("D");
    }

    /// <summary>The body as JSON, or null when it is not JSON.</summary>
    public static async Task<JsonElement?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    public static string? Text(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var item)
        && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    public static int? Integer(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var item)
        && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : null;
}
