/*
 * Picks the UI culture at startup from the saved setting, or from the thread's current UI culture
 * if none is saved. An unsupported choice is replaced by the first supported culture; the result
 * is persisted and applied to the calling thread. A real change raises UICultureChanged, which
 * refreshes the taskbar menu text.
 */
using System;
using System.Linq;
using System.Threading;


namespace Frontend
{
  partial class App
  {
    #region Culture

    public static event EventHandler UICultureChanged;

    private void PrepareCulture()
    {
      string cultureSel = Settings.SelectedCulture;
      string cultureTry = Thread.CurrentThread.CurrentUICulture.Name;

      Log($"settings culture: \"{cultureSel}\"");
      Log($"current culture: \"{cultureTry}\"");

      SetCulture(string.IsNullOrEmpty(cultureSel) ? cultureTry : cultureSel);

      // Subscribing after the first SetCulture means the startup culture change does not trigger a
      // menu refresh.
      UICultureChanged += App_UICultureChanged;
    }

    public static void SetCulture(string cultureName)
    {
      Log($"\"{cultureName}\"");

      NormalizeCulture(ref cultureName);
      SetSettingsCulture(cultureName);
      SetCurrentCulture(cultureName);
    }

    // Bypass unsupported cultures
    private static void NormalizeCulture(ref string cultureName)
    {
      if (!Settings.SupportedCultures.Contains(cultureName))
      {
        // Falls back to the first entry, so SupportedCultures must not be empty.
        cultureName = Settings.SupportedCultures[0];
        Log($"normalized to \"{cultureName}\"");
      }
    }

    private static void SetSettingsCulture(string cultureName)
    {
      // Settings are saved only when the value actually changes.
      if (Settings.SelectedCulture == cultureName) return;
      Settings.SelectedCulture = cultureName;
      Settings.Save();
      Log($"new settings culture: \"{Settings.SelectedCulture}\"");
    }

    private static void SetCurrentCulture(string cultureName)
    {
      // Only the calling thread's UI culture changes, and the event fires only when the name
      // differs.
      if (Thread.CurrentThread.CurrentUICulture.Name == cultureName) return;
      Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(cultureName);
      Log($"new current culture: \"{Thread.CurrentThread.CurrentUICulture.Name}\"");
      UICultureChanged?.Invoke(null, EventArgs.Empty);
    }

    private void App_UICultureChanged(object sender, EventArgs e)
    {
      TaskbarIcon.RefreshMenuText();
    }

    #endregion
  }
}
