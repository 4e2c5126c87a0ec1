/*
 * Starts the WebSign stand-in on the port that backend.dll names by default, makes the test process
 * trust its TLS certificate and reads the service configuration through WebsignConfig.Get.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Frontend;
using WebsignStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Frontend.Tests
{
    public sealed class WebsignFixture : IAsyncLifetime
    {
        public WebsignServer Server { get; private set; }

        public static WebsignOptions Options() => new() { DataDir = Path.Combine(AppContext.BaseDirectory, "websign-data") };

        public async Task InitializeAsync()
        {
            // Settings live under LocalApplicationData; keep them inside the test output.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(AppContext.BaseDirectory, "appdata"));
            await Restart(Options());
            App.WebsignConfig = await WebsignConfig.Get(App.WebsignRootUriString);
        }

        public async Task Restart(WebsignOptions options)
        {
            if (Server != null)
            {
                await Server.StopAsync();
            }
            Server = new WebsignServer(options);
            // OpenSSL trusts the stand-in's TLS certificate alone; set before the first chain is built.
            string pem = Path.Combine(options.DataDir, "websign-tls.pem");
            File.WriteAllText(pem, Server.TlsCertificate.ExportCertificatePem());
            setenv("SSL_CERT_FILE", pem, 1);
            await Server.StartAsync();
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public async Task DisposeAsync() => await Server.StopAsync();
    }

    [CollectionDefinition("websign")]
    public class WebsignCollection : ICollectionFixture<WebsignFixture>
    {
    }
}
