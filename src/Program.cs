using System;
using System.Windows.Forms;

namespace MetaFoxGui
{
    internal static class Program
    {
        /// <summary>
        /// Remuxes the media files, folders and disc structures given as arguments, in one window.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new Form2(args));
        }
    }
}
