/*
 * Static accessors for a new Resources instance and the app's shared Settings.
 */
using Frontend.Properties;


namespace Frontend
{
  internal static class ResourcesProvider
  {
    public static Resources GetResources() => new Resources();
  }

  internal static class SettingsProvider
  {
    public static Settings GetSettings() => App.Settings;
  }
}
