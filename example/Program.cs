// Plays Revit's part for SOLRONIX on the Revit stand-in: reads SOLRONIX.addin, starts the add-in, opens a model file,
// runs the named command classes as a ribbon click would, prints what they answer and saves the model.
// Usage: Example --model FILE [--select 201,202] [--answer Yes,Ok] [--pick 201] [--save OUT] [--revit 2025] COMMAND...
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

string model = null, save = null, version = "2025";
var selection = new List<ElementId>();
var commands = new List<string>();
List<ElementId> Ids(string list) => list.Split(',').Select(s => new ElementId(long.Parse(s))).ToList();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--model": model = args[++i]; break;
        case "--save": save = args[++i]; break;
        case "--revit": version = args[++i]; break;
        case "--select": selection.AddRange(Ids(args[++i])); break;
        case "--pick": Ids(args[++i]).ForEach(Selection.Picks.Enqueue); break;
        case "--answer": foreach (var a in args[++i].Split(',')) TaskDialog.Answers.Enqueue(Enum.Parse<TaskDialogResult>(a, true)); break;
        default: commands.Add(args[i]); break;
    }
}
if (model == null)
{
    Console.WriteLine("Usage: Example --model FILE [--select 201,202] [--answer Yes,Ok] [--pick 201] [--save OUT] [--revit 2025] COMMAND...");
    return 1;
}

// Revit: application, its UI side, and the add-ins named by the manifests
var app = new Autodesk.Revit.ApplicationServices.Application(version, LanguageType.English_USA, Environment.UserName);
var uiApp = new UIApplication(app);
var uiControlledApp = new UIControlledApplication(uiApp);

string addinFile = Path.Combine(AppContext.BaseDirectory, "SOLRONIX.addin");
var entry = XDocument.Load(addinFile).Root.Elements("AddIn").First(e => (string)e.Attribute("Type") == "Application");
string assemblyPath = Path.Combine(Path.GetDirectoryName(addinFile), (string)entry.Element("Assembly"));
string className = (string)entry.Element("FullClassName");
Console.WriteLine($"Revit {version}: loading {className} from {assemblyPath}");
Assembly addin = Assembly.LoadFrom(assemblyPath);
try
{
    var application = (IExternalApplication)Activator.CreateInstance(addin.GetType(className, true));
    Console.WriteLine($"OnStartup: {application.OnStartup(uiControlledApp)}");
}
catch (Exception ex)
{
    // Revit reports a failed add-in and goes on
    Console.WriteLine($"OnStartup of {className} stopped: {ex.GetType().Name}: {ex.Message.Trim()}");
}
Console.WriteLine("Data folder: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALMEVIK", "SOLRONIX"));
app.RaiseApplicationInitialized();

// open the model (raises ViewActivated) and select what the command line names
UIDocument uidoc = uiApp.OpenAndActivateDocument(Path.GetFullPath(model));
Console.WriteLine($"Opened {model}, active view '{uidoc.Document.ActiveView.Name}'");
if (selection.Count > 0)
    uidoc.Selection.SetElementIds(selection);

// the ribbon clicks: Revit creates the command class from the add-in assembly and calls Execute
foreach (string name in commands)
{
    Console.WriteLine($"> {name}");
    try
    {
        var command = (IExternalCommand)Activator.CreateInstance(addin.GetType(name, true));
        string message = "";
        Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        Console.WriteLine($"{name}: {result}" + (string.IsNullOrEmpty(message) ? "" : $" ({message})"));
    }
    catch (Exception ex)
    {
        var e = ex is TargetInvocationException t ? t.InnerException : ex;
        Console.WriteLine($"{name}: Failed, {e.GetType().Name}: {e.Message.Trim()}");
    }
    uiApp.RaiseIdling(); // Revit idles between clicks
}

if (save != null)
{
    uidoc.Document.SaveAs(Path.GetFullPath(save));
    Console.WriteLine($"Saved {save}");
}

// Revit closes the document and shuts down
app.CloseDocument(uidoc.Document);
uiApp.RaiseApplicationClosing();
return 0;
