using App.FamilyAnalysis;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalroLix.FamilyManager.Services;
using RalroLix.Tests.FamilyManager;

namespace RalroLix.Tests.FamilyManager.Health
{
    /// <summary>A project in the stand-in with loaded families (types, type parameters, placed instances) and a scanned library.</summary>
    public class ProjectModel
    {
        public UIApplication App { get; }
        public Document Doc => App.ActiveUIDocument.Document;

        public ProjectModel()
        {
            var application = new Application();
            App = new UIApplication(new Document(application) { Title = "Tower A", PathName = "/projects/Tower A.rvt" });
        }

        public static Category Cat(string name) => name switch
        {
            "Doors" => new Category(BuiltInCategory.OST_Doors, "Doors"),
            "Furniture" => new Category(BuiltInCategory.OST_Furniture, "Furniture"),
            _ => new Category(BuiltInCategory.OST_LightingFixtures, name)
        };

        /// <summary>A loaded family with one symbol per type (each with the given Length parameters), and instances placed per type.</summary>
        public Family Family(string name, string category, string[] types, string[] parameters = null, int placedPerType = 0)
        {
            var family = Doc.AddElement(new Family { Name = name, FamilyCategory = Cat(category) });
            foreach (var typeName in types)
            {
                var symbol = Doc.AddElement(new FamilySymbol { Name = typeName, Family = family, IsActive = true });
                foreach (var p in parameters ?? new string[0])
                    symbol.AddParameter(p, StorageType.Double, 1.0).Definition.TypeId = SpecTypeId.Length;
                for (int i = 0; i < placedPerType; i++)
                    Doc.Create.NewFamilyInstance(new XYZ(i, 0, 0), symbol, StructuralType.NonStructural);
            }
            return family;
        }

        /// <summary>Writes the library's .rfa files, registers what Revit would read from each, and scans the folder into the catalogue.</summary>
        public static string ScanLibrary(FamilyRepository repo, FamilyDatabase db, params (string file, string category, string version, (string type, string width)[] types)[] files)
            => ScanLibrary(repo, db, null, files);

        public static string ScanLibrary(FamilyRepository repo, FamilyDatabase db, Application application, params (string file, string category, string version, (string type, string width)[] types)[] files)
        {
            var folder = db.NewFolder("office");
            foreach (var f in files)
            {
                var path = RfaWriter.Write(Path.Combine(folder, f.file + ".rfa"), f.category, f.version, RfaWriter.Types(f.types));
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
                if (application != null)
                    application.FamilyFiles[path] = new FamilyFileContent { Category = Cat(f.category), TypeNames = f.types.Select(t => t.type).ToList() };
            }
            var library = RfaWriter.Library("Office", folder);
            repo.InsertLibraryItem(library);
            new LibraryScanner(repo).ScanLibrary(library);
            // The writer's files carry no parameter kinds: the catalogue gets them as a real file's would give them.
            foreach (var family in repo.GetAllFamilies())
            {
                var parameters = repo.GetFamilyParameters(family.FamilyId);
                parameters.ForEach(p => p.ParameterType = "Length");
                repo.SaveFamilyParameters(family.FamilyId, parameters);
            }
            return folder;
        }
    }
}
