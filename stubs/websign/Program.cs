/*
 * Stand-in for the WebSign signing service, for running and testing vToken on one machine. It is
 * not the real service: it serves, over https on localhost, what vToken calls.
 *  - assets/data/appConfig.json, and api/vToken/CheckVersion, which answers from the version in
 *    the client's User-Agent compared with --latest and --minimum, and the setup that it points at:
 *    download/vTokenSetup.exe from --data-dir (404 while that file is not there).
 *  - The OAuth2 implicit-grant pages: authorize, the login form, its post, and the redirect with
 *    the access token in the fragment. One user, --user and --password.
 *  - api/certificates/get with one self-signed RSA certificate, and the signing session: create,
 *    upload, sign, authorize with the code that was "sent by email" (--auth-code) and download a
 *    real RSA signature, PKCS#1 v1.5 over a DigestInfo or PSS over a hash.
 * The TLS and signing certificates are made at the first start and kept in --data-dir
 * (websign-tls.pfx, websign-tls.cer, websign-signing.pfx). The client must trust websign-tls.cer.
 * Usage: dotnet run --project stubs/websign -- [--port 5443] [--user user] [--password password]
 *        [--auth-code 123456] [--latest 1.0.0.0] [--minimum 1.0.0.0] [--data-dir DIR]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebsignStub
{
    public class WebsignOptions
    {
        public int Port { get; set; } = 5443;
        public string User { get; set; } = "user";
        public string Password { get; set; } = "password";
        public string AuthCode { get; set; } = "123456";
        public Version Latest { get; set; } = new Version(1, 0, 0, 0);
        public Version Minimum { get; set; } = new Version(1, 0, 0, 0);
        public string DataDir { get; set; } = AppContext.BaseDirectory;
        public Guid ClientId { get; set; } = new Guid("6f1c2a55-3d0e-4b8a-9d3f-2a7c1e5b9c01");
        public Guid ResourceId { get; set; } = new Guid("b2e4d6f8-1a3c-4e5f-8a9b-0c1d2e3f4a5b");
    }

    public class WebsignServer
    {
        private const string SessionCookie = ".AspNet.Client";

        private class SigningSession
        {
            public string User;
            public JsonNode PssParams;
            public readonly Dictionary<string, byte[]> Files = new();
            public readonly Dictionary<string, byte[]> Signatures = new();
        }

        private readonly WebsignOptions _options;
        private readonly string _root;
        private readonly ConcurrentDictionary<string, byte> _csrfTokens = new();
        private readonly ConcurrentDictionary<string, string> _cookies = new();
        private readonly ConcurrentDictionary<string, string> _tokens = new();
        private readonly ConcurrentDictionary<string, SigningSession> _sessions = new();
        private readonly ConcurrentDictionary<string, SigningSession> _fileSessions = new();
        private WebApplication _app;

        public X509Certificate2 TlsCertificate { get; }
        public X509Certificate2 SigningCertificate { get; }

        public WebsignServer(WebsignOptions options)
        {
            _options = options;
            _root = $"https://localhost:{options.Port}";
            Directory.CreateDirectory(options.DataDir);
            TlsCertificate = LoadOrCreate("websign-tls", "CN=localhost", true);
            SigningCertificate = LoadOrCreate("websign-signing", "CN=WebSign Stand-in Signer", false);
        }

        public static void Main(string[] args)
        {
            var options = new WebsignOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--user": options.User = value; break;
                    case "--password": options.Password = value; break;
                    case "--auth-code": options.AuthCode = value; break;
                    case "--latest": options.Latest = Version.Parse(value); break;
                    case "--minimum": options.Minimum = Version.Parse(value); break;
                    case "--data-dir": options.DataDir = value; break;
                    default: throw new ArgumentException($"unknown option {args[i]}");
                }
            }

            var server = new WebsignServer(options);
            server.StartAsync().GetAwaiter().GetResult();
            Console.WriteLine($"WebSign stand-in on {server._root}/ (trust {Path.Combine(options.DataDir, "websign-tls.cer")})");
            server._app.WaitForShutdown();
        }

        private X509Certificate2 LoadOrCreate(string name, string subject, bool forTls)
        {
            string pfxPath = Path.Combine(_options.DataDir, name + ".pfx");
            if (!File.Exists(pfxPath))
            {
                using var rsa = RSA.Create(2048);
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                if (forTls)
                {
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddDnsName("localhost");
                    request.CertificateExtensions.Add(san.Build());
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                }
                using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
                File.WriteAllBytes(Path.Combine(_options.DataDir, name + ".cer"), created.Export(X509ContentType.Cert));
            }
            return new X509Certificate2(pfxPath, (string)null, X509KeyStorageFlags.Exportable);
        }

        public async Task StartAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(_options.Port, listen => listen.UseHttps(TlsCertificate)));
            _app = builder.Build();

            _app.MapGet("/assets/data/appConfig.json", () => Json(new JsonObject
            {
                ["authorizationServerUrl"] = _root + "/",
                ["apiUrl"] = _root + "/",
                ["clientId"] = _options.ClientId.ToString(),
                ["redirectUri"] = RedirectUri,
                ["webSignApiResourceId"] = _options.ResourceId.ToString(),
            }));
            _app.MapGet("/api/vToken/CheckVersion", Run(context => Task.FromResult(CheckVersion(context))));
            _app.MapGet("/download/vTokenSetup.exe", () => File.Exists(SetupPath)
                ? Results.File(SetupPath, "application/octet-stream") : Results.NotFound());
            _app.MapGet("/oauth2/authorize", Run(context => Task.FromResult(Authorize(context))));
            _app.MapGet("/account/login", Run(context => Task.FromResult(LoginPage(context, null))));
            _app.MapPost("/account/login", Run(Login));
            _app.MapGet("/api/certificates/get", Run(context => Authenticated(context, _ => Task.FromResult(Certificates()))));
            _app.MapPost("/api/signingsession/CreateSession", Run(context => Authenticated(context, CreateSession)));
            _app.MapPost("/api/file/uploadjson", Run(context => Authenticated(context, user => UploadJson(user, context))));
            _app.MapPost("/api/paperlessfilessign/sign", Run(context => Authenticated(context, user => Sign(user, context))));
            _app.MapPost("/api/paperlessfilessign/authorize", Run(context => Authenticated(context, user => AuthorizeSigning(user, context))));
            _app.MapGet("/api/file/download/{fileId}", Run(context => Authenticated(context, user => Task.FromResult(Download(user, (string)context.Request.RouteValues["fileId"])))));

            await _app.StartAsync();
        }

        public async Task StopAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private static RequestDelegate Run(Func<HttpContext, Task<IResult>> handler) =>
            async context => await (await handler(context)).ExecuteAsync(context);

        private string RedirectUri => _root + "/signin-callback";

        private string SetupPath => Path.Combine(_options.DataDir, "vTokenSetup.exe");

        private static IResult Json(JsonNode node, int status = 200) =>
            Results.Content(node.ToJsonString(), "application/json; charset=utf-8", Encoding.UTF8, status);

        private static IResult Response(JsonObject response) => Json(new JsonObject { ["response"] = response });

        private IResult CheckVersion(HttpContext context)
        {
            // User-Agent: vToken-x64/1.2.3.4 (os; arch)
            string agent = context.Request.Headers.UserAgent.ToString();
            int slash = agent.IndexOf('/');
            int end = agent.IndexOf(' ', slash + 1);
            if (slash < 0 || !Version.TryParse(end < 0 ? agent[(slash + 1)..] : agent[(slash + 1)..end], out var version))
            {
                return Results.BadRequest();
            }
            string upgrade = version < _options.Minimum ? "must" : version < _options.Latest ? "can" : "no";
            return Response(new JsonObject { ["upgrade"] = upgrade, ["downloadURL"] = _root + "/download/vTokenSetup.exe" });
        }

        private IResult Authorize(HttpContext context)
        {
            var query = context.Request.Query;
            if (query["client_id"] != _options.ClientId.ToString() || query["response_type"] != "token"
                || query["redirect_uri"] != RedirectUri || query["resource"] != _options.ResourceId.ToString())
            {
                return Results.BadRequest();
            }
            if (context.Request.Cookies.TryGetValue(SessionCookie, out var cookie) && _cookies.TryGetValue(cookie, out var user))
            {
                string token = RandomToken();
                _tokens[token] = user;
                // Tokens live only in this process's memory and are never expired or removed here,
                // although expires_in=3600 is sent, so a token lasts until the server stops and a
                // restarted instance knows none of them.
                return Results.Redirect($"{RedirectUri}#access_token={token}&token_type=bearer&expires_in=3600");
            }
            string returnUrl = context.Request.Path + context.Request.QueryString.Value;
            return Results.Redirect($"{_root}/account/login?ReturnUrl={WebUtility.UrlEncode(returnUrl)}");
        }

        private IResult LoginPage(HttpContext context, string error)
        {
            string csrf = RandomToken();
            _csrfTokens[csrf] = 0;
            string returnUrl = WebUtility.UrlEncode(context.Request.Query["ReturnUrl"].ToString());
            string message = error == null ? string.Empty : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
            return Results.Content(
                "<!DOCTYPE html><html><head><title>Sign in</title></head><body>" + message +
                $"<form action=\"/account/login?ReturnUrl={returnUrl}\" method=\"post\">" +
                $"<input type=\"hidden\" name=\"__RequestVerificationToken\" value=\"{csrf}\"/>" +
                "<input type=\"text\" name=\"Username\"/><input type=\"password\" name=\"Password\"/>" +
                "<button type=\"submit\">Sign in</button></form></body></html>",
                "text/html; charset=utf-8", Encoding.UTF8);
        }

        private async Task<IResult> Login(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            if (!_csrfTokens.TryRemove(form["__RequestVerificationToken"].ToString(), out _))
            {
                return Results.BadRequest();
            }
            if (form["Username"] != _options.User || form["Password"] != _options.Password)
            {
                return LoginPage(context, "Invalid username or password.");
            }
            string cookie = RandomToken();
            _cookies[cookie] = _options.User;
            context.Response.Headers.Append("Set-Cookie", $"{SessionCookie}={cookie}; path=/; secure; httponly");
            return Results.Redirect(context.Request.Query["ReturnUrl"].ToString());
        }

        private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        private async Task<IResult> Authenticated(HttpContext context, Func<string, Task<IResult>> handler)
        {
            string authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !_tokens.TryGetValue(authorization["Bearer ".Length..], out var user))
            {
                return Results.Unauthorized();
            }
            return await handler(user);
        }

        private static async Task<JsonNode> ReadBody(HttpContext context) =>
            JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());

        private IResult Certificates()
        {
            var cert = SigningCertificate;
            return Response(new JsonObject
            {
                ["certificates"] = new JsonArray(new JsonObject
                {
                    ["value"] = Convert.ToBase64String(cert.RawData),
                    ["keyId"] = new JsonObject { ["value"] = Convert.ToBase64String(Convert.FromHexString(cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier)) },
                    ["issuer"] = new JsonObject { ["value"] = Convert.ToBase64String(cert.IssuerName.RawData) },
                    ["serial"] = new JsonObject { ["value"] = Convert.ToBase64String(cert.GetSerialNumber().Reverse().ToArray()) },
                    ["subject"] = new JsonObject { ["value"] = Convert.ToBase64String(cert.SubjectName.RawData) },
                }),
            });
        }

        private Task<IResult> CreateSession(string user)
        {
            string id = Guid.NewGuid().ToString();
            _sessions[id] = new SigningSession { User = user };
            return Task.FromResult(Response(new JsonObject { ["signingSessionId"] = id }));
        }

        private SigningSession FindSession(string user, JsonNode body) =>
            _sessions.TryGetValue((string)body["signingSessionId"] ?? string.Empty, out var session) && session.User == user ? session : null;

        private async Task<IResult> UploadJson(string user, HttpContext context)
        {
            var body = await ReadBody(context);
            var session = FindSession(user, body);
            var files = body["files"]?.AsArray();
            if (session == null || files == null || files.Count != 1)
            {
                return Results.BadRequest();
            }
            string fileId = Guid.NewGuid().ToString();
            session.Files[fileId] = Convert.FromBase64String((string)files[0]["content"]);
            _fileSessions[fileId] = session;
            return Response(new JsonObject { ["fileId"] = fileId });
        }

        private async Task<IResult> Sign(string user, HttpContext context)
        {
            var body = await ReadBody(context);
            var session = FindSession(user, body);
            if (session == null)
            {
                return Results.BadRequest();
            }
            session.PssParams = body["pssparams"]?.DeepClone();
            Console.WriteLine($"authorization code for session {body["signingSessionId"]} sent to {user}: {_options.AuthCode}");
            return Response(new JsonObject());
        }

        private async Task<IResult> AuthorizeSigning(string user, HttpContext context)
        {
            var body = await ReadBody(context);
            var session = FindSession(user, body);
            if (session == null)
            {
                return Results.BadRequest();
            }
            bool succeeded = (string)body["authorizationCode"] == _options.AuthCode;
            if (succeeded)
            {
                using var rsa = SigningCertificate.GetRSAPrivateKey();
                foreach (var (fileId, data) in session.Files)
                {
                    session.Signatures[fileId] = session.PssParams == null ? SignPkcs1(rsa, data) : SignPss(rsa, session.PssParams, data);
                }
            }
            return Response(new JsonObject { ["authorizationSucceded"] = succeeded });
        }

        private IResult Download(string user, string fileId)
        {
            if (!_fileSessions.TryGetValue(fileId, out var session) || session.User != user || !session.Signatures.TryGetValue(fileId, out var signature))
            {
                return Results.NotFound();
            }
            return Results.Bytes(signature, "application/octet-stream");
        }

        // CKM_RSA_PKCS: the data (a DigestInfo) gets EMSA-PKCS1-v1_5 padding and the raw RSA private operation.
        private static byte[] SignPkcs1(RSA rsa, byte[] digestInfo)
        {
            var key = rsa.ExportParameters(true);
            int length = key.Modulus.Length;
            var block = new byte[length];
            block[1] = 1;
            Array.Fill(block, (byte)0xFF, 2, length - digestInfo.Length - 3);
            digestInfo.CopyTo(block, length - digestInfo.Length);
            var signature = BigInteger.ModPow(ToInteger(block), ToInteger(key.D), ToInteger(key.Modulus));
            var bytes = signature.ToByteArray(isUnsigned: true, isBigEndian: true);
            var result = new byte[length];
            bytes.CopyTo(result, length - bytes.Length);
            return result;
        }

        private static BigInteger ToInteger(byte[] bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);

        // PSS over a hash; .NET uses a salt as long as the hash, so other salt lengths are refused.
        private static byte[] SignPss(RSA rsa, JsonNode pssParams, byte[] hash)
        {
            var name = new HashAlgorithmName(((string)pssParams["hashalgorithm"]).Replace("-", "").ToUpperInvariant());
            int hashLength = name.Name switch { "SHA1" => 20, "SHA256" => 32, "SHA384" => 48, "SHA512" => 64, _ => throw new NotSupportedException(name.Name) };
            if (hash.Length != hashLength || int.Parse((string)pssParams["saltlength"]) != hashLength)
            {
                throw new NotSupportedException("PSS salt length must equal the hash length");
            }
            return rsa.SignHash(hash, name, RSASignaturePadding.Pss);
        }
    }
}
