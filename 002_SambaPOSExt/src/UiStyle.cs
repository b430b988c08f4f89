using System.Drawing;
using System.Windows.Forms;

namespace SambaPOSExt
{
    /// <summary>
    /// The one look shared by the main window and the dialogs: calm colours on the form and a
    /// plain font on its controls.
    /// </summary>
    internal static class UiStyle
    {
        private static readonly Font PlainFont = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Color Background = Color.FromArgb(244, 247, 246);
        private static readonly Color Foreground = Color.FromArgb(31, 45, 48);

        /// <summary>
        /// Controls still showing the font they inherit take the plain font; a font set on
        /// purpose stays, with the controls inside it. The form's own font is left alone, so a
        /// form that scales with its font is not resized.
        /// </summary>
        internal static void Apply(Form form)
        {
            if (form == null) return;
            form.BackColor = Background;
            form.ForeColor = Foreground;
            ApplyFont(form, form.Font);
        }

        private static void ApplyFont(Control parent, Font inherited)
        {
            foreach (Control control in parent.Controls)
            {
                if (!control.Font.Equals(inherited)) continue;
                ApplyFont(control, control.Font);
                control.Font = PlainFont;
            }
        }
    }
}
