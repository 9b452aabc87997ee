/*
 * Opens the extractor form on its own STA thread or, if one is already open, maximizes it and
 * brings it to the front. The static closed flag is the state shared between calls: the worker
 * thread clears it before building the form and sets it again after the modal dialog returns or
 * construction fails, so a later call starts a fresh thread. Errors on either thread are logged
 * and not rethrown.
 */
using System;
using System.Threading;


namespace MilleExtractor
{
    public class ExtractorGUI
    {
        /// <summary>
        /// True while no form thread is running; it starts true so the first call opens a form.
        /// </summary>
        private static bool closed = true;
        private static frmExtractor frmextractor = null;
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ExtractorGUI));

        public static void OpenGUI(string userId, string username = "", string password = "", string project = "", string patientId = "", string parameters = "")
        {
            try
            {
                if (closed == false)
                {
                    //If form is open, show it on top
                    frmextractor.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    frmextractor.BringToFront();
                    frmextractor.Activate();
                }
                else
                {
                    Thread frm = new Thread(() =>
                    {
                        closed = false;
                        try
                        {
                            //Open a new form on new thread
                            frmextractor = new frmExtractor(userId, username, password, project, patientId, parameters);
                            // The form is shown only when its isActivable is set; otherwise the
                            // thread ends at once and closed returns to true.
                            if (frmextractor.isActivable)
                            {
                                // ShowDialog blocks this worker thread until the form closes, so
                                // closed is reset only after that.
                                frmextractor.ShowDialog();
                                
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                        closed = true;
                    });

                    // Windows Forms requires the thread that owns a form to be in a
                    // single-threaded apartment.
                    frm.SetApartmentState(ApartmentState.STA);
                    frm.Start();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
    }
}
