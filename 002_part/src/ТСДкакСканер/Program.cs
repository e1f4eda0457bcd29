using System;
using System.Windows.Forms;

namespace ТСДкакСканер
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // The main form builds its server endpoint from the configuration file when it is
            // created.
            Application.Run(new Form1());
        }
    }
}
