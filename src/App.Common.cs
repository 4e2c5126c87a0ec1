/*
 * Holds the application-wide static state and services, and runs the startup, update and exit
 * paths. Application_Startup loads Settings, then the culture, shows the taskbar icon and runs
 * StartBackend on a worker thread; the result comes back through the Dispatcher to
 * StartupContinuation. Any non-success result shuts the app down with that code as the exit code.
 * Application_Exit reads the code back as a Result, cancels the shared token, stops the backend
 * and shows the message mapped to that result. The update path goes from CheckVersion to
 * UpdateData, then DownloadSetup writes SetupFile, and LaunchSetupAndShutdown runs it and
 * schedules its deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Frontend.ExtensionMethods;
using Newtonsoft.Json;


namespace Frontend
{
  partial class App
  {
    /// <summary>
    /// Process and OS bitness can differ: a 32-bit process on 64-bit Windows gives Architecture
    /// "x86" and OSArchitecture "x64".
    /// </summary>
    public static string Architecture { get; } = Environment.Is64BitProcess ? "x64" : "x86";
    public static string OSArchitecture { get; } = Environment.Is64BitOperatingSystem ? "x64" : "x86";

    /// <summary>
    /// The lazy metadata getters read the entry assembly's attributes on first access and cache the
    /// result in the backing field.
    /// </summary>
    private static string _product = null;
    public static string Product
    {
      get { return _product ?? (_product = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product); }
    }

    private static string _version = null;
    public static string Version
    {
      get { return _version ?? (_version = Assembly.GetEntryAssembly().GetName().Version.ToString()); }
    }

    private static string _copyright = null;
    public static string Copyright
    {
      get { return _copyright ?? (_copyright = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright); }
    }

    private static string _company = null;
    public static string Company
    {
      get { return _company ?? (_company = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyCompanyAttribute>().Company); }
    }

    private static string _userAgent = null;
    public static string UserAgent
    {
      get { return _userAgent ?? (_userAgent = $"vToken-{Architecture}/{Version} ({Environment.OSVersion}; {OSArchitecture})"); }
    }

    /// <summary>
    /// Computed once at type initialization and sent as the X-Machine-Id header by both HttpClient
    /// and the WebClient in DownloadSetup.
    /// </summary>
    public static string MachineId { get; } = Frontend.MachineId.GetHttpHeaderValue();
    /// <summary>
    /// The trailing separator is trimmed so the path ends without one when it is embedded in the
    /// quoted INSTALLDIR setup argument.
    /// </summary>
    public static string InstallDir { get; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Null until PrepareSettings runs at startup; the culture code and SettingsProvider read it
    /// afterwards.
    /// </summary>
    public static Settings Settings { get; private set; } = null;

    private static HttpClient _httpClient = null;

    /// <summary>
    /// One token from _canceler, canceled by CancelAllWork at exit, which aborts pending
    /// GetStringAsync calls and setup downloads.
    /// </summary>
    public static CancellationToken CancellationToken
    {
      get { return _canceler.Token; }
    }

    /// <summary>
    /// The client is created on first access. With redirects disabled, a 3xx response reaches the
    /// caller as-is. Cookies persist for the client's lifetime.
    /// </summary>
    public static HttpClient HttpClient
    {
      get
      {
        if (_httpClient == null)
        {
          _httpClient = new HttpClient(new HttpClientHandler()
          {
            AllowAutoRedirect = false,
            UseCookies = true,
          });
          HttpRequestHeaders headers = _httpClient.DefaultRequestHeaders;
          headers.UserAgent.ParseAdd(UserAgent);
          headers.Add("X-Machine-Id", MachineId);
        }
        return _httpClient;
      }
    }

    /// <summary>
    /// After disposal, the next HttpClient access builds a fresh client with new default headers
    /// and an empty cookie store.
    /// </summary>
    public static void ResetHttpClient()
    {
      _httpClient.Dispose();
      _httpClient = null;
    }

    /// <summary>
    /// The whole body is buffered before returning. A non-2xx status, including an unfollowed
    /// redirect, throws at EnsureSuccessStatusCode, and cancellation throws
    /// OperationCanceledException.
    /// </summary>
    public static async Task<string> GetStringAsync(Uri getUri)
    {
      HttpResponseMessage response = await HttpClient.GetAsync(getUri, HttpCompletionOption.ResponseContentRead, CancellationToken);
      response.EnsureSuccessStatusCode();
      return await response.Content.ReadAsStringAsync();
    }

    public static void Shutdown(Result result)
    {
      // The int cast makes the Result the process exit code, which Application_Exit later reads
      // back.
      Current?.Shutdown((int)result);
    }

    /// <summary>
    /// Shell execution opens the URI with its registered handler. Failures are only logged, never
    /// thrown to the caller.
    /// </summary>
    public static void OpenExternalResource(Uri uri)
    {
      try
      {
        Process.Start(new ProcessStartInfo()
        {
          FileName = uri.ToString(),
          UseShellExecute = true,
        });
      }
      catch (Exception ex)
      {
        Log(ex);
      }
    }

    #region Logging

    [DllImport("backend.dll", CharSet = CharSet.Ansi, BestFitMapping = false, CallingConvention = CallingConvention.StdCall)]
    private static extern void LogRaw(string message);

    /// <summary>
    /// The caller attributes fill in the call site, giving lines like "App.Common.cs (166)
    /// CheckVersion | requesting version status ...".
    /// </summary>
    public static void Log(string message = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
    {
      LogRaw($"{Path.GetFileName(filePath)} ({lineNumber}) {memberName} | {message}");
    }

    /// <summary>
    /// The caller info is passed through, so the entry names the original caller; ex.ToString adds
    /// the type, message and stack trace.
    /// </summary>
    public static void Log(Exception ex, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
    {
      Log($"exception{Environment.NewLine}{ex}", filePath, lineNumber, memberName);
    }

    #endregion

    #region Startup

    [DllImport("backend.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int StartBackend();

    [DllImport("backend.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void StopBackend();

    /// <summary>
    /// These values double as process exit codes. Only results listed in _messageForResult produce
    /// a message at exit, so Success and UserCanceledLogin exit silently.
    /// </summary>
    public enum Result : int
    {
      Success = 0,
      AppAlreadyRunning = 1,
      GetWebsignConfigFailed = 3,
      CheckAppVersionFailed = 4,
      UserCanceledLogin = 5,
      CertificateUnavailable = 6,
      InternalError = 255,
    }

    #endregion

    #region Updating

    /// <summary>
    /// WebsignConfig must be set first. Returns null when no update is offered, and throws on HTTP
    /// failure, missing required JSON properties or an invalid upgrade value or URI.
    /// </summary>
    public static async Task<UpdateData?> CheckVersion()
    {
      Uri versionUri = WebsignConfig.ApiUri.AppendPath("api/vToken/CheckVersion");

      Log($"requesting version status from \"{versionUri}\"");

      string response = await GetStringAsync(versionUri);
      
      Log($"got version status{Environment.NewLine}{response}");

      return (UpdateData?)(VersionStatus)JsonConvert.DeserializeObject<WebsignApiResponse<VersionStatus>>(response);
    }

    /// <summary>
    /// Matches a JSON envelope {"response": ...}. Required.Always makes deserialization throw when
    /// the property is absent, and the implicit operator unwraps the payload.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    private struct WebsignApiResponse<TResponse>
    {
      [JsonProperty(PropertyName = "response", Required = Required.Always)]
      private TResponse Response { get; set; }

      public static implicit operator TResponse(WebsignApiResponse<TResponse> rw) => rw.Response;
    }

    [JsonObject(MemberSerialization.OptIn)]
    private struct VersionStatus
    {
      [JsonProperty(PropertyName = "upgrade", Required = Required.Always)]
      private string UpdateCase { get; set; }
      [JsonProperty(PropertyName = "downloadURL", Required = Required.Default)]
      private Uri SetupUri { get; set; }

      /// <summary>
      /// Maps "no" to null, "can" to Optional and "must" to Required, and any other value throws.
      /// For "can" or "must", SetupUri must be absolute.
      /// </summary>
      public static explicit operator UpdateData?(VersionStatus vs)
      {
        UpdateNecessity necessity;

        switch(vs.UpdateCase)
        {
          case "no": return null;
          case "can": necessity = UpdateNecessity.Optional; break;
          case "must": necessity = UpdateNecessity.Required; break;
          default: throw new InvalidOperationException("UpdateCase is invalid");
        }

        if (!vs.SetupUri.IsAbsoluteUri) throw new InvalidOperationException("SetupUri is invalid");

        return new UpdateData(necessity, vs.SetupUri);
      }
    }

    /// <summary>
    /// Both strings are copied once, at type initialization, from ANSI strings returned by the
    /// backend.
    /// </summary>
    public static string WebsignRootUriString { get; } = Marshal.PtrToStringAnsi(GetWebsignRootUri());
    public static string WebsignRootUriStringDefault { get; } = Marshal.PtrToStringAnsi(GetWebsignRootUriDefault());
    public static WebsignConfig WebsignConfig { get; set; } = null;

    [DllImport("backend.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint GetWebsignRootUri();

    [DllImport("backend.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint GetWebsignRootUriDefault();

    private static string _setupDir = null;
    /// <summary>
    /// Resolves to CommonApplicationData\Company\Product, e.g.
    /// C:\ProgramData\&lt;Company&gt;\&lt;Product&gt;.
    /// </summary>
    private static string SetupDir
    {
      get
      {
        if (_setupDir == null)
        {
          _setupDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Company, Product);
        }
        return _setupDir;
      }
    }

    private static string _setupFile = null;
    private static string SetupFile
    {
      get
      {
        if (_setupFile == null)
        {
          // A fixed file name, so the download, the launch, the scheduled deletion and
          // DeleteSetupFile all address the same file.
          _setupFile = Path.Combine(SetupDir, "DownloadedSetup.exe");
        }
        return _setupFile;
      }
    }

    /// <summary>
    /// Returns right after starting the download. completedHandler receives true only when the
    /// download was neither canceled nor failed, and progressedHandler receives percentages from 0
    /// to 100.
    /// </summary>
    public static void DownloadSetup(Uri setupUri, Action<bool> completedHandler, Action<int> progressedHandler)
    {
      Log($"downloading setup from \"{setupUri}\"");

      using (WebClient webClient = new System.Net.WebClient())
      {
        WebHeaderCollection headers = webClient.Headers;
        headers[HttpRequestHeader.UserAgent] = UserAgent;
        headers.Add("X-Machine-Id", MachineId);

        if (completedHandler != null)
        {
          webClient.DownloadFileCompleted += (sender, e) =>
          {
            (e.UserState as IDisposable)?.Dispose();

            bool success = false;
            if (e.Cancelled) Log("download was canceled");
            else if (e.Error != null) Log(e.Error);
            else
            {
              Log("downloaded setup");
              success = true;
            }

            completedHandler(success);
          };
        }

        if (progressedHandler != null)
        {
          webClient.DownloadProgressChanged += (sender, e) => progressedHandler(e.ProgressPercentage);
        }

        // The target directory must exist before WebClient can write SetupFile.
        Directory.CreateDirectory(SetupDir);
        // Canceling the shared token calls CancelAsync, so the completion handler sees e.Cancelled
        // and reports false.
        CancellationTokenRegistration cancellationRegistration = CancellationToken.Register(() => webClient.CancelAsync());
        webClient.DownloadFileAsync(setupUri, SetupFile, cancellationRegistration);
      }
    }

    public static void LaunchSetupAndShutdown()
    {
      Log("launching downloaded setup");

      Process setupProcess;

      try
      {
        // With InstallDir C:\App, the arguments become /hide_progress /v"/qb INSTALLDIR=\"C:\App\"
        // LAUNCHPROGRAM=value".
        setupProcess = Process.Start(new ProcessStartInfo()
        {
          FileName = SetupFile,
          Arguments =
            // /hide_progress: no (not implemented in setup), appraise situation by testing, dependent setup
            // /v: reset quiet display because msiexec progress dialog can not be hidden
            // /qb: Basic UI
            // INSTALLDIR: Installation folder
            // LAUNCHPROGRAM: Launch program after install
            "/hide_progress /v\"/qb INSTALLDIR=\\\"" + InstallDir + "\\\" LAUNCHPROGRAM=value\"", // value is ignored but must be defined and not empty
        });
      }
      catch (Exception ex)
      {
        Log(ex);
        // A start failure is rethrown after logging, so the app keeps running and no deletion is
        // scheduled.
        throw;
      }

      // The running setup executable cannot be deleted by this process, which exits next, so a
      // separate process waits for setup and then deletes it.
      ScheduleSetupFileDeletion(setupProcess.Id);

      Log("shutting down application");
      Shutdown(Result.Success);
    }

    private static void ScheduleSetupFileDeletion(int setupProcessId)
    {
      // PowerShell waits for the setup process id, then removes the file. Single quotes in the
      // path are doubled for the single-quoted literal, e.g. a'b becomes a''b. A failure here only
      // logs, and DeleteSetupFile can remove the file later.
      Log("scheduling setup file deletion");

      try
      {
        Process.Start(new ProcessStartInfo()
        {
          FileName = "powershell.exe",
          Arguments = $"\"Wait-Process -Id {setupProcessId}; Remove-Item -Path '{SetupFile.Replace("'", "''")}'\"",
          CreateNoWindow = true,
        });
      }
      catch (Exception ex)
      {
        Log(ex);
      }
    }

    public static void DeleteSetupFile()
    {
      // Nothing to do when no setup file exists. Delete errors are logged, not thrown.
      if (!File.Exists(SetupFile)) return;

      Log("deleting setup file");

      try
      {
        File.Delete(SetupFile);
      }
      catch (Exception ex)
      {
        Log(ex);
      }
    }

    #endregion

    #region Exit

    /// <summary>
    /// A single source for the app's lifetime; once canceled at exit, the token stays canceled.
    /// </summary>
    private static readonly CancellationTokenSource _canceler = new CancellationTokenSource();

    /// <summary>
    /// The messages are built by Func at exit time, so they use the UI culture current then. The
    /// informational entry carries no code, and error entries append the numeric code.
    /// </summary>
    private static readonly Dictionary<Result, Tuple<MessageBoxImage, Func<string>>> _messageForResult = new ()
    {
      [Result.AppAlreadyRunning] = Tuple.Create(MessageBoxImage.Information, MakeInfMsgGenerator(Result.AppAlreadyRunning)),
      [Result.GetWebsignConfigFailed] = Tuple.Create(MessageBoxImage.Error, MakeErrMsgGenerator(Result.GetWebsignConfigFailed)),
      [Result.CheckAppVersionFailed] = Tuple.Create(MessageBoxImage.Error, MakeErrMsgGenerator(Result.CheckAppVersionFailed)),
      [Result.CertificateUnavailable] = Tuple.Create(MessageBoxImage.Error, MakeErrMsgGenerator(Result.CertificateUnavailable)),
      [Result.InternalError] = Tuple.Create(MessageBoxImage.Error, MakeErrMsgGenerator(Result.InternalError)),
    };
    private static Func<string> MakeInfMsgGenerator(Result result) => () => GetMessage(result);
    /// <summary>
    /// For InternalError, this gives the resource message, a blank line, then the AppErrorCode
    /// label followed by ": 255".
    /// </summary>
    private static Func<string> MakeErrMsgGenerator(Result result) => () => $"{GetMessage(result)}{Environment.NewLine}{Environment.NewLine}{Frontend.Properties.Resources.AppErrorCode}: {(int)result}";

    /// <summary>
    /// The resource property name comes from the enum name, e.g. CertificateUnavailable looks up
    /// AppResultCertificateUnavailable, so each mapped Result needs a matching resource.
    /// </summary>
    private static string GetMessage(Result result) => (string)typeof(Frontend.Properties.Resources).GetProperty($"AppResult{result}", BindingFlags.Public | BindingFlags.Static).GetValue(null);

    private static void CancelAllWork()
    {
      try
      {
        // Exceptions thrown by registered callbacks surface here as an AggregateException and are
        // logged, so exit continues.
        _canceler.Cancel();
      }
      catch(Exception ex)
      {
        Log(ex);
      }
    }

    #endregion

    #region Events

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      Log($"args: \"{string.Join(" ", e.Args)}\"");

      Log($"user agent: \"{UserAgent}\"");
      Log($"machine id: \"{MachineId}\"");

      // Settings must load before PrepareCulture, which reads and saves them.
      PrepareSettings();
      PrepareCulture();

      TaskbarIcon.Prepare();
      TaskbarIcon.Show();

      // The backend starts off the UI thread; its result is marshaled back to the Dispatcher
      // before the UI is touched.
      new Thread(() =>
      {
        Result result = (Result)StartBackend();
        Dispatcher.InvokeAsync(() => StartupContinuation(result), System.Windows.Threading.DispatcherPriority.Normal);
      }).Start();
    }

    private static void PrepareSettings()
    {
      Settings = Settings.Load();
    }

    private void StartupContinuation(Result result)
    {
      // A failing result becomes the exit code, and Application_Exit shows the matching message.
      if (result != Result.Success)
      {
        Shutdown((int)result);
        return;
      }

      TaskbarIcon.AnnounceAppReady();
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
      Result result = (Result)e.ApplicationExitCode;
      Log($"exit code: {((int)result)} ({result})");

      TaskbarIcon.Hide();
      CancelAllWork();

      // StopBackend runs on its own thread while the exit message box is shown.
      new Thread(() => StopBackend()).Start();

      ShowMessage(result);
    }

    private static void ShowMessage(Result result)
    {
      if (_messageForResult.TryGetValue(result, out Tuple<MessageBoxImage, Func<string>> message))
      {
        MessageBox.Show(message.Item2(), Product, MessageBoxButton.OK, message.Item1);
      }
    }

    #endregion
  }

  /// <summary>
  /// Immutable update descriptor; in the code shown it is only created by the VersionStatus
  /// conversion, with an absolute SetupUri.
  /// </summary>
  public struct UpdateData
  {
    public UpdateNecessity Necessity { get; }
    public Uri SetupUri { get; }

    public UpdateData(UpdateNecessity necessity, Uri setupUri)
    {
      Necessity = necessity;
      SetupUri = setupUri;
    }
  }
}
