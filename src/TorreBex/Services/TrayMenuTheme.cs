/*
 * Gives a tray ContextMenuStrip a dark look: Apply sets colors, font, padding and 92% opacity,
 * swaps in a custom renderer backed by a color table, and clips the menu to a rounded rectangle
 * each time it opens. The renderer paints item backgrounds, separators and text itself and draws
 * no border, so the rounded Region is the only outline.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorreBex.Services
{
    internal static class TrayMenuTheme
    {
        /// <summary>
        /// Shared palette: Navy for backgrounds, Surface for hovered items, Line for separators,
        /// Muted for disabled text, Accent for the selection bar.
        /// </summary>
        internal static readonly Color Navy = Color.FromArgb(1, 26, 50);
        internal static readonly Color Surface = Color.FromArgb(5, 40, 74);
        internal static readonly Color Line = Color.FromArgb(28, 79, 122);
        internal static readonly Color Muted = Color.FromArgb(136, 167, 200);
        internal static readonly Color Accent = Color.FromArgb(23, 138, 243);

        /// <summary>
        /// A null menu is ignored; item padding and colors apply only to items present at this
        /// call.
        /// </summary>
        public static void Apply(ContextMenuStrip menu)
        {
            if (menu == null)
                return;

            menu.Renderer = new TrayMenuRenderer();
            menu.BackColor = Navy;
            menu.ForeColor = Color.White;
            menu.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = false;
            menu.Padding = new Padding(0, 6, 0, 6);
            menu.DropShadowEnabled = false;
            menu.AllowTransparency = true;
            // Opacity only takes effect because AllowTransparency is set just above.
            menu.Opacity = 0.92;

            foreach (ToolStripItem item in menu.Items)
            {
                if (item is ToolStripSeparator separator)
                {
                    separator.Margin = new Padding(10, 4, 10, 4);
                    continue;
                }

                item.Padding = new Padding(6, 6, 24, 6);
                // The renderer also picks text color on every paint, so an item enabled or
                // disabled later still gets the right text color.
                item.ForeColor = item.Enabled ? Color.White : Muted;
            }

            // The region is built from the size at open time, so the rounded clip follows the
            // menu's current layout.
            menu.Opened += (sender, args) => ApplyRoundedRegion(menu);
        }

        private static void ApplyRoundedRegion(ContextMenuStrip menu)
        {
            using (var path = RoundedRectangle(new Rectangle(Point.Empty, menu.Size), 8))
                menu.Region = new Region(path);
        }

        /// <summary>
        /// Radius 8 gives diameter 16; for 200x100 bounds the arcs sit at (0,0), (183,0), (183,83)
        /// and (0,83), the -1 keeping the right and bottom arcs inside the last pixel.
        /// </summary>
        private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Y, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// UseSystemColors is turned off so these overrides are used instead of system colors.
        /// </summary>
        private sealed class TrayMenuColors : ProfessionalColorTable
        {
            public TrayMenuColors()
            {
                UseSystemColors = false;
            }

            public override Color ToolStripDropDownBackground => Navy;
            public override Color MenuBorder => Navy;
            public override Color MenuItemBorder => Surface;
            public override Color MenuItemSelected => Surface;
            public override Color MenuItemSelectedGradientBegin => Surface;
            public override Color MenuItemSelectedGradientEnd => Surface;
            public override Color MenuItemPressedGradientBegin => Surface;
            public override Color MenuItemPressedGradientEnd => Surface;
            public override Color ImageMarginGradientBegin => Navy;
            public override Color ImageMarginGradientMiddle => Navy;
            public override Color ImageMarginGradientEnd => Navy;
            public override Color SeparatorDark => Line;
            public override Color SeparatorLight => Line;
        }

        private sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
        {
            public TrayMenuRenderer() : base(new TrayMenuColors())
            {
                // Square renderer corners; the rounding comes only from the menu Region.
                RoundedEdges = false;
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled ? Color.White : Muted;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                var bounds = new Rectangle(Point.Empty, e.Item.Size);
                // Unselected and disabled items are filled with Navy, so a disabled item never
                // shows a hover highlight.
                if (!e.Item.Selected || !e.Item.Enabled)
                {
                    using (var brush = new SolidBrush(Navy))
                        e.Graphics.FillRectangle(brush, bounds);
                    return;
                }

                using (var brush = new SolidBrush(Surface))
                    e.Graphics.FillRectangle(brush, bounds);
                // A 3-pixel Accent bar on the left edge marks the selected item.
                using (var accent = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(accent, new Rectangle(bounds.X, bounds.Y, 3, bounds.Height));
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                var bounds = new Rectangle(Point.Empty, e.Item.Size);
                // A single line across the full item width at its vertical middle; side spacing
                // comes from the separator Margin set in Apply.
                using (var pen = new Pen(Line))
                    e.Graphics.DrawLine(pen, bounds.Left, bounds.Height / 2, bounds.Right, bounds.Height / 2);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                // ContextMenuStrip.Region already supplies the rounded outline.
                // Avoid drawing a rectangular border inside that rounded region.
            }
        }
    }
}
