/*
 * Turns an UpdateStage into the localized Downloading or Launching caption for the progress
 * screen's heading. Any other stage yields an empty string, and converting back throws
 * NotSupportedException.
 */
using System.Globalization;
using System.Windows;

namespace Frontend
{
    public class UpdateStageToStringConverter : OneWayTypeCheckedValueConverter<UpdateStage, object>
    {
        /// <inheritdoc/>
        protected override object TypeCheckedConvert(UpdateStage input, object param, CultureInfo culture)
        {
            return input switch
            {
                UpdateStage.Downloading => Properties.Resources.UpdateDownloading,
                UpdateStage.Launching => Properties.Resources.UpdateLaunching,
                _ => string.Empty,
            };
        }
    }
}
