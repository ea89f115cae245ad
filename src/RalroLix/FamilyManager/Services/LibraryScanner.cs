/*
 * Indexes a library folder: walks it for .rfa files (Revit's numbered backups, name.0001.rfa, are
 * left out), reads each new or changed file with OleFamilyReader.ReadRfaHeader and the family's
 * part-atom XML (its types with their parameter values, and the family parameters), and saves the
 * family rows, type rows and parameters through FamilyRepository. A file whose size and time are
 * unchanged since the last scan is kept as it is. A rescan keeps a family's id, favourite flag,
 * tags, status, scores and usage; families whose file is gone are removed, unless the whole folder
 * cannot be reached. The library's family count and scan time are updated at the end. Progress is
 * reported as ScanProgressReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Helpers;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.Services
{
    public class LibraryScanner
    {
        private static readonly Regex BackupFile = new Regex(@"\.\d{4}\.rfa$", RegexOptions.IgnoreCase);
        private static readonly XNamespace PartAtom = "urn:schemas-autodesk-com:partatom";
        private const int HeaderScanBytes = 4096 * 1024;

        private readonly FamilyRepository _repository;
        private readonly IThumbnailService _thumbnails;

        /// <summary>Thumbnails are made when a thumbnail service is given.</summary>
        public LibraryScanner(FamilyRepository repository, IThumbnailService thumbnails = null)
        {
            _repository = repository ?? new FamilyRepository();
            _thumbnails = thumbnails;
        }

        /// <summary>Scans one library and returns the last progress report (the counts of the scan).</summary>
        public ScanProgressReport ScanLibrary(LibraryItem library, IProgress<ScanProgressReport> progress = null, CancellationToken cancellationToken = default)
        {
            var report = new ScanProgressReport { StatusMessage = $"Scanning {library.Name}..." };
            // A folder that cannot be reached (a network drive offline) leaves the catalogue as it is.
            if (string.IsNullOrEmpty(library.Path) || !Directory.Exists(library.Path))
            {
                report.ErrorCount = 1;
                report.StatusMessage = $"{library.Name}: folder not found ({library.Path}).";
                progress?.Report(report);
                return report;
            }
            var files = Directory.EnumerateFiles(library.Path, "*.rfa", SearchOption.AllDirectories).Where(f => !BackupFile.IsMatch(f)).ToList();
            report.TotalFiles = files.Count;
            progress?.Report(report);

            var existing = _repository.GetAllFamilies().Where(f => f.LibraryId == library.Id)
                .GroupBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var changed = new List<FamilyItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                report.CurrentFilePath = path;
                report.CurrentFileName = Path.GetFileName(path);
                try
                {
                    var info = new FileInfo(path);
                    existing.TryGetValue(path, out var old);
                    if (old != null && old.FileSize == info.Length && old.LastModified == Truncate(info.LastWriteTime))
                    {
                        seen.Add(path);
                        report.UnchangedCount++;
                    }
                    else
                    {
                        var item = ReadFamily(library, info, old);
                        if (item != null)
                        {
                            changed.Add(item);
                            seen.Add(path);
                            if (old == null) report.AddedCount++; else report.UpdatedCount++;
                        }
                        else
                        {
                            report.ErrorCount++;
                        }
                    }
                }
                catch (IOException)
                {
                    report.ErrorCount++;
                }
                catch (UnauthorizedAccessException)
                {
                    report.ErrorCount++;
                }
                report.ProcessedFiles++;
                progress?.Report(report);
            }

            _repository.SaveFamilyItems(changed);
            foreach (var item in changed)
            {
                _repository.SaveFamilyParameters(item.FamilyId, item.Parameters ?? new List<FamilyParameterItem>());
            }
            _repository.DeleteFamilies(existing.Where(e => !seen.Contains(e.Key)).Select(e => e.Value.FamilyId));

            library.FamilyCount = seen.Count;
            library.LastScanned = DateTime.Now;
            _repository.UpdateLibraryItem(library);

            report.StatusMessage = $"{library.Name}: {report.AddedCount} added, {report.UpdatedCount} updated, {report.UnchangedCount} unchanged, {report.ErrorCount} errors.";
            progress?.Report(report);
            return report;
        }

        /// <summary>A family row from the file, keeping what the user set on the earlier row; null when the file is no family file.</summary>
        private FamilyItem ReadFamily(LibraryItem library, FileInfo info, FamilyItem old)
        {
            var header = OleFamilyReader.ReadRfaHeader(info.FullName);
            if (!header.IsValidRfa) return null;

            var (types, parameters) = ReadPartAtom(info.FullName);
            var item = new FamilyItem
            {
                FamilyId = old?.FamilyId ?? Guid.NewGuid().ToString("N"),
                LibraryId = library.Id,
                LibraryName = library.Name,
                FilePath = info.FullName,
                FileName = info.Name,
                FamilyName = Path.GetFileNameWithoutExtension(info.Name),
                Category = header.Category,
                RevitVersion = header.RevitVersion,
                HostType = header.HostType,
                FileSize = info.Length,
                LastModified = Truncate(info.LastWriteTime),
                FileHash = ComputeHash(info.FullName),
                Types = types,
                Parameters = parameters,
                TypeCount = types.Count,
                ParameterCount = parameters.Count,
                Status = old?.Status,
                Tags = old?.Tags,
                HealthScore = old?.HealthScore ?? 0,
                IsFavorite = old?.IsFavorite ?? false,
                UsageCount = old?.UsageCount ?? 0,
                LastUsedAt = old?.LastUsedAt,
                CreatedAt = old?.CreatedAt ?? DateTime.Now
            };
            foreach (var t in types) t.FamilyId = item.FamilyId;
            foreach (var p in parameters) p.FamilyId = item.FamilyId;
            _thumbnails?.GetThumbnailPath(item);
            return item;
        }

        /// <summary>
        /// The family's types (A:family/A:part, each titled, its other child elements being its
        /// parameter values) and parameters (the A:feature groups' elements; without them, the
        /// names used by the types) from the part-atom XML stored in the file.
        /// </summary>
        public static (List<FamilyTypeItem> types, List<FamilyParameterItem> parameters) ReadPartAtom(string filePath)
        {
            var types = new List<FamilyTypeItem>();
            var parameters = new List<FamilyParameterItem>();
            string text;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = new byte[(int)Math.Min(fs.Length, HeaderScanBytes)];
                int read = fs.Read(buffer, 0, buffer.Length);
                text = Encoding.UTF8.GetString(buffer, 0, read);
            }

            int start = text.IndexOf("<entry", StringComparison.Ordinal);
            int end = start < 0 ? -1 : text.IndexOf("</entry>", start, StringComparison.Ordinal);
            if (end < 0) return (types, parameters);

            XElement entry;
            try
            {
                entry = XElement.Parse(text.Substring(start, end - start + "</entry>".Length));
            }
            catch (System.Xml.XmlException)
            {
                return (types, parameters);
            }

            foreach (var part in entry.Elements(PartAtom + "family").Elements(PartAtom + "part"))
            {
                var type = new FamilyTypeItem { TypeName = part.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value ?? "" };
                foreach (var p in part.Elements().Where(e => e.Name.LocalName != "title"))
                {
                    type.Parameters[System.Xml.XmlConvert.DecodeName(p.Name.LocalName)] = p.Value;
                }
                types.Add(type);
            }

            foreach (var p in entry.Elements(PartAtom + "features").Elements(PartAtom + "feature").Elements(PartAtom + "group").Elements()
                         .Where(e => e.Name != PartAtom + "title"))
            {
                parameters.Add(new FamilyParameterItem
                {
                    ParameterName = System.Xml.XmlConvert.DecodeName(p.Name.LocalName),
                    ParameterType = (string)p.Attribute("typeOfParameter"),
                    Value = p.Value
                });
            }
            if (parameters.Count == 0)
            {
                foreach (var name in types.SelectMany(t => t.Parameters.Keys).Distinct())
                {
                    parameters.Add(new FamilyParameterItem { ParameterName = name, Value = types.First(t => t.Parameters.ContainsKey(name)).Parameters[name] });
                }
            }
            return (types, parameters);
        }

        /// <summary>MD5 of the file's bytes, as lower-case hex.</summary>
        private static string ComputeHash(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>The time as stored in the database (to the millisecond).</summary>
        private static DateTime Truncate(DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);
    }
}
