using System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// Renders the tray menu from a colour table. VerticalPadding is the space above the first
    /// item and below the last one; it must be set before the renderer is given to the menu.
    /// </summary>
    public class CustomToolStripRenderer : ToolStripProfessionalRenderer
    {
        public int VerticalPadding { get; set; }

        public CustomToolStripRenderer(ProfessionalColorTable colorTable) : base(colorTable)
        {
        }

        protected override void Initialize(ToolStrip toolStrip)
        {
            base.Initialize(toolStrip);
            toolStrip.Padding = new Padding(toolStrip.Padding.Left, VerticalPadding, toolStrip.Padding.Right, VerticalPadding);
        }
    }

    /// <summary>
    /// A dark menu for the white item text.
    /// </summary>
    public class CustomToolStripColorTable : ProfessionalColorTable
    {
        private static readonly Color Background = Color.FromArgb(38, 38, 38);
        private static readonly Color Highlight = Color.FromArgb(70, 70, 70);
        private static readonly Color Border = Color.FromArgb(90, 90, 90);

        public override Color ToolStripDropDownBackground => Background;
        public override Color ImageMarginGradientBegin => Background;
        public override Color ImageMarginGradientMiddle => Background;
        public override Color ImageMarginGradientEnd => Background;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Highlight;
        public override Color MenuItemSelected => Highlight;
        public override Color MenuItemSelectedGradientBegin => Highlight;
        public override Color MenuItemSelectedGradientEnd => Highlight;
        public override Color MenuItemPressedGradientBegin => Highlight;
        public override Color MenuItemPressedGradientEnd => Highlight;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Background;
    }
}
