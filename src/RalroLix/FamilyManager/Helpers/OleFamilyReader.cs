/*
 * Reads a family file's raw bytes without opening it in the host application and returns a
 * best-guess metadata record. ReadRfaHeader checks the compound-file signature and loads up to the
 * first 4 MB into one buffer. It turns that buffer into a block of printable text runs and runs
 * regex and keyword searches over that text for the version, category and host type, while the
 * same buffer is searched byte by byte for an embedded PNG. InferCategory and InferHostType also
 * fall back to words in the file name and its two parent folder names, so they still give an
 * answer when the bytes say nothing or the file cannot be read. In every search the first rule
 * that matches wins, so the order of checks decides the outcome.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroLix.FamilyManager.Helpers
{
    /// <summary>
    /// Lightweight, zero-dependency OLE-structured .RFA family file reader.
    /// Extracts Revit version strings, thumbnail image bytes, and infers
    /// category, host type, and document type directly from file bytes.
    /// </summary>
    public static class OleFamilyReader
    {
        /// <summary>
        /// Result record whose initializers are what a caller gets back when a check stops early:
        /// version "Unknown", category "Generic Models", host "Free", no preview and IsValidRfa
        /// false.
        /// </summary>
        public class RfaMetadata
        {
            public string? RevitVersion { get; set; } = "Unknown";
            public string? Category { get; set; } = "Generic Models";
            public string? DocumentType { get; set; } = "Family";
            public string? HostType { get; set; } = "Free";
            public byte[]? PreviewPngBytes { get; set; }
            /// <summary>
            /// Set true once the first four bytes match the compound-file signature; it says
            /// nothing about whether any other field was found.
            /// </summary>
            public bool IsValidRfa { get; set; }
        }

        /// <summary>
        /// Checks the OLE signature of an .rfa file and reads Preview & version indicators.
        /// It scans the first 4MB for PNG markers and Revit version metadata text strings.
        /// </summary>
        public static RfaMetadata ReadRfaHeader(string filePath)
        {
            var metadata = new RfaMetadata();

            // A missing or empty path returns the bare defaults without any path-based inference,
            // unlike the exception path below.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return metadata;

            try
            {
                // FileShare.ReadWrite lets the read go ahead while another process holds the file
                // open for writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Files under 512 bytes are rejected as too small to hold a compound-file
                    // header, and IsValidRfa stays false.
                    if (fs.Length < 512) return metadata;

                    byte[] header = new byte[8];
                    fs.Read(header, 0, 8);
                    // Only the first four of the eight bytes read are compared with the
                    // compound-file signature; a mismatch returns the defaults.
                    if (header[0] == 0xD0 && header[1] == 0xCF && header[2] == 0x11 && header[3] == 0xE0)
                    {
                        metadata.IsValidRfa = true;
                    }
                    else
                    {
                        return metadata;
                    }

                    // Scan up to 4MB from file start (metadata + preview stream)
                    int scanSize = (int)Math.Min(fs.Length, 4096 * 1024);
                    // scanSize is the smaller of the file length and 4,194,304 bytes, so the int
                    // cast cannot overflow. Rewinding to offset 0 means the header bytes are
                    // scanned again along with the rest.
                    fs.Seek(0, SeekOrigin.Begin);
                    byte[] buffer = new byte[scanSize];
                    // bytesRead, not scanSize, bounds every later scan, so a short read only
                    // shrinks the searched region.
                    int bytesRead = fs.Read(buffer, 0, scanSize);

                    // Decode strings using multiple encoding strategies
                    string allText = ExtractAllTextFromBytes(buffer, bytesRead);

                    // 1. Try direct Revit version signature strings
                    var match = Regex.Match(allText, @"(?:Autodesk\s*Revit|Format:\s*|Revit\s*Build:\s*)(\d{4})", RegexOptions.IgnoreCase);
                    // The first match in allText wins. Because UTF-16 runs are appended before
                    // ASCII runs, a version found in wide text takes precedence. Group 1 holds
                    // just the four digits, e.g. "Format: 2023" gives "2023".
                    if (match.Success && match.Groups.Count > 1)
                    {
                        metadata.RevitVersion = match.Groups[1].Value;
                    }
                    else
                    {
                        // Fallback to 20xx year regex search (2010 - 2039)
                        var yearMatch = Regex.Match(allText, @"20(1\d|2\d|3\d)");
                        // The fallback matches "20" followed by 10–39 anywhere in the text and
                        // keeps all four characters, e.g. "build 20231106" gives "2023".
                        if (yearMatch.Success)
                            metadata.RevitVersion = yearMatch.Value;
                    }

                    // 2. Infer Category from decoded text + file path
                    metadata.Category = InferCategory(allText, filePath);

                    // 3. Infer Host Type from decoded metadata or Revit category
                    metadata.HostType = InferHostType(allText, metadata.Category, filePath);

                    // 4. Extract embedded PNG bytes directly from the scanned buffer
                    metadata.PreviewPngBytes = ExtractPngFromBuffer(buffer, bytesRead);
                }
            }
            catch
            {
                // Safely fail to defaults
                metadata.Category = InferCategory(string.Empty, filePath);
                // Host inference here sees empty text and the category just derived from the path,
                // so both results rest on the file and folder names alone. Fields set before the
                // failure, such as IsValidRfa or RevitVersion, are kept.
                metadata.HostType = InferHostType(string.Empty, metadata.Category, filePath);
            }

            return metadata;
        }

        /// <summary>
        /// Canonical category spellings. Text-derived categories are compared against this list
        /// ignoring case, so a match is always returned with this list's casing.
        /// </summary>
        private static readonly string[] KnownRevitCategories = new[]
        {
            "Doors", "Windows", "Walls", "Floors", "Roofs", "Ceilings", "Columns",
            "Structural Columns", "Structural Framing", "Structural Foundations",
            "Lighting Fixtures", "Lighting Devices", "Plumbing Fixtures", "Electrical Fixtures",
            "Electrical Equipment", "Mechanical Equipment", "Air Terminals", "Duct Accessories",
            "Pipe Accessories", "Duct Fittings", "Pipe Fittings", "Specialty Equipment",
            "Furniture", "Furniture Systems", "Casework", "Planting", "Site", "Entourage",
            "Detail Items", "Generic Models", "Curtain Panels", "Curtain Wall Panels",
            "Curtain Systems", "Railings", "Stairs", "Ramps", "Topography", "Parking",
            "Security Devices", "Fire Alarm Devices", "Nurse Call Devices", "Communication Devices",
            "Data Devices", "Telephone Devices"
        };

        /// <summary>
        /// Characters that split a lowercased path segment into words for single-word keyword
        /// matching, e.g. "wall_sconce-01" becomes wall, sconce and 01.
        /// </summary>
        private static readonly char[] WordDelimiters = new[] { ' ', '_', '-', '.', ',', '(', ')', '[', ']', '{', '}', '+', '~', '&', '#', '!', '@' };

        /// <summary>
        /// Returns true as soon as any keyword hits any segment. A keyword with a space or other
        /// delimiter is matched as a case-sensitive substring of the whole segment, which works
        /// because callers pass lowercased segments and lowercase keywords. Any other keyword must equal the whole
        /// segment or one delimiter-split word, ignoring case. So "chair" matches "office_chair"
        /// but not "chairman", and "wall light" matches "big wall light 2" but not "wall_light".
        /// </summary>
        private static bool MatchesAnyWord(string[] segments, params string[] keywords)
        {
            foreach (var segment in segments)
            {
                // Empty segments, such as a missing grandparent folder, are skipped.
                if (string.IsNullOrEmpty(segment)) continue;
                var segmentWords = segment.Split(WordDelimiters, StringSplitOptions.RemoveEmptyEntries);
                foreach (var kw in keywords)
                {
                    if (kw.IndexOfAny(WordDelimiters) >= 0)
                    {
                        if (segment.Contains(kw)) return true;
                    }
                    else
                    {
                        if (segment.Equals(kw, StringComparison.OrdinalIgnoreCase)) return true;
                        foreach (var word in segmentWords)
                        {
                            if (word.Equals(kw, StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tries text sources first and then path words. The order is an Atom-style category
        /// element, a "Category:" style label, fixed template phrases, and finally keyword groups
        /// over the grandparent folder, parent folder and file name. Any step that matches returns
        /// at once, and "Generic Models" comes back only when nothing matched.
        /// </summary>
        public static string InferCategory(string allText, string filePath)
        {
            // 1. Search decoded text for explicit Revit Atom category strings
            if (!string.IsNullOrEmpty(allText))
            {
                // The element must have a term followed by the grouping scheme, with only
                // whitespace between tags; the term text up to the next '<' is captured.
                var atomMatch = Regex.Match(allText, @"<category>\s*<term>([^<]+)</term>\s*<scheme>adsk:revit:grouping</scheme>\s*</category>", RegexOptions.IgnoreCase);
                if (atomMatch.Success && atomMatch.Groups.Count > 1)
                {
                    var atomCat = atomMatch.Groups[1].Value.Trim();
                    foreach (var known in KnownRevitCategories)
                    {
                        if (atomCat.Equals(known, StringComparison.OrdinalIgnoreCase)) return known;
                    }
                    // An unlisted term is still returned as written if it is non-blank and under
                    // 50 characters, so categories outside KnownRevitCategories can come through.
                    if (!string.IsNullOrWhiteSpace(atomCat) && atomCat.Length < 50) return atomCat;
                }

                // The capture runs to the first character outside letters, digits, space,
                // underscore and hyphen, so "Category: Doors" followed by a line break yields
                // "Doors".
                var catMatch = Regex.Match(allText, @"(?:Category|FamilyCategory|Family Category):\s*([A-Za-z0-9 _\-]+)", RegexOptions.IgnoreCase);
                if (catMatch.Success && catMatch.Groups.Count > 1)
                {
                    var inferred = catMatch.Groups[1].Value.Trim();
                    foreach (var known in KnownRevitCategories)
                    {
                        if (inferred.Equals(known, StringComparison.OrdinalIgnoreCase)) return known;
                    }
                    // Unlisted labels are accepted only under 40 characters, a tighter limit than
                    // the 50 used for Atom terms.
                    if (!string.IsNullOrWhiteSpace(inferred) && inferred.Length < 40 && !inferred.Equals("Generic Models", StringComparison.OrdinalIgnoreCase))
                        return inferred;
                }

                // Scan for core template keywords within decoded raw strings
                var lowerText = allText.ToLowerInvariant();
                // The order of these checks matters. "furniture system" is tested before
                // "furniture.rft", and text containing both "door.rft" and "window.rft" is
                // reported as Doors.
                if (lowerText.Contains("door.rft") || lowerText.Contains("metric door")) return "Doors";
                if (lowerText.Contains("window.rft") || lowerText.Contains("metric window")) return "Windows";
                if (lowerText.Contains("lighting fixture") || lowerText.Contains("light fixture")) return "Lighting Fixtures";
                if (lowerText.Contains("plumbing fixture")) return "Plumbing Fixtures";
                if (lowerText.Contains("electrical fixture")) return "Electrical Fixtures";
                if (lowerText.Contains("electrical equipment")) return "Electrical Equipment";
                if (lowerText.Contains("mechanical equipment")) return "Mechanical Equipment";
                if (lowerText.Contains("air terminal")) return "Air Terminals";
                if (lowerText.Contains("furniture system")) return "Furniture Systems";
                if (lowerText.Contains("furniture.rft") || lowerText.Contains("metric furniture")) return "Furniture";
                if (lowerText.Contains("casework.rft") || lowerText.Contains("metric casework")) return "Casework";
                if (lowerText.Contains("structural column")) return "Structural Columns";
                if (lowerText.Contains("structural framing")) return "Structural Framing";
                if (lowerText.Contains("structural foundation")) return "Structural Foundations";
                if (lowerText.Contains("specialty equipment")) return "Specialty Equipment";
                if (lowerText.Contains("planting.rft") || lowerText.Contains("metric planting")) return "Planting";
                if (lowerText.Contains("site.rft") || lowerText.Contains("metric site")) return "Site";
                if (lowerText.Contains("detail item.rft") || lowerText.Contains("metric detail item") || lowerText.Contains("detail component")) return "Detail Items";
                if (lowerText.Contains("curtain wall")) return "Curtain Wall Panels";
                if (lowerText.Contains("entourage.rft") || lowerText.Contains("metric entourage")) return "Entourage";
            }

            // 2. Fallback analysis based on file name and folder structure (English + French)
            string fileName = Path.GetFileNameWithoutExtension(filePath ?? "").ToLowerInvariant();
            // A null path is treated as empty, and a null directory from Path.GetDirectoryName
            // becomes an empty parent name.
            string parentDir = Path.GetFileName(Path.GetDirectoryName(filePath ?? "") ?? "").ToLowerInvariant();
            
            string grandParentDir = "";
            // The grandparent lookup is wrapped so a malformed path leaves grandParentDir empty
            // instead of throwing.
            try 
            {
                var parentFolder = Path.GetDirectoryName(filePath ?? "");
                if (!string.IsNullOrEmpty(parentFolder))
                {
                    var gp = Path.GetDirectoryName(parentFolder);
                    if (!string.IsNullOrEmpty(gp))
                    {
                        grandParentDir = Path.GetFileName(gp).ToLowerInvariant();
                    }
                }
            }
            catch { }

            // For "C:\Lib\Doors\Entry_Door.rfa" the segments are "lib", "doors" and "entry_door".
            // The groups below run in fixed order and the first hit wins. So "Detail_Door" becomes
            // Detail Items, and a folder named "windows" holding a file named "door" gives
            // Windows.
            var segments = new[] { grandParentDir, parentDir, fileName };

            // Detail
            if (MatchesAnyWord(segments, new[] { "detail item", "detail items", "detail component", "detail components", "detail", "details", "2d", "breakline", "north arrow", "section head", "annotation", "symbole", "composant de détail", "élément de détail" }))
                return "Detail Items";

            // Windows (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "window", "windows", "fenetre", "fenetres", "fenêtre", "fenêtres", "vantail", "vantaux", "volet", "volets", "casement", "double hung", "single hung", "awning", "hopper", "dormer", "clerestory", "fenster", "flügel", "fluegel", "oberlicht", "ventana", "finestra", "chassis", "châssis", "lucarne", "vitrage", "baie" }))
                return "Windows";

            // Doors (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "door", "doors", "porte", "portes", "portillon", "battant", "coulissant", "coulissante", "tür", "tuer", "puerta", "porta", "bifold", "bi-fold", "pocket", "overhead", "revolving", "folding", "french door", "garage door", "barn door", "passage", "entry door", "entrance" }))
                return "Doors";

            // Furniture (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "chair", "chairs", "table", "tables", "sofa", "sofas", "couch", "desk", "desks", "bed", "beds", "furniture", "bench", "stool", "seating", "wardrobe", "armchair", "credenza", "ottoman", "nightstand", "dresser", "bookshelf", "mobilier", "chaise", "chaises", "fauteuil", "bureau", "bureaux", "lit", "lits", "canape", "canapé", "armoire", "siege", "siège", "möbel", "moebel", "stuhl", "tisch", "schreibtisch", "bett", "sessel", "arredo", "mobiliario" }))
                return "Furniture";

            // Plumbing Fixtures (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "sink", "sinks", "toilet", "toilets", "urinal", "faucet", "bath", "baths", "shower", "showers", "plumbing", "plumb", "lavatory", "bidet", "water closet", "tub", "basin", "drinking fountain", "plomberie", "lavabo", "evier", "évier", "robinet", "baignoire", "douche", "wc", "cuvette", "sanitär", "sanitaer", "waschtisch", "spüle", "armatur", "badewanne" }))
                return "Plumbing Fixtures";

            // Lighting Fixtures (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "light", "lights", "lighting", "lamp", "lamps", "sconce", "chandelier", "troffer", "downlight", "luminaire", "spotlight", "pendant", "cove light", "track light", "bollard", "lampe", "applique", "plafonnier", "suspension", "eclairage", "éclairage", "leuchte", "wandleuchte", "deckenleuchte", "strahler", "illuminazione", "iluminación" }))
                return "Lighting Fixtures";

            // Electrical Equipment (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "panelboard", "switchboard", "transformer", "load center", "breaker", "generator", "switchgear", "receptacle", "socket", "junction box", "outlet", "tableau electrique", "prise", "interrupteur" }))
                return "Electrical Equipment";

            // Air Terminals (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "air terminal", "diffuser", "grille", "damper", "diffuseur", "bouche" }))
                return "Air Terminals";

            // Mechanical Equipment (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "duct", "hvac", "chiller", "boiler", "pump", "ahu", "fcu", "fan coil", "condenser", "exhaust fan", "gaine", "chaudiere", "pompe", "cta" }))
                return "Mechanical Equipment";

            // Casework (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "cabinet", "cabinets", "drawer", "countertop", "vanity", "casework", "closet", "shelf", "shelving", "kitchen", "base cabinet", "wall cabinet", "island", "cuisine", "meuble", "meubles", "placard", "étagère", "etagere", "schrank", "kueche", "küche" }))
                return "Casework";

            // Structural Columns (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "column", "columns", "pillar", "post", "pier", "poteau", "poteaux", "colonne", "colonnes", "stütze", "stutze" }))
                return "Structural Columns";

            // Structural Framing (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "beam", "beams", "joist", "framing", "truss", "purlin", "girder", "poutre", "poutres", "träger", "traeger" }))
                return "Structural Framing";

            // Planting (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "tree", "trees", "plant", "plants", "planting", "shrub", "flower", "flowers", "hedge", "palm", "vegetation", "grass", "arbre", "arbres", "plante", "plantes", "pflanze" }))
                return "Planting";

            // Specialty Equipment (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "equipment", "appliance", "appliances", "fridge", "refrigerator", "oven", "hood", "microwave", "dishwasher", "cooktop", "washing machine", "dryer", "electromenager", "électroménager" }))
                return "Specialty Equipment";

            // Reached only when no text rule and no keyword group matched, which includes a null
            // or empty filePath with no text.
            return "Generic Models";
        }

        /// <summary>
        /// Decides the host in three stages: explicit host phrases in the decoded text, then the
        /// category, then keyword groups over the same three path segments. A null allText or
        /// category is treated as empty, so it can be called with path data alone.
        /// </summary>
        public static string InferHostType(string allText, string category, string filePath)
        {
            // Try direct match of Revit host string strings
            string lowerText = allText?.ToLowerInvariant() ?? "";
            // Checked in fixed order, so text mentioning both "wall based" and "face based" gives
            // Wall. "adaptive" gives Adaptive only when no earlier phrase matched.
            if (lowerText.Contains("wall based") || lowerText.Contains("wall-based") || lowerText.Contains("host: wall") || lowerText.Contains("wallhosted") || lowerText.Contains("hôte : mur") || lowerText.Contains("hote : mur")) return "Wall";
            if (lowerText.Contains("ceiling based") || lowerText.Contains("ceiling-based") || lowerText.Contains("host: ceiling") || lowerText.Contains("ceilinghosted") || lowerText.Contains("hôte : plafond") || lowerText.Contains("hote : plafond")) return "Ceiling";
            if (lowerText.Contains("floor based") || lowerText.Contains("floor-based") || lowerText.Contains("slab based") || lowerText.Contains("host: floor") || lowerText.Contains("floorhosted") || lowerText.Contains("hôte : sol") || lowerText.Contains("hote : sol")) return "Floor";
            if (lowerText.Contains("roof based") || lowerText.Contains("roof-based") || lowerText.Contains("host: roof") || lowerText.Contains("roofhosted") || lowerText.Contains("hôte : toit") || lowerText.Contains("hote : toit")) return "Roof";
            if (lowerText.Contains("face based") || lowerText.Contains("face-based") || lowerText.Contains("work plane") || lowerText.Contains("workplane") || lowerText.Contains("host: face") || lowerText.Contains("hôte : face") || lowerText.Contains("hote : face")) return "Face";
            if (lowerText.Contains("line based") || lowerText.Contains("line-based") || lowerText.Contains("curve based") || lowerText.Contains("hôte : ligne") || lowerText.Contains("hote : ligne")) return "Line";
            if (lowerText.Contains("adaptive")) return "Adaptive";

            // 2. Default by category inference
            string lowerCat = category?.ToLowerInvariant() ?? "";
            // Any category containing door, window or wall defaults to Wall, which also covers
            // "Walls" and "Curtain Wall Panels". This runs before the path checks, so no path word
            // can override it.
            if (lowerCat.Contains("door") || lowerCat.Contains("window") || lowerCat.Contains("wall"))
                return "Wall";

            // 3. File name/history analysis (English + French)
            string fileName = Path.GetFileNameWithoutExtension(filePath ?? "").ToLowerInvariant();
            string parentDir = Path.GetFileName(Path.GetDirectoryName(filePath ?? "") ?? "").ToLowerInvariant();
            string grandParentDir = "";
            try 
            {
                var parentFolder = Path.GetDirectoryName(filePath ?? "");
                if (!string.IsNullOrEmpty(parentFolder))
                {
                    var gp = Path.GetDirectoryName(parentFolder);
                    if (!string.IsNullOrEmpty(gp))
                    {
                        grandParentDir = Path.GetFileName(gp).ToLowerInvariant();
                    }
                }
            }
            catch { }

            // The first matching group wins here too, so "pendant" anywhere in the path gives
            // Ceiling even inside a folder named "wall lights".
            var segments = new[] { grandParentDir, parentDir, fileName };

            // Wall based host (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "window", "windows", "fenetre", "fenetres", "fenêtre", "fenêtres", "vantail", "vantaux", "volet", "volets", "fenster", "ventana", "finestra", "door", "doors", "porte", "portes", "puerta", "tür", "tuer", "porta", "bifold", "pocket", "overhead", "casement", "double hung", "sliding door" }))
                return "Wall";

            // Ceiling based host (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "ceiling", "recessed", "troffer", "downlight", "pendant", "diffuser", "plafonnier", "plafond", "deckenleuchte" }))
                return "Ceiling";

            // Wall Mounted (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "wall mounted", "wall-mounted", "wall light", "wall sconce", "sconce", "wall_mounted", "applique", "murale", "wandleuchte" }))
                return "Wall";

            // Face Based (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "face based", "face-based", "face_based", "workplane", "surface mounted", "surface-mounted" }))
                return "Face";

            // Floor Based (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "floor drain", "floor box", "floor mounted", "floor_mounted" }))
                return "Floor";

            // Roof Based (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "skylight", "roof drain", "roof vent" }))
                return "Roof";

            // Line Based (French + English + EU)
            if (MatchesAnyWord(segments, new[] { "curtain", "railing", "line based", "garde-corps" }))
                return "Line";

            // Free is the answer when nothing in the text, category or path points to a host.
            return "Free";
        }

        /// <summary>
        /// Builds one searchable string from three passes appended in order: UTF-16LE at even
        /// offsets, UTF-16LE at odd offsets, then single-byte ASCII. Each pass emits runs of at
        /// least four printable characters, one per line, so the same text can appear more than
        /// once.
        /// </summary>
        private static string ExtractAllTextFromBytes(byte[] buffer, int length)
        {
            StringBuilder sb = new StringBuilder();

            // 1. Decode as Little-Endian Unicode (UTF-16LE) - Revit stores strings this way. Try both alignments.
            ExtractUtf16Chunk(buffer, 0, length, sb);
            // The odd-offset pass catches wide strings that start on an odd byte, which the even
            // pass would read as mismatched pairs.
            ExtractUtf16Chunk(buffer, 1, length, sb);

            // 2. Decode as standard continuous ASCII
            ExtractAsciiChunk(buffer, 0, length, sb);

            return sb.ToString();
        }

        /// <summary>
        /// Walks byte pairs from startOffset and keeps a character only when the high byte is zero
        /// and the low byte is printable ASCII, tab, LF or CR; any other pair ends the run. The
        /// eight bytes of "Door" in UTF-16LE give a four-character run, which is kept, while "Dor"
        /// would be dropped.
        /// </summary>
        private static void ExtractUtf16Chunk(byte[] buffer, int startOffset, int length, StringBuilder sb)
        {
            var currentStr = new StringBuilder();
            // i + 1 < length keeps each pair inside the bytes actually read; an odd trailing byte
            // is ignored.
            for (int i = startOffset; i + 1 < length; i += 2)
            {
                byte lo = buffer[i];
                byte hi = buffer[i + 1];

                // High byte == 0 means basic ASCII char (A-Z, 0-9, spaces)
                if (hi == 0 && (lo >= 32 && lo <= 126 || lo == 10 || lo == 13 || lo == 9))
                {
                    currentStr.Append((char)lo);
                }
                else
                {
                    if (currentStr.Length >= 4)
                        sb.AppendLine(currentStr.ToString());
                    currentStr.Clear();
                }
            }
            // Flushes a run that reaches the end of the buffer without a terminating byte.
            if (currentStr.Length >= 4) sb.AppendLine(currentStr.ToString());
        }

        /// <summary>
        /// Uses the same run rule as the UTF-16 pass on single bytes. On wide text it sees only
        /// one-character runs split by zero bytes, so it mainly adds plain 8-bit strings.
        /// </summary>
        private static void ExtractAsciiChunk(byte[] buffer, int startOffset, int length, StringBuilder sb)
        {
            var currentStr = new StringBuilder();
            for (int i = startOffset; i < length; i++)
            {
                byte b = buffer[i];
                if (b >= 32 && b <= 126 || b == 10 || b == 13 || b == 9)
                {
                    currentStr.Append((char)b);
                }
                else
                {
                    if (currentStr.Length >= 4)
                        sb.AppendLine(currentStr.ToString());
                    currentStr.Clear();
                }
            }
            if (currentStr.Length >= 4) sb.AppendLine(currentStr.ToString());
        }

        /// <summary>
        /// Returns the first span that starts with the PNG signature, ends eight bytes after an
        /// "IEND" marker (the marker plus its CRC), and is between 101 bytes and just under 2 MB
        /// long. For a signature at offset 1000 and "IEND" at 5000, the 4008 bytes from 1000 to
        /// 5007 are copied. A span outside the limits makes it try the next "IEND", then the next
        /// signature; null means no span qualified.
        /// </summary>
        private static byte[] ExtractPngFromBuffer(byte[] buffer, int length)
        {
            // PNG Signature: 89 50 4E 47 0D 0A 1A 0A
            byte[] pngSig = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

            // length - 8 keeps the eight-byte comparison inside the read bytes; for fewer than
            // eight bytes the loop does not run.
            for (int i = 0; i <= length - 8; i++)
            {
                bool match = true;
                for (int j = 0; j < 8; j++)
                {
                    if (buffer[i + j] != pngSig[j]) { match = false; break; }
                }

                if (match)
                {
                    // PNG Tail Signature: IEND (49 45 4E 44) followed by its 4-byte CRC
                    for (int scan = i + 8; scan <= length - 8; scan++)
                    {
                        // The bound on scan keeps both the four marker bytes and the four CRC
                        // bytes after them inside the read region.
                        if (buffer[scan] == 0x49 && buffer[scan + 1] == 0x45 && buffer[scan + 2] == 0x4E && buffer[scan + 3] == 0x44)
                        {
                            int pngSize = (scan + 8) - i;
                            if (pngSize > 100 && pngSize < 2 * 1024 * 1024)
                            {
                                byte[] png = new byte[pngSize];
                                Array.Copy(buffer, i, png, 0, pngSize);
                                return png;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
