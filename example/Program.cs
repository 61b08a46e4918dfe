using System;
using System.Windows.Forms;

namespace Example
{
    // Does the host's part in starting the plug-in, and no more.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new KmlImportPlugin.KmlImport().RunOnStart();
            Application.Run(gdGCS.MainView.GetInstance());
        }
    }
}
