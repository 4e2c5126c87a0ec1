/*
 * Turn the login view's two enum states into localized resource text for binding; any value
 * without a listed case, such as LoginResult.Success, shows as an empty string.
 */
using System.Windows.Markup;

namespace Frontend {
    public class SignInButtonTextToStringConverter : OneWayTypeCheckedValueConverter<SignInButtonText, object> {
        protected override object TypeCheckedConvert(SignInButtonText input, object param, System.Globalization.CultureInfo culture) => input switch {
            SignInButtonText.SignIn => Properties.Resources.LoginButtonSignIn,
            SignInButtonText.PleaseWait => Properties.Resources.LoginButtonPleaseWait,
            _ => string.Empty
        };
    }

    public class LoginResultToStringConverter : OneWayTypeCheckedValueConverter<LoginResult, object> {
        /// <summary>
        /// Only failures produce a message, so a successful result clears the text.
        /// </summary>
        protected override object TypeCheckedConvert(LoginResult input, object param, System.Globalization.CultureInfo culture) => input switch {
            LoginResult.TechnicalError => Properties.Resources.LoginFailureTechnicalError,
            LoginResult.InvalidCredentials => Properties.Resources.LoginFailureInvalidCredentials,
            _ => string.Empty
        };
    }
}
