/*
 * Reads the active Revit document into the identity and per-family records that the audit
 * consumes, keeping only families that are not in-place and are editable. Placed instances are
 * counted once for the whole document and grouped by family id before the family loop, so each
 * family needs only a dictionary lookup. Failures are absorbed: a family that throws is skipped,
 * and an error outside the loop returns whatever was gathered up to that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Motor de extração de famílias carregadas dentro de um modelo do Revit ativo.
    /// As famílias In-Place e não editáveis são excluídas.
    /// </summary>
    public class ProjectCollector
    {
        /// <summary>
        /// Extrai as informações sobre o documento atual e as famílias carregadas.
        /// </summary>
        public static (ProjectDocumentIdentity identity, List<ProjectFamilyInfo> loadedFamilies) CollectProject(Document doc)
        {
            var identity = new ProjectDocumentIdentity();
            var loadedFamilies = new List<ProjectFamilyInfo>();

            // A null document yields an empty identity and an empty list.
            if (doc == null)
                return (identity, loadedFamilies);

            try
            {
                // Identidade do documento
                identity.Title = string.IsNullOrEmpty(doc.Title) ? FamilyManagerString.Get("FM.PA.624") : doc.Title;
                // An unsaved model has no path, so its path is stored as an empty string. The
                // version falls back to a fixed string when no application is available.
                identity.Path = doc.PathName ?? "";
                identity.IsWorkshared = doc.IsWorkshared;
                identity.RevitVersion = doc.Application?.VersionNumber ?? "2025";
                identity.Timestamp = DateTime.Now;
                
                try
                {
                    // ModelGuid holds the document's hash code in hexadecimal; a failure here
                    // leaves it unset without stopping collection.
                    identity.ModelGuid = doc.GetHashCode().ToString("X");
                }
                catch { }

                // Coletar todas as famílias que não são in-place e podem ser editadas
                var allFamilies = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => f != null && !f.IsInPlace && f.IsEditable)
                    .ToList();

                // Contabilizar o número de instâncias colocadas (PlacedInstances)
                var instances = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi != null && fi.Symbol != null && fi.Symbol.Family != null)
                    .ToList();

                // Instances are counted by the family reached through their symbol, so every type
                // of a family adds to the same total. A family with no entry gets 0.
                var instanceFamilyCounts = instances
                    .GroupBy(fi => fi.Symbol.Family.Id)
                    .ToDictionary(g => g.Key, g => g.Count());

                foreach (var fam in allFamilies)
                {
                    try
                    {
                        var info = new ProjectFamilyInfo
                        {
                            FamilyId = ElementIdConverter.GetIdValue(fam.Id).ToString(),
                            UniqueId = fam.UniqueId,
                            Name = fam.Name,
                            Category = fam.FamilyCategory?.Name ?? FamilyManagerString.Get("FM.PA.787"),
                            IsInPlace = fam.IsInPlace,
                            IsEditable = fam.IsEditable
                        };

                        if (instanceFamilyCounts.TryGetValue(fam.Id, out int count))
                        {
                            info.PlacedInstances = count;
                        }
                        else
                        {
                            info.PlacedInstances = 0;
                        }

                        // Listar os FamilySymbols (Tipos) de forma segura
                        var symbolIds = fam.GetFamilySymbolIds();
                        // Only ids that resolve to a FamilySymbol with a non-empty name become
                        // type names, so TypeNames can be shorter than the id set, or empty.
                        if (symbolIds != null && symbolIds.Count > 0)
                        {
                            foreach (var sid in symbolIds)
                            {
                                if (doc.GetElement(sid) is FamilySymbol symbol)
                                {
                                    if (!string.IsNullOrEmpty(symbol.Name))
                                    {
                                        info.TypeNames.Add(symbol.Name);
                                    }
                                    // The types' parameters, each name once, for the sync's compatibility check.
                                    foreach (Parameter p in symbol.Parameters)
                                    {
                                        string paramName = p.Definition?.Name;
                                        if (string.IsNullOrEmpty(paramName) || info.Parameters.Any(x => x.ParameterName == paramName)) continue;
                                        info.Parameters.Add(new RalroLix.FamilyManager.Models.FamilyParameterItem
                                        {
                                            ParameterName = paramName,
                                            ParameterType = LabelUtils.GetLabelForSpec(p.Definition.GetDataType()),
                                            Value = p.AsValueString(),
                                            IsShared = p.IsShared
                                        });
                                    }
                                }
                            }
                        }

                        // A family is added only after all its fields are filled, so an exception
                        // anywhere above leaves it out entirely.
                        loadedFamilies.Add(info);
                    }
                    catch { }
                }
            }
            catch { }

            return (identity, loadedFamilies);
        }
    }
}
