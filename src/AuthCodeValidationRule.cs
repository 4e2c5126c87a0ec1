/*
 * Validates auth code text: empty text passes and anything shorter than four characters fails with
 * the length message. Text containing any character outside ASCII 0–9 fails with the content
 * message. Non-string values throw.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Frontend.Properties;


namespace Frontend
{
  public class AuthCodeValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      if (!(value is string authCode)) throw new ArgumentException($"value has unexpected type \"{value.GetType()}\"");

      // Empty input is accepted so that an untouched field shows no error.
      if (authCode.Length == 0) return new ValidationResult(true, null);
      if (authCode.Length < 4) return new ValidationResult(false, Resources.AuthCodeValidationRuleLength);
      if (!authCode.All(c => '0' <= c && c <= '9')) return new ValidationResult(false, Resources.AuthCodeValidationRuleContent);

      return new ValidationResult(true, null);
    }
  }
}
