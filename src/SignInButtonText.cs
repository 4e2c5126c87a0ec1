/*
 * Two sign-in button text states; SignIn is zero, so the default.
 */
namespace Frontend;

public enum SignInButtonText {
  SignIn, PleaseWait
}
