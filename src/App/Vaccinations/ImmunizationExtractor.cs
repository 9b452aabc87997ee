/*
 * Prepares an immunization extraction screen. Init stores the user and form, creates an object of
 * a type loaded by reflection, and calls one of its members dynamically with three codes taken
 * from the user. SetGUI fills the form's result grid with columns and sets a default date range.
 * SetGUI reads the form stored by Init, so Init has to run first. Without it, extractorForm is
 * null and SetGUI throws on its first access.
 */
using Beans;
using Microsoft.CSharp.RuntimeBinder;
using MilleExtractor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace App.Vaccinations
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Holds the object created by LoadExtractorInstance. Its type is only known at run time,
        /// so members are called on it through dynamic call sites.
        /// </summary>
        private object extractorInstance;

        /// <summary>
        /// The form whose grid, date pickers and check box SetGUI sets up. Init assigns it.
        /// </summary>
        private frmExtractor extractorForm;

        private DataAccess.VaccineSource dataService;

        /// <summary>
        /// Set by Init. Init later casts it to IPdsUser to read the three codes it passes on.
        /// </summary>
        private IUser currentUser;

        private List<ImmunizationView> immunizations;
        /// <summary>
        /// Stores the user and form before anything that can fail, so they stay set even if the
        /// later steps throw.
        /// </summary>
        public void Init(IUser user, frmExtractor form)
        {
            currentUser = user;
            extractorForm = form;
            try
            {
                // Runs first, because the call below needs extractorInstance.
                LoadExtractorInstance();
                // The call site lives in a static field, so it is built only on the first Init and
                // then reused by every instance and later call.
                if (ImmunizationExtractor.AdapterSites.WriteLogSite == null)
                {
                    // Binds a call with a discarded result and three arguments besides the target.
                    // Each of the three is bound by its compile-time string type, while the target
                    // object is bound by its run-time type.
                    ImmunizationExtractor.AdapterSites.WriteLogSite = System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object, string, string, string>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultDiscarded, StringTable.StringDecoder.Resolve(-117413912 ^ -117426658), null, typeof(ImmunizationExtractor), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[4]
                    {
                        Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null),
                        Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));
                }
                // Any exception in this block ends Init silently and the codes are not sent. That
                // includes a user that is not an IPdsUser or a member the loaded type lacks.
                ImmunizationExtractor.AdapterSites.WriteLogSite.Target(ImmunizationExtractor.AdapterSites.WriteLogSite, extractorInstance, ((IPdsUser)currentUser).CodiceFiscale, ((IPdsUser)currentUser).CodiceRegionale, ((IPdsUser)currentUser).CodiceAsl);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Leaves extractorInstance unchanged if anything fails, which means null when it has never
        /// been set. Examples are a missing file, a type that is not found, or a constructor that
        /// throws.
        /// </summary>
        private void LoadExtractorInstance()
        {
            try
            {
                // Assembly.LoadFrom takes a file path. GetType returns null when the named type is
                // absent, and Activator.CreateInstance then throws, which the catch below absorbs.
                Type type = Assembly.LoadFrom(StringTable.StringDecoder.Resolve(unchecked(836437807 + 1265994595) ^ 2102445622)).GetType(StringTable.StringDecoder.Resolve(1970680013 ^ 1970693129));
                // Activator.CreateInstance(Type) needs a public parameterless constructor.
                extractorInstance = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds eleven columns to the grid, and each call appends one more. The order of the Add
        /// calls is therefore the order of the columns on screen.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
            // DataPropertyName ties each column to a property of the bound row objects by name. If
            // no property matches, the column stays empty.
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(-1510882593 - 1825918147) ^ 958154104);
            dataGridViewColumn.Name = "";
            dataGridViewColumn.Width = 50;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1105909686 << 5 ^ 1029359032);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(-2146285818 ^ -2146274156);
            dataGridViewColumn.Width = 70;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(-31699237 << 2 ^ -126809870);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(168584698 ^ 168591142);
            dataGridViewColumn.Width = 160;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(-1434597672 ^ -1434585742);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(unchecked(90730769 - -1004570456) ^ 1095295867);
            dataGridViewColumn.Width = 120;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(-(-1485717035)) ^ 1485704675);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(608366628 ^ 608355270);
            dataGridViewColumn.Width = 430;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1683180065 ^ 1683192277);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(unchecked(-310585368 + -2078070017) ^ 1906325223);
            dataGridViewColumn.Width = 200;
            dataGridViewColumn.Visible = true;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewImageColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1970680013 ^ 1970668767);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(5608043 << 1 ^ 11210948);
            dataGridViewColumn.Width = 50;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1486445217 ^ 1486451267);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(unchecked(-(1952326053)) ^ -1952319815);
            dataGridViewColumn.Width = 70;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(190442265 + -1211748723) ^ -1021299824);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(566188297 << 1 ^ 1132369956);
            dataGridViewColumn.Width = 70;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            // A check-box column shows a bound boolean as a tick.
            dataGridViewColumn = new DataGridViewCheckBoxColumn();
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(~-1819924588 ^ 1819929667);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(~-264331588 ^ 264328573);
            dataGridViewColumn.Width = 70;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            // Only this last column gets red text.
            dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1034419668 ^ 1034406274);
            dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(1959497486 ^ 1959508824);
            dataGridViewColumn.Width = 300;
            extractorForm.dgvResults.Columns.Add(dataGridViewColumn);
            // Sets the range to run from the first day of the current month up to now. For
            // example, if today is the 17th, From is the 1st of the same month and To is the
            // present moment.
            extractorForm.dtpFrom.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            extractorForm.dtpTo.Value = DateTime.Now;
            // Makes visible a check box on the form.
            extractorForm.chkRSV.Visible = true;
        }
    }
}
