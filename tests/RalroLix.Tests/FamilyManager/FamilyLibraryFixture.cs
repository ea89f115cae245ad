using System.Text;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    /// <summary>
    /// The Family Manager keeps one database per process under the application-data folder: the
    /// tests point that folder at a temporary one (before anything reads it) and run one at a time,
    /// each on an emptied database.
    /// </summary>
    [CollectionDefinition(Name)]
    public class FamilyDatabaseCollection : ICollectionFixture<FamilyDatabase>
    {
        public const string Name = "Family Manager database";
    }

    public class FamilyDatabase
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ralrolix-fm-tests-" + Guid.NewGuid().ToString("N"));

        static FamilyDatabase()
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
        }

        /// <summary>Empties the database (creating its tables first) and returns a repository on it.</summary>
        public FamilyRepository Reset()
        {
            Assert.StartsWith(Root, SqliteDatabase.GetDatabasePath());
            var schema = new SchemaInitializer();
            schema.CreateSchema();
            schema.ResetDatabase();
            return new FamilyRepository();
        }

        /// <summary>A new empty library folder.</summary>
        public string NewFolder(string name)
        {
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Writes .rfa files the way the reader finds them: the OLE signature, then the part-atom text.</summary>
    public static class RfaWriter
    {
        /// <param name="types">Type name, then its parameter values.</param>
        public static string Write(string path, string category, string version, Dictionary<string, Dictionary<string, string>> types = null, byte[] png = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var xml = new StringBuilder();
            xml.Append("<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:A=\"urn:schemas-autodesk-com:partatom\">");
            xml.Append($"<title>{Path.GetFileNameWithoutExtension(path)}</title>");
            xml.Append($"<category><term>{category}</term><scheme>adsk:revit:grouping</scheme></category>");
            xml.Append("<A:family type=\"user\">");
            foreach (var type in types ?? new Dictionary<string, Dictionary<string, string>>())
            {
                xml.Append($"<A:part type=\"user\"><title>{type.Key}</title>");
                foreach (var p in type.Value) xml.Append($"<{p.Key} type=\"system\" typeOfParameter=\"Length\">{p.Value}</{p.Key}>");
                xml.Append("</A:part>");
            }
            xml.Append("</A:family></entry>");

            using var stream = new MemoryStream();
            stream.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            stream.Write(new byte[504]);
            stream.Write(Encoding.UTF8.GetBytes(xml.ToString()));
            stream.Write(Encoding.UTF8.GetBytes($"\nFormat: {version}\n"));
            if (png != null) stream.Write(png);
            stream.Write(new byte[64]);
            File.WriteAllBytes(path, stream.ToArray());
            return path;
        }

        public static Dictionary<string, Dictionary<string, string>> Types(params (string name, string width)[] types)
            => types.ToDictionary(t => t.name, t => new Dictionary<string, string> { ["Width"] = t.width });

        /// <summary>A PNG-shaped block: signature, a chunk of filler and the IEND marker.</summary>
        public static byte[] Png()
        {
            var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            bytes.AddRange(Enumerable.Repeat((byte)0x11, 200));
            bytes.AddRange(new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 });
            return bytes.ToArray();
        }

        public static LibraryItem Library(string name, string path)
            => new LibraryItem { Id = Guid.NewGuid().ToString("N"), Name = name, Path = path, Type = "Local", IsEnabled = true, CreatedAt = DateTime.Now };
    }
}
