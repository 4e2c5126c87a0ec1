/*
 * Lists four login outcomes; NotExecuted, being zero, is every unset field's value.
 */
namespace Frontend;

public enum LoginResult {
  NotExecuted, TechnicalError, InvalidCredentials, Success
}
