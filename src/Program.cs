/*
 * Starts the Windows Forms application with visual styles and runs the upgrade form as its only
 * window.
 */
using System;
using System.Windows.Forms;


namespace Upgrade
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmUpgrade());
        }
    }
}
