using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilleExtractor.Tests
{
    /// <summary>
    /// Builds the main form as ExtractorGUI does, and answers the message boxes it raises (they are
    /// modal): each box's text is kept in Messages and answered by Answer.
    /// </summary>
    internal sealed class FormHarness : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public Func<string, DialogResult> Answer = text => DialogResult.OK;
        private readonly Timer timer;

        public FormHarness()
        {
            // The plug-ins load the regional client libraries and data files from the current folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            timer = WhenOpen(f => f.GetType().Name == "MessageBoxForm", box =>
            {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) ?? box.Text;
                Messages.Add(text);
                box.DialogResult = Answer(text);
            }, once: false);
        }

        /// <summary>Starts the regional services' stand-in in this process, on the settings' port.</summary>
        public static void StartServices() => RegionalServices.Server.Start(RegionalServices.Server.ConfiguredPort);

        /// <summary>The form of ExtractorGUI.OpenGUI, shown when it may be.</summary>
        public frmExtractor Open(string userId, string project, string patientId = null)
        {
            frmExtractor form = null;
            // The constructor may raise a message box: let the timer answer it.
            form = new frmExtractor(userId, "", "", project, patientId, null);
            if (form.isActivable)
            {
                form.Show();
                Application.DoEvents();
            }
            return form;
        }

        /// <summary>
        /// Acts as the user on the modal dialogs that match while they are open (the first one only,
        /// when once); stop the timer it returns when the dialogs are done.
        /// </summary>
        public static Timer WhenOpen(Func<Form, bool> isDialog, Action<Form> user, bool once = true)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(isDialog).ToList())
                {
                    if (once) timer.Stop();
                    user(dialog);
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>Runs SQL on the stand-in database; the first column of the first row, if any.</summary>
        public static object Sql(string sql, params (string name, object value)[] parameters)
        {
            using (var conn = new Npgsql.NpgsqlConnection(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()).ConnectionString()))
            using (var cmd = new Npgsql.NpgsqlCommand(sql, conn))
            {
                conn.Open();
                foreach (var (name, value) in parameters)
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        public static List<DataGridViewRow> Rows(frmExtractor form) => form.dgvExtractedData.Rows.Cast<DataGridViewRow>().ToList();

        public static string Cell(DataGridViewRow row, string column) => Convert.ToString(row.Cells[column].Value);

        public void Dispose()
        {
            timer.Stop();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                f.Dispose();
        }
    }
}
