// Stand-in for Revit (RevitAPIUI): the UI application, documents, selection, dialogs, external events and the ribbon.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.Document.ActiveView;
    }

    public class UIApplication
    {
        /// <summary>Die laufende Sitzung (für RibbonItemEventArgs.Application).</summary>
        internal static UIApplication Running { get; private set; }

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            Running = this;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;

        /// <summary>Öffnet ein Modell und macht es zum aktiven Dokument; seine aktive Ansicht wird aktiviert.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Application.OpenDocumentFile(fileName);
            ActiveUIDocument = new UIDocument(doc);
            RaiseViewActivated(doc.ActiveView);
            return ActiveUIDocument;
        }

        internal void RaiseViewActivated(View current) =>
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(current.Document, current));

        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
        public void RaiseApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(UIApplication uiApplication)
        {
            _uiApplication = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => _uiApplication.ViewActivated += value; remove => _uiApplication.ViewActivated -= value; }
        public event EventHandler<IdlingEventArgs> Idling { add => _uiApplication.Idling += value; remove => _uiApplication.Idling -= value; }
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing { add => _uiApplication.ApplicationClosing += value; remove => _uiApplication.ApplicationClosing -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab name is already in use.");
            _tabs[tabName] = new List<RibbonPanel>();
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = tabName });
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
            if (panels.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel name is already in use.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                var previous = Document.ActiveView;
                SetActiveView(Document, value);
                if (previous != value) UIApplication.Running?.RaiseViewActivated(value);
            }
        }

        private static void SetActiveView(Document doc, View view)
        {
            if (doc.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot change the active view while a transaction is open.");
            doc.ActiveView = view;
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, CommandLink1 = 1001 }

    [Flags]
    public enum TaskDialogCommonButtons { Ok = 1, Yes = 2, No = 4, Cancel = 8 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001 }

    public enum TaskDialogIcon { TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation }

    /// <summary>Schreibt sich auf die Konsole und antwortet aus der Warteschlange <see cref="Answers"/>, sonst mit Cancel.</summary>
    public class TaskDialog
    {
        private readonly List<string> _links = new List<string>();

        /// <summary>Antworten, die der Host oder ein Test vorgibt.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, "");
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => _links.Add($"[{id}] {mainContent}");

        public TaskDialogResult Show()
        {
            string text = $"TaskDialog '{Title}': {MainInstruction}" + (string.IsNullOrEmpty(MainContent) ? "" : $" | {MainContent}")
                + (_links.Count > 0 ? " | " + string.Join(" ", _links) : "") + (string.IsNullOrEmpty(FooterText) ? "" : $" | {FooterText}");
            var answer = Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Cancel;
            Console.WriteLine($"{text} -> {answer}");
            return answer;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise ruft den Handler mit der laufenden UIApplication auf, wie Revit es im Leerlauf tut.</summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public void Raise() => _handler.Execute(UIApplication.Running);
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; } = "";
        public string LongDescription { get; set; } = "";
    }

    public abstract class ButtonData : RibbonItemData
    {
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }

    public class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text) { }
    }

    public abstract class RibbonItem
    {
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
    }

    public class SplitButton : RibbonItem
    {
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
        public PushButton AddPushButton(PushButtonData data) => new PushButton();
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData switch
            {
                PushButtonData => new PushButton(),
                SplitButtonData => new SplitButton(),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported item data."),
            };
            return item;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB.Events;

    public class RibbonItemEventArgs : EventArgs
    {
        public UIApplication Application => UIApplication.Running;
    }

    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(Document document, View current) { Document = document; CurrentActiveView = current; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }

    public class IdlingEventArgs : RevitAPIEventArgs { }
    public class ApplicationClosingEventArgs : RevitAPIEventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>Auswahl des Dokuments; PickObject antwortet aus <see cref="Picks"/>, sonst wird abgebrochen.</summary>
    public class Selection
    {
        private readonly Document _document;
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<ElementId>> _ids = new();
        internal Selection(Document document) { _document = document; }

        /// <summary>Element-Ids, die der Host oder ein Test nacheinander "anklickt".</summary>
        public static Queue<ElementId> Picks { get; } = new Queue<ElementId>();

        /// <summary>Wie in Revit gehört die Auswahl zum Dokument, nicht zum UIDocument-Objekt.</summary>
        public ICollection<ElementId> GetElementIds() => _ids.GetValue(_document, d => new List<ElementId>()).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids.AddOrUpdate(_document, elementIds.ToList());

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            Console.WriteLine($"PickObject: {statusPrompt}");
            while (Picks.Count > 0)
            {
                var element = _document.GetElement(Picks.Dequeue());
                if (element != null && (selectionFilter == null || selectionFilter.AllowElement(element)))
                    return new Reference(element);
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }
    }
}

