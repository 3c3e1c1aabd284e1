/*
 * Gives the form's menu a flat, dark look using two shades: 44,62,80 as the base and 52,73,94 for
 * the hover highlight, borders and separator lines. The renderer is built on the color table. It
 * paints item backgrounds, separators and the strip background itself with solid fills. The table
 * supplies the colors for the parts the renderer leaves to its base class.
 */
using System.Drawing; 
using System.Windows.Forms;

namespace PDV.Desktop;

public partial class FormPdv : PDV.Desktop.FormLayoutPadrao
{
    // ==================== PALETA ====================
    private class PdvMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Passing the color table lets drawing that is not overridden below, such as menu borders
        /// and the dropdown background, pick up the same dark palette.
        /// </summary>
        public PdvMenuRenderer() : base(new PdvColorTable()) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = e.Item;
            var g = e.Graphics;
            // The rectangle starts at the origin because item backgrounds are painted relative to
            // the item's own top-left corner.
            var rect = new Rectangle(Point.Empty, item.Size);

            // Se o item estiver com o mouse em cima (Selected), usa a cor azul, senão escuro.
            using (var brush = new SolidBrush(item.Selected ? System.Drawing.Color.FromArgb(52, 73, 94) : System.Drawing.Color.FromArgb(44, 62, 80)))
            {
                g.FillRectangle(brush, rect);
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var g = e.Graphics;
            // Integer division centers the line, so an item 7 pixels high gets its line at y = 3.
            int y = e.Item.Height / 2;
            using (var pen = new Pen(System.Drawing.Color.FromArgb(52, 73, 94)))
            {
                g.DrawLine(pen, 0, y, e.Item.Width, y);
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(44, 62, 80)))
            {
                // AffectedBounds is the area being repainted, so only that area is filled.
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }
    }

    // Paleta de cores escuras para o menu
    private class PdvColorTable : ProfessionalColorTable
    {
        public override Color MenuBorder => System.Drawing.Color.FromArgb(52, 73, 94);
        /// <summary>
        /// A transparent item border keeps a selected item to a plain fill with no outline.
        /// </summary>
        public override Color MenuItemBorder => System.Drawing.Color.Transparent;
        public override Color MenuItemSelected => System.Drawing.Color.FromArgb(52, 73, 94);
        public override Color MenuItemSelectedGradientBegin => System.Drawing.Color.FromArgb(52, 73, 94);
        public override Color MenuItemSelectedGradientEnd => System.Drawing.Color.FromArgb(52, 73, 94);
        public override Color ToolStripDropDownBackground => System.Drawing.Color.FromArgb(44, 62, 80);
    }
}
