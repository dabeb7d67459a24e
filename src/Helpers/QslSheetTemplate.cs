using Newtonsoft.Json;

namespace SysaBex.Helpers
{
    public class QslSheetTemplate
    {
        public string Name { get; set; } = "New sheet";
        public string ArticleCode { get; set; } = "";

        // Paper size.
        public float PageWmm { get; set; } = 210f;
        public float PageHmm { get; set; } = 297f;

        // The printer, paper and printer setup last used for this sheet.
        public string Printer { get; set; } = "";
        public string PaperName { get; set; } = "";
        public string PaperSource { get; set; } = "";
        public string MediaTypeName { get; set; } = "";
        /// <summary>
        /// Blanked, along with Printer and PaperSource, by QslShare on export.
        /// </summary>
        public string DevModeBase64 { get; set; } = "";
        public string DevModePrinter { get; set; } = "";

        // The grid. Pitches are label + spacing, so adjacent labels are never closer than the space.
        public int Columns { get; set; } = 3;
        public int Rows { get; set; } = 7;
        public float LabelWmm { get; set; } = 63.5f;
        public float LabelHmm { get; set; } = 38.1f;
        public float MarginLeftMm { get; set; }
        public float MarginTopMm { get; set; }
        public float SpacingXmm { get; set; }
        public float SpacingYmm { get; set; } = 0f;

        public SheetLabelShape Shape { get; set; }
        public float RoundCornersMm { get; set; } = 2.5f;   // rounded-rectangle corner size
        public int TextRotation { get; set; } = 0;          // 0/90/180/270 - the text, on upside-down ones

        // The content in the label's own design size, rotated with the label.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public QslLabelTemplate Content { get; set; } = QslLabelTemplate.Default11354();

        // Feeding: FlipFeed turns the label to the other end of the same feed edge;
        // CalXmm/CalYmm shift a whole printed grid, right/down positive.
        public bool FlipFeed { get; set; }
        /// <summary>
        /// Zeroed on export, since they belong to the printer they were measured on.
        /// </summary>
        public float CalXmm { get; set; }
        public float CalYmm { get; set; }

        // Only read from JSON written before the content was stored in the template itself: it names the
        // label template the content is copied from once, after which it is blanked.
        public string ContentTemplate { get; set; } = "";

        /// <summary>
        /// Fits its landscape A4: 18.5 + 5 × 49 + 4 × 3 = 275.5 of 297 mm across, 23 + 4 × 39 + 3 ×
        /// 3 = 188 of 210 mm down.
        /// </summary>
        public static QslSheetTemplate Default20x()
        {
            return new QslSheetTemplate
            {
                Name = "20x label (5×4)", ArticleCode = "20x label",
                PageWmm = 297f, PageHmm = 210f,
                Columns = 5, Rows = 4,
                LabelWmm = 49f, LabelHmm = 39f,
                MarginLeftMm = 18.5f, MarginTopMm = 23f,
                SpacingXmm = 3f, SpacingYmm = 3f,
                Shape = SheetLabelShape.RoundedRectangle, RoundCornersMm = 2.5f,
            };
        }

        // The content comes from a label template. A deserialised template is a copy - editing the
        // source afterwards changes nothing here.
        public void CopyContentFrom(QslLabelTemplate src)
        {
            Content = JsonConvert.DeserializeObject<QslLabelTemplate>(JsonConvert.SerializeObject(src));
            // The source's name is kept on the copy.
            Content.Name = src.Name;
        }
    }
}
