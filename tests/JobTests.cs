using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Frontend;
using Xunit;

namespace Frontend.Tests
{
    [Collection("websign")]
    public class JobTests : IAsyncLifetime
    {
        private readonly WebsignFixture _websign;

        public JobTests(WebsignFixture websign) => _websign = websign;

        public Task InitializeAsync()
        {
            LoginWindow.User = "user";
            LoginWindow.Password = "password";
            // Reset so that tests which count logins, such as the 401 retry, only see their own
            // calls.
            LoginWindow.Calls = 0;
            AuthCodeWindow.Code = "123456";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Restarting also drops every token and session, so the next test logs in again from
        /// scratch.
        /// </summary>
        public async Task DisposeAsync() => await _websign.Restart(WebsignFixture.Options());

        [Fact]
        public async Task WebsignConfig_IsReadFromTheRootThatTheBackendNames()
        {
            Assert.Equal("https://localhost:5443/", App.WebsignRootUriString);
            Assert.Equal(new Uri("https://localhost:5443/"), App.WebsignConfig.ApiUri);
            Assert.Equal(WebsignFixture.Options().ClientId, App.WebsignConfig.ClientId);
            Assert.Equal(new Uri("https://localhost:5443/signin-callback"), App.WebsignConfig.RedirectUri);

            // Only an https root is accepted; the plain-http form of the same root throws.
            await Assert.ThrowsAsync<ArgumentException>(() => WebsignConfig.Get("http://localhost:5443/"));
        }

        [Fact]
        public async Task CheckVersion_AnswersNoCanAndMustFromTheClientVersion()
        {
            var version = Version.Parse(App.Version);
            var newer = new Version(version.Major, version.Minor, version.Build, version.Revision + 1);

            var options = WebsignFixture.Options();
            options.Latest = options.Minimum = version;
            await _websign.Restart(options);
            Assert.Null(await App.CheckVersion());

            options.Latest = newer;
            await _websign.Restart(options);
            var optional = await App.CheckVersion();
            Assert.Equal(UpdateNecessity.Optional, optional.Value.Necessity);
            Assert.Equal(new Uri("https://localhost:5443/download/vTokenSetup.exe"), optional.Value.SetupUri);

            // Latest stays at newer, so the client is now below Minimum and the answer becomes
            // "must".
            options.Minimum = newer;
            await _websign.Restart(options);
            Assert.Equal(UpdateNecessity.Required, (await App.CheckVersion()).Value.Necessity);
        }

        [Fact]
        public async Task DownloadSetup_FetchesTheSetupThatCheckVersionPointsAt()
        {
            var version = Version.Parse(App.Version);
            var options = WebsignFixture.Options();
            // An available upgrade is needed, because otherwise CheckVersion gives null and there
            // is no SetupUri.
            options.Latest = new Version(version.Major, version.Minor, version.Build, version.Revision + 1);
            await _websign.Restart(options);
            Uri setupUri = (await App.CheckVersion()).Value.SetupUri;

            string served = Path.Combine(options.DataDir, "vTokenSetup.exe");
            byte[] setup = { 0x4D, 0x5A, 1, 2, 3, 4, 5 };
            File.WriteAllBytes(served, setup);
            try
            {
                Assert.True(await Download(setupUri));
                string downloaded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    App.Company, App.Product, "DownloadedSetup.exe");
                Assert.Equal(setup, File.ReadAllBytes(downloaded));
            }
            finally
            {
                File.Delete(served);
            }
            Assert.False(await Download(setupUri));
        }

        private static Task<bool> Download(Uri setupUri)
        {
            // Continuations run asynchronously so that the awaiting test does not resume inline
            // inside DownloadSetup's callback; its other callback is ignored.
            var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            App.DownloadSetup(setupUri, completed.SetResult, _ => { });
            return completed.Task;
        }

        [Fact]
        public async Task OAuth2Login_GivesATokenForGoodCredentialsOnly()
        {
            var good = await new OAuth2Client().Authenticate("user", "password");
            Assert.Equal(LoginResult.Success, good.Result);
            Assert.Matches("^[0-9A-F]{64}$", good.JWTToken);

            var bad = await new OAuth2Client().Authenticate("user", "wrong");
            Assert.Equal(LoginResult.InvalidCredentials, bad.Result);
            Assert.Null(bad.JWTToken);
        }

        [Fact]
        public async Task OAuth2Login_IsATechnicalErrorWhenTheServerRejectsTheClient()
        {
            var options = WebsignFixture.Options();
            options.ClientId = Guid.NewGuid();
            await _websign.Restart(options);

            // A wrong client_id makes authorize answer 400, which the client reports as a
            // technical error rather than as bad credentials.
            Assert.Equal(LoginResult.TechnicalError, (await new OAuth2Client().Authenticate("user", "password")).Result);
        }

        [Fact]
        public void RequestGetCert_ReturnsTheServiceCertificate()
        {
            var signer = _websign.Server.SigningCertificate;
            var cert = Assert.Single(AuthSession.RequestGetCert());

            Assert.Equal(signer.RawData, cert.Value);
            Assert.Equal(signer.GetRSAPublicKey().ExportParameters(false).Modulus, cert.Modulus);
            Assert.Equal(signer.SubjectName.RawData, cert.Subject);
        }

        /// <summary>
        /// SHA-256 gives 32 bytes, which match the 32-byte salt length used by the PSS tests.
        /// </summary>
        private static byte[] Hash => SHA256.HashData("document"u8.ToArray());

        private static RSA PublicKey => new X509Certificate2(AuthSession.RequestGetCert()[0].Value).GetRSAPublicKey();

        [Fact]
        public void RequestSign_Pkcs1V15_SignsTheDigestInfo()
        {
            byte[] sha256DigestInfoPrefix = Convert.FromHexString("3031300d060960864801650304020105000420");
            var signature = AuthSession.RequestSign(new Pkcs11V15Mechanism(), sha256DigestInfoPrefix.Concat(Hash).ToArray());

            Assert.True(PublicKey.VerifyHash(Hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void RequestSign_Pss_SignsTheHash()
        {
            var signature = AuthSession.RequestSign(new Pkcs11PssMechanism("SHA256", "MGF1_SHA256", 32), Hash);

            Assert.True(PublicKey.VerifyHash(Hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }

        [Fact]
        public async Task RequestSign_LogsInAgainAfterA401()
        {
            AuthSession.RequestSign(new Pkcs11PssMechanism("SHA256", "MGF1_SHA256", 32), Hash);
            // The first call leaves the client holding a token that the new instance answers with
            // 401, so the second call has to log in again, and Calls must show exactly one login.
            await _websign.Restart(WebsignFixture.Options()); // the new instance knows no token
            LoginWindow.Calls = 0;

            var signature = AuthSession.RequestSign(new Pkcs11PssMechanism("SHA256", "MGF1_SHA256", 32), Hash);

            Assert.Equal(1, LoginWindow.Calls);
            Assert.True(PublicKey.VerifyHash(Hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }

        [Fact]
        public async Task RequestSign_ReportsEachFailureWithItsErrorCode()
        {
            var pss = new Pkcs11PssMechanism("SHA256", "MGF1_SHA256", 32);

            AuthCodeWindow.Code = "999999";
            // A wrong code makes the authorize call report failure, which surfaces as error code
            // 6.
            Assert.Equal(6, Assert.Throws<ErrorCodeException>(() => AuthSession.RequestSign(pss, Hash)).ErrorCode); // auth_failed

            AuthCodeWindow.Code = string.Empty;
            // An empty code surfaces as code 4, unlike a wrong one.
            Assert.Equal(4, Assert.Throws<ErrorCodeException>(() => AuthSession.RequestSign(pss, Hash)).ErrorCode); // user_canceled_auth

            // Without the restart, the token from the earlier calls would still be valid and no
            // login would be attempted.
            await _websign.Restart(WebsignFixture.Options());
            LoginWindow.Password = "wrong";
            Assert.Equal(3, Assert.Throws<ErrorCodeException>(() => AuthSession.RequestSign(pss, Hash)).ErrorCode); // user_canceled_login
        }

        [Fact]
        public void Settings_SaveAndLoadRoundTrip_AndBadFilesGiveDefaults()
        {
            new Settings { SelectedCulture = "fr-FR", RememberedUsername = "alice" }.Save();
            var loaded = Settings.Load();
            Assert.Equal("fr-FR", loaded.SelectedCulture);
            Assert.Equal("alice", loaded.RememberedUsername);

            // LocalApplicationData resolves under the XDG_DATA_HOME that the fixture sets, so this
            // file lies inside the test output.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App.Company, App.Product, "settings.xml");
            File.WriteAllText(file, "<Settings><broken>");
            Assert.Equal(string.Empty, Settings.Load().SelectedCulture);
        }

        [Fact]
        public void SetCulture_FallsBackToTheFirstSupportedCulture()
        {
            // PrepareSettings is non-public, so it is invoked by reflection before SetCulture,
            // whose result is then read from App.Settings.
            typeof(App).GetMethod("PrepareSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);

            App.SetCulture("de-DE");

            Assert.Equal("en-US", App.Settings.SelectedCulture);
            Assert.Equal("en-US", Thread.CurrentThread.CurrentUICulture.Name);
        }
    }
}
