using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLRONIX.Tests
{
    /// <summary>
    /// Plays Revit's part for the tests: one stand-in application per test run, started through
    /// App.OnStartup on a fresh data folder (LocalApplicationData and ApplicationData point into the temp folder).
    /// </summary>
    internal static class TestHost
    {
        public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "solronix-tests-" + Guid.NewGuid().ToString("N"));

        private static UIApplication _uiApp;
        private static UIControlledApplication _uiControlledApp;
        public static Exception StartupFailure { get; private set; }
        private static readonly StringWriter Printed = new StringWriter();

        static TestHost()
        {
            // GetFolderPath answers only with folders that exist
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "local")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "roaming")).FullName);
            Console.SetOut(Printed);
        }

        /// <summary>What the stand-in printed since the last call (task dialogs print themselves), then forgets it.</summary>
        public static string TakePrinted()
        {
            string text = Printed.ToString();
            Printed.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>Starts the add-in once, as Revit does; WPF is missing here, so the ribbon part of OnStartup stops with its error.</summary>
        public static UIApplication Start()
        {
            if (_uiApp != null) return _uiApp;
            _uiApp = new UIApplication(new Application("2025", LanguageType.English_USA, "tester@example.com"));
            _uiControlledApp = new UIControlledApplication(_uiApp);
            try
            {
                new App().OnStartup(_uiControlledApp);
            }
            catch (Exception ex)
            {
                StartupFailure = ex;
            }
            return _uiApp;
        }

        /// <summary>Writes the model to a temp file and opens it as the active document.</summary>
        public static UIDocument Open(string modelJson)
        {
            var uiApp = Start();
            string path = Path.Combine(DataRoot, "model-" + Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(DataRoot);
            File.WriteAllText(path, modelJson);
            return uiApp.OpenAndActivateDocument(path);
        }

        /// <summary>Runs an external command as Revit does when its button is clicked.</summary>
        public static Result Run(IExternalCommand command, out string message)
        {
            message = "";
            return command.Execute(new ExternalCommandData(Start()), ref message, new Autodesk.Revit.DB.ElementSet());
        }
    }
}
