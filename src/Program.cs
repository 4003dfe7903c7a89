/*
 * Runs the main form with the command-line arguments on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace GalnoTro
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new mainForm(args));
        }
    }
}
