/*
 * Stores families through the repository, each backed by a small file on disk, for the comparison
 * and duplicate tests. The constructor resets the shared database and registers a single "Office"
 * library. Add writes the file, fills in defaults, saves the family with its types and parameters,
 * and returns it as read back. Standard builds the six-family set that most duplicate tests start
 * from.
 */
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;

namespace RalroLix.Tests.FamilyManager.Duplicates
{
    /// <summary>Families stored through the repository, each with a file on disk.</summary>
    public class DuplicateCatalogue
    {
        /// <summary>
        /// This repository comes from the fixture's Reset, so a new catalogue always starts from an
        /// empty database.
        /// </summary>
        public FamilyRepository Repo { get; }
        public LibraryItem Library { get; }

        public DuplicateCatalogue(FamilyDatabase db)
        {
            Repo = db.Reset();
            Library = RfaWriter.Library("Office", db.NewFolder("dup"));
            Repo.InsertLibraryItem(Library);
        }

        /// <param name="types">Type name, then its Width value.</param>
        public FamilyItem Add(string file, string name, string category, string hash, long size, int health = 50,
            int nested = 0, (string name, string width)[] types = null, List<FamilyParameterItem> parameters = null)
        {
            var path = Path.Combine(Library.Path, file);
            // The file's only content is the hash text, so families sharing a hash also have
            // byte-identical files.
            File.WriteAllText(path, hash);
            // The default is three types, each with a Width equal to its name.
            types ??= new[] { ("600", "600"), ("900", "900"), ("1200", "1200") };
            // The default is a single Width parameter, taken from the first type's Width.
            parameters ??= new List<FamilyParameterItem> { new FamilyParameterItem { ParameterName = "Width", ParameterType = "Length", Value = types[0].width } };
            var family = new FamilyItem
            {
                FamilyId = Guid.NewGuid().ToString("N"), LibraryId = Library.Id, FilePath = path, FileName = file,
                FamilyName = name, Category = category, RevitVersion = "2024", TypeCount = types.Length,
                ParameterCount = parameters.Count, NestedFamilyCount = nested, FileSize = size, FileHash = hash,
                HealthScore = health, LastModified = new DateTime(2024, 5, 1, 10, 0, 0), CreatedAt = DateTime.Now,
                Types = types.Select(t => new FamilyTypeItem { TypeName = t.name, Parameters = new Dictionary<string, string> { ["Width"] = t.width } }).ToList()
            };
            // The family row is saved before its parameters, which are keyed by its FamilyId.
            Repo.SaveFamilyItems(new List<FamilyItem> { family });
            Repo.SaveFamilyParameters(family.FamilyId, parameters);
            // The family is returned as the repository reads it back, not as the object built
            // above.
            return Repo.GetFamilyById(family.FamilyId);
        }

        /// <summary>
        /// Furniture: "Office Chair" twice with one hash, "Office Chair_v2" (healthiest, smaller),
        /// "Bookshelf Tall"; Doors: "Door Single Flush" twice with one hash.
        /// </summary>
        public static DuplicateCatalogue Standard(FamilyDatabase db)
        {
            // Each call resets the database, so a test gets only these six families.
            var c = new DuplicateCatalogue(db);
            c.Add("Office Chair.rfa", "Office Chair", "Furniture", "h1", 100000);
            c.Add("Office Chair copy.rfa", "Office Chair", "Furniture", "h1", 100000);
            // This is the healthiest chair (health 95) and the smallest file, with its own hash.
            c.Add("Office Chair_v2.rfa", "Office Chair_v2", "Furniture", "h2", 60000, health: 95);
            // This is the bookshelf, with one type and a Width of 800.
            c.Add("Bookshelf Tall.rfa", "Bookshelf Tall", "Furniture", "h3", 50000, types: new[] { ("A", "800") });
            c.Add("Door Single Flush.rfa", "Door Single Flush", "Doors", "h4", 200000);
            c.Add("Door Single Flush copy.rfa", "Door Single Flush", "Doors", "h4", 200000);
            return c;
        }
    }
}
