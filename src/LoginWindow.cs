/*
 * Runs the startup checks and then hosts the login and update views. PrepareForWork fetches the
 * websign config unless one is already loaded, then checks the app version, blocking on both.
 * After that it places a LoginView in the center and, when an update is offered, an update view at
 * the bottom. Child views report through View_WorkStarting and View_WorkFinished, which dispatch
 * on the sender's type to the login or update handlers. A login that returns a non-empty token
 * stores it and closes the window, and GetOutput returns that token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Frontend
{
    public partial class LoginWindow : WorkerWindow<object, string>
    {
        /// <summary>
        /// Stays empty unless LoginSucceeded stores a non-empty token, so an empty output means no
        /// login happened.
        /// </summary>
        private string _authToken = string.Empty;
        /// <summary>
        /// Null when the version check offered no update; otherwise it drives view choice,
        /// enablement and the panel's look and colour.
        /// </summary>
        private UpdateData? _updateData;
        private UserControl _centerContent = null;
        private UserControl _bottomContent = null;

        public static string GetAuthToken()
        {
            App.Log();

            return ShowAndWait<LoginWindow>(null);
        }

        public UserControl CenterContent
        {
            get => _centerContent;
            private set
            {
                // Only a different control replaces the old one, and the old one is disposed
                // first. Assigning the same instance again neither disposes it nor raises a change
                // notification.
                if (_centerContent != value)
                {
                    (_centerContent as IDisposable)?.Dispose();
                    _centerContent = value;
                    OnPropertyChanged();
                }
            }
        }

        public UserControl BottomContent
        {
            get => _bottomContent;
            private set
            {
                // Same rule as CenterContent: the replaced control is disposed before the new one
                // is stored and announced.
                if (_bottomContent != value)
                {
                    (_bottomContent as IDisposable)?.Dispose();
                    _bottomContent = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The setters only dispose controls they replace, so whatever is still held is disposed
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                (_centerContent as IDisposable)?.Dispose();
                (_bottomContent as IDisposable)?.Dispose();
            }

            base.Dispose(disposing);
        }

        public override string GetOutput() => _authToken;

        /// <summary>
        /// The config and version data must exist before SetInitialContent reads _updateData. A
        /// failure in either step shuts the app down and rethrows, so the content is never set.
        /// </summary>
        public override void PrepareForWork()
        {
            App.Log();

            GetWebsignConfig();
            CheckAppVersion();
            SetInitialContent();

            InitializeComponent();
        }

        private static void GetWebsignConfig()
        {
            // An already loaded config is reused instead of being fetched again.
            if (App.WebsignConfig != null)
            {
                App.Log("using existing websign config");

                return;
            }

            try
            {
                // Runs the fetch on the thread pool and blocks until it completes; a token already
                // cancelled makes GetResult throw, which the catch treats like any other failure.
                App.WebsignConfig = Task.Run(() => WebsignConfig.Get(App.WebsignRootUriString), App.CancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                App.Log(e);

                // Shutdown is requested with a specific result code, and the exception is still
                // rethrown so PrepareForWork stops here.
                App.Shutdown(App.Result.GetWebsignConfigFailed);

                throw;
            }
        }

        private void CheckAppVersion()
        {
            try
            {
                // Same blocking pattern as the config fetch; a null result means no update is
                // offered.
                _updateData = Task.Run(() => App.CheckVersion(), App.CancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                App.Log(e);
                App.Shutdown(App.Result.CheckAppVersionFailed);

                throw;
            }
        }

        private void SetInitialContent()
        {
            this.SetView<LoginView, object, string>(nameof(CenterContent), null);
            // Any update that is not optional disables the login view, so only the update view
            // stays usable. An optional update leaves login enabled.
            if (_updateData.HasValue)
            {
                if (_updateData.Value.Necessity != UpdateNecessity.Optional)
                {
                    CenterContent.IsEnabled = false;
                }

                this.SetView<UpdateAvailableView, UpdateNecessity, object>(nameof(BottomContent), _updateData.Value.Necessity);
            }
        }

        public Visibility UpdatePanelVisibility => _updateData.HasValue ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// With no update data, GetValueOrDefault avoids an exception; the panel is collapsed then
        /// anyway.
        /// </summary>
        public System.Windows.Media.Brush UpdatePanelBackground => (System.Windows.Media.Brush)Application.Current.Resources[_updateData.GetValueOrDefault().Necessity == UpdateNecessity.Optional ? "colorLightYellow" : "colorLightRed"];

        /// <summary>
        /// Dispatches on the concrete type of the child view that raised the event; any other
        /// sender throws.
        /// </summary>
        protected override void View_WorkStarting(object sender, EventArgs e)
        {
            switch (sender)
            {
                case LoginView _:
                    LoginStarting();
                    return;

                case UpdateAvailableView _:
                    UpdateRequested();
                    return;
                default:
                    throw new ArgumentException($"sender has unexpected type \"{sender.GetType()}\"");
            }
        }

        /// <summary>
        /// When an UpdateInProgressView finishes, its output is treated as an UpdateFailure.
        /// </summary>
        protected override void View_WorkFinished(object sender, EventArgs e)
        {
            switch (sender)
            {
                case LoginView loginView:
                    LoginFinished(loginView.GetOutput());
                    return;
                case UpdateInProgressView updateView:
                    UpdateFailed(updateView.GetOutput());
                    return;
                default:
                    throw new ArgumentException($"sender has unexpected type \"{sender.GetType()}\"");
            }
        }

        /// <summary>
        /// Locks both panels and shows the busy overlay while login runs; LoginFailed undoes this.
        /// The null checks cover the bottom panel, which is empty when no update exists.
        /// </summary>
        private void LoginStarting()
        {
            App.Log();

            if (BottomContent != null)
            {
                BottomContent.IsEnabled = false;
            }

            if (CenterContent != null)
            {
                CenterContent.IsEnabled = false;
            }

            busyOverlay.Visibility = Visibility.Visible;
        }

        private void LoginFinished(string authToken)
        {
            // A null or empty token counts as a failed login.
            if (String.IsNullOrEmpty(authToken))
            {
                LoginFailed();
            }
            else
            {
                LoginSucceeded(authToken);
            }
        }

        private void LoginFailed()
        {
            App.Log();

            busyOverlay.Visibility = Visibility.Collapsed;

            if (CenterContent != null)
            {
                CenterContent.IsEnabled = true;
            }

            if (BottomContent != null)
            {
                BottomContent.IsEnabled = true;
            }
        }

        private void LoginSucceeded(string authToken)
        {
            App.Log();

            _authToken = authToken;

            // The window closes with _authToken set, which GetOutput then returns.
            Close();
        }

        private void UpdateRequested()
        {
            App.Log();

            UpdateStarting();
            // Value is present here because an UpdateAvailableView is only created when
            // _updateData has a value.
            this.SetView<UpdateInProgressView, Uri, UpdateFailure>(nameof(BottomContent), _updateData.Value.SetupUri);
        }

        private void UpdateStarting()
        {
            App.Log();

            if (CenterContent != null)
            {
                CenterContent.IsEnabled = false;
            }
        }

        private void UpdateFailed(UpdateFailure updateFailure)
        {
            App.Log();

            // After cancellation the failure is only logged and the views stay as they are.
            if (!App.CancellationToken.IsCancellationRequested)
            {
                // Login is re-enabled only for an optional update; a required one keeps login
                // blocked while the bottom panel shows the failure with the setup URI.
                if (_updateData.Value.Necessity == UpdateNecessity.Optional && CenterContent != null)
                {
                    CenterContent.IsEnabled = true;
                }

                this.SetView<UpdateFailedView, UpdateFailedInput, object>(nameof(BottomContent), new UpdateFailedInput(updateFailure, _updateData.Value.SetupUri));
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            App.OpenExternalResource(e.Uri);
        }
    }
}
