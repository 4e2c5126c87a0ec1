/*
 * Persists the user's chosen UI culture and remembered user name as XML in a per-user local
 * application data folder. Load reads the file if it exists and otherwise returns fresh defaults.
 * It also returns defaults, after logging the error, when the file cannot be deserialized. Save
 * creates the folder on demand and overwrites the file, logging instead of throwing on failure.
 * SupportedCultures is fixed in code and kept out of the XML.
 */
using Frontend.ExtensionMethods;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Frontend
{
    public class Settings
    {
        /// <summary>
        /// The folder is LocalApplicationData\App.Company\App.Product, so each Windows user gets a
        /// separate settings file.
        /// </summary>
        private static readonly string _dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App.Company, App.Product);
        private static readonly string _filePath = Path.Combine(_dirPath, "settings.xml");

        private static Settings MakeDefault() => new();

        [XmlIgnore]
        public string[] SupportedCultures { get; } = new[]
        {
            "en-US",
            "fr-FR",
            "ro-RO",
            "sq-AL",
        };

        public string SelectedCulture { get; set; } = string.Empty;

        [NoPrint]
        public string RememberedUsername { get; set; } = string.Empty;

        public override string ToString() => this.PrintProperties();

        public static Settings Load()
        {
            // A missing file is the normal first-run case, so it returns defaults without logging
            // anything.
            if (!File.Exists(_filePath))
            {
                return MakeDefault();
            }

            try
            {
                using var reader = new StreamReader(_filePath);
                Settings? loadedSettings = (Settings?)MakeSerializer().Deserialize(reader);
                App.Log($"loaded settings{loadedSettings}");
                return loadedSettings!;
            }
            catch (Exception e)
            {
                App.Log(e);
            }

            return MakeDefault();
        }

        public void Save()
        {
            try
            {
                // The folder may not exist on the first save; CreateDirectory does nothing when it
                // already exists.
                Directory.CreateDirectory(_dirPath);
                using var writer = new StreamWriter(_filePath);
                MakeSerializer().Serialize(writer, this);
            }
            catch (Exception e)
            {
                App.Log(e);
            }
        }

        private static XmlSerializer MakeSerializer() => new(typeof(Settings));
    }
}
