// The example host: it does Revit's part of loading the add-in and no more. It builds a small model
// in a stand-in Document, starts the add-in (WallJoinApp.OnStartup) on a stand-in
// UIControlledApplication, prints the ribbon the add-in built and whether each button's command
// class exists in the add-in, runs the command class named on the command line (if any) through
// IExternalCommand.Execute, and shuts the add-in down.
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var doc = new Document { Title = "Example" };
var level = Level.Create(doc, 0.0);
level.Name = "Level 1";
doc.AddElement(new WallType { Name = "Generic - 200mm", Width = 200 / 304.8 });
var corners = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 15, 0), new XYZ(0, 15, 0) };
for (int i = 0; i < 4; i++)
    Wall.Create(doc, Line.CreateBound(corners[i], corners[(i + 1) % 4]), level.Id, false);
var plan = doc.AddElement(new ViewPlan { Name = "Level 1", GenLevel = level });
doc.ActiveView = plan;
var uiApp = new UIApplication(doc);
ExternalEvent.HostApplication = uiApp;

var app = new UIControlledApplication();
var addIn = new RalroLix.WallJoinApp();
Console.WriteLine($"OnStartup: {addIn.OnStartup(app)}");

Assembly addInAssembly = typeof(RalroLix.WallJoinApp).Assembly;
foreach (string tab in app.Tabs)
{
    var panels = app.GetRibbonPanels(tab);
    if (panels.Count == 0) continue;
    Console.WriteLine($"Tab: {tab}");
    foreach (RibbonPanel panel in panels)
    {
        Console.WriteLine($"  Panel: {panel.Name}");
        foreach (PushButton button in panel.GetItems().OfType<PushButton>())
        {
            Type type = addInAssembly.GetType(button.ClassName);
            string state = type == null ? "not in the add-in"
                : typeof(IExternalCommand).IsAssignableFrom(type) ? "command" : "not a command";
            Console.WriteLine($"    {button.ItemText.Replace('\n', ' ')} -> {button.ClassName} ({state})");
        }
    }
}

if (args.Length > 0)
{
    Type commandType = addInAssembly.GetType(args[0]);
    if (commandType == null || !typeof(IExternalCommand).IsAssignableFrom(commandType))
    {
        Console.WriteLine($"{args[0]}: no such command in the add-in");
    }
    else
    {
        string message = null;
        var command = (IExternalCommand)Activator.CreateInstance(commandType);
        try
        {
            Console.WriteLine($"{args[0]}: {command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet())} {message}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{args[0]}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}

Console.WriteLine($"OnShutdown: {addIn.OnShutdown(app)}");
