using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Frontend.ExtensionMethods;

public static class ObjectExtensions {
  /// <summary>Print the names and values of all properties of an object</summary>
  /// <param name="obj">Object whose properties will be printed</param>
  /// <returns>The properties of the object, separated by newlines</returns>
  public static string PrintProperties(this object obj) {
    // Output starts with a newline, so every property, including the first, sits on its own line.
    var result = new StringBuilder();

    // Find all properties of the object
    foreach(PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
      // Exclude properties marked with NoPrintAttribute from the output
      if(Attribute.IsDefined(property, typeof(NoPrintAttribute)))
        continue;

      // Format the property using the toString content and append it to the resulting string
      object? propertyValue = (property.GetValue(obj) ?? "[null]");
      string value;
      if(propertyValue is Array elements) {
        // Arrays are joined inside one pair of quotes, e.g. {1, 2} prints as "1", "2".
        value = string.Join("\", \"", elements.Cast<object>());
      }
      else {
        // Null values were replaced by the text [null] above, so this call never sees null.
        value = propertyValue.ToString();
      }
      result.AppendLine().Append(property.Name).Append(": \"").Append(value).Append('"');
    }

    return result.ToString();
  }

  /// <summary>Appends a relative path to a URI</summary>
  /// <param name="uri">URI that the relative path will be appended to</param>
  /// <param name="path">Relative path that will be appended</param>
  /// <returns>A new URI that equals the base URI with the relative path appended</returns>
  public static Uri AppendPath(this Uri uri, string path) {
    // Slashes are trimmed on both sides so exactly one separates the parts, e.g. "a/" and "/b"
    // give "a/b".
    return new Uri(uri.OriginalString.TrimEnd('/') + "/" + path.TrimStart('/'));
  }

  /// <summary>
  /// Lets RSA parameters be split as var (exponent, modulus) = parameters.
  /// </summary>
  public static void Deconstruct(this System.Security.Cryptography.RSAParameters rsaParam, out byte[] exponent, out byte[] modulus) {
    exponent = rsaParam.Exponent;
    modulus = rsaParam.Modulus;
  }
}
