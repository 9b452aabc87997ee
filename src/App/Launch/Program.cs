namespace App.Launch {
    using System;
    using System.Windows.Forms;

    static class Program {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        [STAThread]
        static void Main() {
            // This must run before any window or control is created, because setting the
            // text-rendering default after that throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
