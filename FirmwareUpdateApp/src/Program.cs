/*
 * Starts the firmware update window on an STA thread and hands it the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace FirmwareUpdateApp
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new FirmwareUpdateForm(args));
        }
    }
}
