// TEMPORARY build skeleton (signatures only) for the start issue's types; replaced by the real files.
using System;
using System.Windows.Forms;
namespace SambaPOSExt
{
    static class Program { internal static bool IsEmbeddedMode; [STAThread] static void Main(string[] args) { throw new NotImplementedException(); } }
    static class OfflineActivation
    {
        internal static bool IsActivated() { throw new NotImplementedException(); }
        internal static bool EnsureActivated(IWin32Window owner) { throw new NotImplementedException(); }
        internal static bool EnsureSettingsAccess(IWin32Window owner) { throw new NotImplementedException(); }
        internal static bool HasSuitSession() { throw new NotImplementedException(); }
    }
    sealed class CloseAuthorizationForm : Form { }
    sealed class FormSetting : Form { }
    public partial class FormMain { private void InitializeComponent() { throw new NotImplementedException(); } }
}
