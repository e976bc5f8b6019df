using System;
using System.Windows.Forms;

namespace GTAAdvanceLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Before the form is created, because its constructor reads whether the files are
            // ready.
            GameFiles.AdoptLooseFiles();
            Application.Run(new LauncherForm());
        }
    }
}
