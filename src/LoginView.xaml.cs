/*
 * Collects a username and password, authenticates them through OAuth2Client and hands the
 * resulting JWT to its worker host as output. PrepareForWork must run first, since it builds the
 * controls and hooks Loaded, which fills in the remembered username. Enter in either box or the
 * button runs Authenticate, which reports start and finish to the host. LoginResult and
 * SignInButtonText are bindable properties that the converters turn into localized text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Frontend {
    using static App;

    public partial class LoginView : WorkerUserControl<object, string> {
        LoginResult _loginResult;
        /// <summary>
        /// Setters raise change notification only when the value actually changes.
        /// </summary>
        public LoginResult LoginResult {
            get => _loginResult;
            private set {
                if (_loginResult != value) {
                    _loginResult = value;
                    OnPropertyChanged();
                }
            }
        }

        SignInButtonText _signInButtonText;
        public SignInButtonText SignInButtonText {
            get => _signInButtonText;
            private set {
                if (_signInButtonText != value) {
                    _signInButtonText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The values stay the same, but raising the notifications again makes bindings convert
        /// them into the new culture's text.
        /// </summary>
        protected override void App_UICultureChanged(object? sender, EventArgs e) {
            Log();

            OnPropertyChanged(nameof(LoginResult));
            OnPropertyChanged(nameof(SignInButtonText));
        }

        /// <summary>
        /// Stays empty unless authentication succeeds, so a failed or abandoned login yields an
        /// empty string.
        /// </summary>
        string _authToken = string.Empty;
        public override string GetOutput() => _authToken;


        public override void PrepareForWork() {
            Log();

            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            Log();

            usernameBox.Text = App.Settings.RememberedUsername;
            // With a remembered username, focus goes straight to the password box.
            if (string.IsNullOrEmpty(usernameBox.Text))
                usernameBox.Focus();
            else
                passwordBox.Focus();
        }

        private void UsernameBox_TextChanged(object sender, TextChangedEventArgs e) {
            labelUsernameRequired.Visibility = string.IsNullOrEmpty(((TextBox)sender).Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) {
            labelPasswordRequired.Visibility = string.IsNullOrEmpty(((PasswordBox)sender).Password) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        private async void UsernameBox_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                await Authenticate();
            }
        }

        private async void PasswordBox_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                await Authenticate();
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e) {
            await Authenticate();
        }

        private async Task Authenticate() {
            // Invalid input shows the required labels and returns before the host is told that
            // work started.
            if (!CheckCredentials())
                return;

            OnWorkStarting();
            SignInButtonText = SignInButtonText.PleaseWait;
            var result = await new OAuth2Client().Authenticate(usernameBox.Text, passwordBox.Password);
            LoginResult = result.Result;
            // On success the button keeps its please-wait text; only failure restores Sign In so
            // the user can try again.
            if (LoginResult == LoginResult.Success) {
                _authToken = result.JWTToken;
                RememberUsername();
            }
            else {
                SignInButtonText = SignInButtonText.SignIn;
            }
            // Reached after both success and failure results.
            OnWorkFinished();
        }

        private bool CheckCredentials() {
            var areGood = true;

            // Both fields are checked without stopping at the first, so both labels can appear
            // together.
            if (string.IsNullOrEmpty(usernameBox.Text)) {
                labelUsernameRequired.Visibility = System.Windows.Visibility.Visible;
                areGood = false;
            }

            if (string.IsNullOrEmpty(passwordBox.Password)) {
                labelPasswordRequired.Visibility = System.Windows.Visibility.Visible;
                areGood = false;
            }

            return areGood;
        }

        private void RememberUsername() {
            // Settings are saved only when the name differs from the stored one.
            if (App.Settings.RememberedUsername != usernameBox.Text) {
                Log("remembering username");
                App.Settings.RememberedUsername = usernameBox.Text;
                App.Settings.Save();
            }
        }
    }
}
