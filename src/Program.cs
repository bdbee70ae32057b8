/*
 * Runs the VpAdminUpdate form on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace VerticalPlatformAdminUpdate
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new VpAdminUpdate());
        }
    }
}
