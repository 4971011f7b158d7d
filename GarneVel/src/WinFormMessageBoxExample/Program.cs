/*
 * Shows two WinFormMessageBox dialogs in turn, first an OK box and then a Yes/No box with a
 * three-line message, each at a fixed size, and prints what each one returned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DeployAssistant;

namespace WinFormMessageBoxExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var ok = WinFormMessageBox.Show(null, "Library", "The library is up to date.", MessageBoxButtons.OK, new Size(400, 170));
            Console.WriteLine($"OK box answered: {ok}");
            var yesNo = WinFormMessageBox.Show(null, "Library update",
                "A new version of the library is ready.\nIt takes about two minutes.\nUpdate now?", MessageBoxButtons.YesNo, new Size(430, 230));
            Console.WriteLine($"Yes/No box answered: {yesNo}");
        }
    }
}
