/*
 * The options of every export format the wizard offers, in one object that profiles store and
 * SheetExportService reads. Text options hold the words the wizard offers (for example "High",
 * "Color", "Document", "DWF", "Horizontal"). Also the XML parameter mapping rows.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalroLix.Publish.Models
{
    public class ExportFormatSettings
    {
        // PDF
        public bool PdfCombineFiles { get; set; }
        public string PdfCombinedFileName { get; set; } = "";
        public bool PdfCenter { get; set; } = true;
        public double PdfOffsetX { get; set; }
        public double PdfOffsetY { get; set; }
        public bool PdfFitToPage { get; set; }
        public int PdfZoomPercent { get; set; } = 100;
        public bool PdfVectorProcessing { get; set; } = true;
        public string PdfRasterQuality { get; set; } = "High";
        public string PdfColors { get; set; } = "Color";
        public bool PdfHideCropBoundaries { get; set; } = true;
        public bool PdfHideRefWorkPlanes { get; set; } = true;
        public bool PdfHideScopeBoxes { get; set; } = true;
        public bool PdfHideUnreferencedViewTags { get; set; } = true;
        public bool PdfRegionEdgesMaskCoincidentLines { get; set; } = true;
        public bool PdfReplaceHalftoneWithThinLines { get; set; }
        public bool PdfViewLinksInBlue { get; set; }

        // DWG
        public string DwgVersion { get; set; } = "2018/2019/2020/2021/2022/2023";
        public string DwgColorMode { get; set; } = "";
        public bool DwgExportViewsOnSheetsAsLinks { get; set; }

        // DWF / DWFx
        public string DwfFormat { get; set; } = "DWF";
        public bool DwfCombineFiles { get; set; }
        public bool DwfExportElementProperties { get; set; } = true;
        public bool DwfCropboxVisible { get; set; }
        public string DwfImageFormat { get; set; } = "Lossless";
        public bool DwfFitToPage { get; set; } = true;
        public bool DwfCenter { get; set; }
        public bool DwfVectorProcessing { get; set; }

        // IFC
        public string IfcSpaceBoundaries { get; set; } = "None";
        public bool IfcSplitWallsColumnsDucts { get; set; }
        public bool IfcExportBaseQuantities { get; set; }
        public bool IfcExportRevitPropertySets { get; set; }
        public bool IfcExportIfcCommonPropertySets { get; set; } = true;
        public bool IfcExportVisibleElementsOnly { get; set; } = true;
        public bool IfcExport2DPlanElements { get; set; }
        public bool IfcIncludeSteelElements { get; set; } = true;
        public bool IfcExportPartsAsElements { get; set; }
        public bool IfcUseActiveViewGeometry { get; set; }
        public bool IfcUseFamilyAndTypeName { get; set; }
        public bool IfcUse2DRoomBoundaries { get; set; }
        public bool IfcIncludeIfcSiteElevation { get; set; }
        public bool IfcStoreGuidInParameter { get; set; } = true;
        public bool IfcExportBoundingBox { get; set; }
        public bool IfcExportUserDefinedPsets { get; set; }
        public string IfcUserDefinedPsetsPath { get; set; } = "";
        public bool IfcExportParameterMappingTable { get; set; }
        public string IfcParameterMappingTablePath { get; set; } = "";

        // NWC
        public bool NwcConvertElementProperties { get; set; } = true;
        public bool NwcConvertLinkedCADFormats { get; set; } = true;
        public bool NwcCoordinatesShared { get; set; } = true;

        // Images
        public bool ImgFitTo { get; set; } = true;
        public bool ImgZoomTo { get; set; }
        public int ImgPixelSize { get; set; } = 2048;
        public int ImgZoomPercent { get; set; } = 100;
        public string ImgFitDirection { get; set; } = "Horizontal";
        public string ImgRasterQuality { get; set; } = "DPI_300";
        public string ImgNonShadedViewsFormat { get; set; } = "PNG";
        public string ImgShadedViewsFormat { get; set; } = "JPEG";
        public bool ImgCreateSeparate { get; set; } = true;
        public bool ImgCombineHtml { get; set; }
        public string ImgHtmlFileName { get; set; } = "";

        // XML
        public string XmlExportType { get; set; } = "Document";
        public string XmlSourceType { get; set; } = "Sheets";
        public List<XmlParameterMapping> XmlParameterMappings { get; set; } = new List<XmlParameterMapping>();

        public ExportFormatSettings Clone()
        {
            var copy = (ExportFormatSettings)MemberwiseClone();
            copy.XmlParameterMappings = XmlParameterMappings?.Select(m => m.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>
    /// One XML output element: the Revit parameter it reads, the element name it is written
    /// under, and the value used when the parameter has none.
    /// </summary>
    public class XmlParameterMapping
    {
        public string Parameter { get; set; }
        public string XmlElement { get; set; }
        public string SampleValue { get; set; }

        public XmlParameterMapping()
        {
        }

        public XmlParameterMapping(string parameter, string xmlElement, string sampleValue)
        {
            Parameter = parameter;
            XmlElement = xmlElement;
            SampleValue = sampleValue;
        }

        public XmlParameterMapping Clone() => (XmlParameterMapping)MemberwiseClone();
    }
}
