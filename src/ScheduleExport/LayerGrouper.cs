/*
 * Splits a wall's layer list into named groups according to a preset. Only layers with IsEnabled
 * set take part. LayerIndex, the layer's position in the full structure, decides whether a finish
 * layer lies before or after the core, so disabling a layer never moves another layer to the other
 * side. Each group holds references to the same LayerInfo objects that were passed in.
 */
using System.Collections.Generic;
using System.Linq;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class LayerGrouper
    {
        public static List<LayerGroup> BuildGroups(List<LayerInfo> layers, LayerPresetOption preset)
        {
            // When nothing is enabled, or the preset is not one of the cases below, the result is
            // an empty list.
            List<LayerInfo> enabled = layers.Where(layer => layer.IsEnabled).ToList();
            List<LayerGroup> groups = new List<LayerGroup>();
            if (enabled.Count == 0)
            {
                return groups;
            }
            switch (preset)
            {
                case LayerPresetOption.SplitEveryLayer:
                    foreach (LayerInfo item in enabled)
                    {
                        LayerGroup group = new LayerGroup();
                        string groupName;
                        if (!string.IsNullOrEmpty(item.MaterialName))
                        {
                            groupName = item.MaterialName;
                        }
                        else
                        {
                            // A layer with no material name gets a 1-based label; for example,
                            // LayerIndex 2 becomes the gyo text followed by 3.
                            groupName = $"{Resources2.Messages.gyo()}{item.LayerIndex + 1}";
                        }
                        group.GroupName = groupName;
                        group.Layers = new List<LayerInfo> { item };
                        groups.Add(group);
                    }
                    break;

                case LayerPresetOption.FinishCoreFinish:
                    // When no core layer is enabled, the first-core index is null and the lifted <
                    // comparison is false, so before stays empty; the after query uses
                    // int.MaxValue to get the same result.
                    List<LayerInfo> before = enabled.Where(layer => !layer.IsCoreLayer && layer.LayerIndex < enabled.FirstOrDefault(candidate => candidate.IsCoreLayer)?.LayerIndex).ToList();
                    List<LayerInfo> core = enabled.Where(layer => layer.IsCoreLayer).ToList();
                    List<LayerInfo> after = enabled.Where(layer => !layer.IsCoreLayer && layer.LayerIndex > (enabled.LastOrDefault(candidate => candidate.IsCoreLayer)?.LayerIndex ?? int.MaxValue)).ToList();
                    // When there is no core, the middle enabled layer stands in as core. With 5
                    // layers, position 2 is core, positions 0–1 go before and 3–4 go after. With 4
                    // layers, position 2 is core, two layers go before and one goes after.
                    if (core.Count == 0 && enabled.Count > 0)
                    {
                        core = new List<LayerInfo> { enabled[enabled.Count / 2] };
                        before = enabled.Take(enabled.Count / 2).ToList();
                        after = enabled.Skip(enabled.Count / 2 + 1).ToList();
                    }
                    // Empty sides are left out, so a wall with finishes on only one face yields
                    // two groups.
                    if (before.Count > 0)
                    {
                        groups.Add(new LayerGroup
                        {
                            GroupName = Resources2.Messages.gyp(),
                            Layers = before
                        });
                    }
                    if (core.Count > 0)
                    {
                        groups.Add(new LayerGroup
                        {
                            GroupName = Resources2.Messages.gyq(),
                            Layers = core
                        });
                    }
                    if (after.Count > 0)
                    {
                        groups.Add(new LayerGroup
                        {
                            GroupName = Resources2.Messages.gyr(),
                            Layers = after
                        });
                    }
                    break;

                case LayerPresetOption.CoreOnly:
                    List<LayerInfo> coreLayers = enabled.Where(layer => layer.IsCoreLayer).ToList();
                    // When no core layer is enabled, all enabled layers form the single group, so
                    // this preset always returns exactly one group.
                    if (coreLayers.Count == 0)
                    {
                        coreLayers = enabled;
                    }
                    groups.Add(new LayerGroup
                    {
                        GroupName = Resources2.Messages.gyq(),
                        Layers = coreLayers
                    });
                    break;

                case LayerPresetOption.FinishOnly:
                    List<LayerInfo> finishLayers = enabled.Where(layer => !layer.IsCoreLayer).ToList();
                    if (finishLayers.Count > 0)
                    {
                        // The same null and int.MaxValue rules as above apply: without an enabled
                        // core layer, both outer and inner end up empty.
                        List<LayerInfo> outer = finishLayers.Where(layer => layer.LayerIndex < enabled.FirstOrDefault(candidate => candidate.IsCoreLayer)?.LayerIndex).ToList();
                        List<LayerInfo> inner = finishLayers.Where(layer => layer.LayerIndex > (enabled.LastOrDefault(candidate => candidate.IsCoreLayer)?.LayerIndex ?? int.MaxValue)).ToList();
                        if (outer.Count > 0)
                        {
                            groups.Add(new LayerGroup
                            {
                                GroupName = Resources2.Messages.gyp(),
                                Layers = outer
                            });
                        }
                        if (inner.Count > 0)
                        {
                            groups.Add(new LayerGroup
                            {
                                GroupName = Resources2.Messages.gyr(),
                                Layers = inner
                            });
                        }
                        // That case, with no enabled core, puts all finish layers in one group
                        // named by gys; if every enabled layer is core, no group is added.
                        if (outer.Count == 0 && inner.Count == 0)
                        {
                            groups.Add(new LayerGroup
                            {
                                GroupName = Resources2.Messages.gys(),
                                Layers = finishLayers
                            });
                        }
                    }
                    break;

                case LayerPresetOption.Custom:
                    Dictionary<string, List<LayerInfo>> byName = new Dictionary<string, List<LayerInfo>>();
                    foreach (LayerInfo item in enabled)
                    {
                        // Layers whose GroupName is null, empty or whitespace share the gyt group;
                        // equal names merge into one group, compared case-sensitively by the
                        // default string comparer.
                        string key = ((!string.IsNullOrWhiteSpace(item.GroupName)) ? item.GroupName : Resources2.Messages.gyt());
                        if (!byName.ContainsKey(key))
                        {
                            byName[key] = new List<LayerInfo>();
                        }
                        byName[key].Add(item);
                    }
                    foreach (KeyValuePair<string, List<LayerInfo>> entry in byName)
                    {
                        groups.Add(new LayerGroup
                        {
                            GroupName = entry.Key,
                            Layers = entry.Value
                        });
                    }
                    break;
            }
            return groups;
        }
    }
}
