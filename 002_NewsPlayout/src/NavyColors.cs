/*
 * Supplies the colours a ProfessionalToolStripRenderer uses for menus, toolbars and status strips,
 * returning fixed colours for every overridden property. The menu, tool and status strips use two
 * near-black shades, hovering uses a slightly lighter grey, and a green accent marks borders and
 * pressed buttons. Drop-down menus, by contrast, keep light colours.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NewsPlayout
{
    internal class NavyColors : ProfessionalColorTable
    {
        /// <summary>
        /// Palette shared by the overrides: N1 for menu and status strips, N2 for toolbars, Hov for
        /// hover, Hi the green accent, Hi2 for checked buttons.
        /// </summary>
        static readonly Color N1 = Color.FromArgb(26, 28, 31), N2 = Color.FromArgb(34, 36, 40),
            Hi = Color.FromArgb(47, 158, 87), Hi2 = Color.FromArgb(42, 45, 50),
            Hov = Color.FromArgb(44, 48, 54);
        /// <summary>
        /// Begin and end return the same colour, so each strip paints flat instead of as a
        /// gradient.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return N1; } }
        public override Color MenuStripGradientEnd { get { return N1; } }
        public override Color ToolStripGradientBegin { get { return N2; } }
        public override Color ToolStripGradientMiddle { get { return N2; } }
        public override Color ToolStripGradientEnd { get { return N2; } }
        public override Color ToolStripBorder { get { return N2; } }
        public override Color StatusStripGradientBegin { get { return N1; } }
        public override Color StatusStripGradientEnd { get { return N1; } }
        /// <summary>
        /// A pale blue selection colour, unlike the dark Hov used by the gradient selection
        /// properties below.
        /// </summary>
        public override Color MenuItemSelected { get { return Color.FromArgb(219, 234, 254); } }
        public override Color MenuItemSelectedGradientBegin { get { return Hov; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hov; } }
        public override Color MenuItemPressedGradientBegin { get { return N2; } }
        public override Color MenuItemPressedGradientEnd { get { return N2; } }
        /// <summary>
        /// Hovered menu items and buttons get a green outline.
        /// </summary>
        public override Color MenuItemBorder { get { return Hi; } }
        public override Color MenuBorder { get { return Color.FromArgb(203, 213, 225); } }
        public override Color ButtonSelectedHighlight { get { return Hov; } }
        public override Color ButtonSelectedGradientBegin { get { return Hov; } }
        public override Color ButtonSelectedGradientMiddle { get { return Hov; } }
        public override Color ButtonSelectedGradientEnd { get { return Hov; } }
        public override Color ButtonSelectedBorder { get { return Hi; } }
        /// <summary>
        /// Checked buttons use Hi2, a grey between N2 and Hov.
        /// </summary>
        public override Color ButtonCheckedGradientBegin { get { return Hi2; } }
        public override Color ButtonCheckedGradientMiddle { get { return Hi2; } }
        public override Color ButtonCheckedGradientEnd { get { return Hi2; } }
        public override Color ButtonCheckedHighlight { get { return Hi2; } }
        /// <summary>
        /// Pressed buttons fill fully with the green accent.
        /// </summary>
        public override Color ButtonPressedGradientBegin { get { return Hi; } }
        public override Color ButtonPressedGradientMiddle { get { return Hi; } }
        public override Color ButtonPressedGradientEnd { get { return Hi; } }
        /// <summary>
        /// The dark separator line is lighter than N2 so it shows against the toolbar, while the
        /// light line blends into it.
        /// </summary>
        public override Color SeparatorDark { get { return Color.FromArgb(54, 58, 64); } }
        public override Color SeparatorLight { get { return N2; } }
        /// <summary>
        /// Drop-down menus get a white background and a pale image margin, so they stay light while
        /// the strips are dark.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Color.White; } }
        public override Color ImageMarginGradientBegin { get { return Color.FromArgb(244, 246, 251); } }
        public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(244, 246, 251); } }
        public override Color ImageMarginGradientEnd { get { return Color.FromArgb(244, 246, 251); } }
    }
}
