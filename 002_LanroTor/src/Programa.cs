/*
 * Entry point of the installer: turns on visual styles, runs the wizard with the command-line
 * switches and returns the exit code that the unattended run leaves in Environment.ExitCode.
 */
using System;
using System.Windows.Forms;

namespace LanroTor
{
    static class Programa
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Asistente(args));
            return Environment.ExitCode;
        }
    }
}
