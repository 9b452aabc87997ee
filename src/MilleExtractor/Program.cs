using System;
using System.IO;
using System.Windows.Forms;

namespace MilleExtractor
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// Does the host's part: passes one host event, named in args[0], with the XML read from the
        /// file named in args[1], to the plug-in's Notifications. START_MILLEEXTRACTOR opens the
        /// main form on its own thread, which keeps the program running until it is closed.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // As .NET does by default: an exception in a handler of the form is shown, and the window
            // stays open unless the user quits (Mono would end the form's loop).
            Application.ThreadException += (s, e) =>
            {
                using (var dialog = new ThreadExceptionDialog(e.Exception))
                    if (dialog.ShowDialog() == DialogResult.Abort)
                        Application.Exit();
            };
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: MilleExtractor.exe EVENTO file_evento.xml");
                return;
            }
            new Notifications().Notification(args[0], File.ReadAllText(args[1]), string.Empty);
        }
    }
}
