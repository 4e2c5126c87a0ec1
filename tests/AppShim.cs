/*
 * Test-side stand-ins for the WPF parts that the linked src/ files touch: WPF cannot run on Linux.
 * App's own members (Log, HttpClient, CheckVersion, ...) come from src/App.Common.cs; only its
 * Application base, the message box, the tray icon and the two dialogs are replaced here. The login
 * dialog signs in with the project's own OAuth2Client, using the credentials the test sets.
 */
using System;
using System.Threading.Tasks;

namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
        public void Shutdown(int exitCode) { }
    }

    public class StartupEventArgs : EventArgs { public string[] Args { get; } = Array.Empty<string>(); }
    public class ExitEventArgs : EventArgs { public int ApplicationExitCode { get; set; } }
    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { Information, Error }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage image) { }
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Normal }

    public class Dispatcher
    {
        public Task InvokeAsync(Action action, DispatcherPriority priority) => Task.Run(action);
    }
}

namespace Frontend
{
    public partial class App : System.Windows.Application { }

    public static class TaskbarIcon
    {
        public static void Prepare() { }
        public static void Show() { }
        public static void Hide() { }
        public static void AnnounceAppReady() { }
        public static void RefreshMenuText() { }
    }

    public static class LoginWindow
    {
        public static string User = "user";
        public static string Password = "password";
        public static int Calls;

        public static string GetAuthToken()
        {
            Calls++;
            return new OAuth2Client().Authenticate(User, Password).GetAwaiter().GetResult().JWTToken ?? string.Empty;
        }
    }

    public static class AuthCodeWindow
    {
        public static string Code = "123456";
        public static string LastCorrectAuthCode { get; set; }
        public static string GetAuthCode() => Code;
    }
}
