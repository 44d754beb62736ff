// Stand-in for Revit (RevitAPI): the application services and the database events the add-in subscribes.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA = 0, German,
    }

    public class Application
    {
        /// <summary>Vom Host (Beispiel, Tests) erzeugt: Version, Sprache und angemeldeter Benutzer.</summary>
        public Application(string versionNumber, LanguageType language, string loginUserId)
        {
            VersionNumber = versionNumber;
            SubVersionNumber = versionNumber + ".0";
            Language = language;
            LoginUserId = loginUserId;
            Username = loginUserId;
        }

        public string VersionNumber { get; }
        public string SubVersionNumber { get; }
        public LanguageType Language { get; }
        public string LoginUserId { get; }
        public string Username { get; }
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Read(SharedParametersFilename);

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>Öffnet ein Modell im JSON-Format des Stand-ins (Ersatz für .rvt).</summary>
        public Document OpenDocumentFile(string modelPathName)
        {
            var doc = ModelFile.Load(this, modelPathName);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc, RevitAPIEventStatus.Succeeded));
            return doc;
        }

        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());

        public void CloseDocument(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
        }
    }

    /// <summary>Die Anwendung, wie sie IExternalApplication beim Start sieht.</summary>
    public class ControlledApplication
    {
        private readonly Application _application;
        public ControlledApplication(Application application) { _application = application; }

        public string VersionNumber => _application.VersionNumber;
        public LanguageType Language => _application.Language;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized
        {
            add => _application.ApplicationInitialized += value;
            remove => _application.ApplicationInitialized -= value;
        }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add => _application.DocumentOpened += value;
            remove => _application.DocumentOpened -= value;
        }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add => _application.DocumentClosing += value;
            remove => _application.DocumentClosing -= value;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Succeeded = 0 }

    public class RevitAPIEventArgs : EventArgs { }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        public DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status) { Document = document; Status = status; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
