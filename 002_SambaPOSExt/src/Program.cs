using System;
using System.Linq;
using System.Windows.Forms;

namespace SambaPOSExt
{
    static class Program
    {
        /// <summary>
        /// The switch the native host passes when it starts this program to embed its window.
        /// </summary>
        internal const string EmbeddedSwitch = "--embedded";
        /// <summary>
        /// As the first argument, runs one printer test and exits without opening a window:
        /// --print-test &lt;result file&gt; Network|Windows &lt;address or printer&gt; &lt;port&gt; [blank lines].
        /// </summary>
        internal const string PrintTestSwitch = "--print-test";

        /// <summary>
        /// True when the native host started this program to embed its window.
        /// </summary>
        internal static bool IsEmbeddedMode;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == PrintTestSwitch)
            {
                PrinterTestCommand.Run(args);
                return;
            }
            IsEmbeddedMode = args.Contains(EmbeddedSwitch);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain(OfflineActivation.IsActivated()));
        }
    }
}
