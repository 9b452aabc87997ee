/*
 * Connects an immunization export to a host extractor form and to an extractor object loaded at
 * runtime. Init must run first: it stores the user and form, loads an assembly and creates an
 * object from one of its types, then calls a method on that object by name, passing three codes
 * from the user. SetGUI then builds the grid columns and the default date range on the stored
 * form. Failures while loading or calling are caught and ignored, so the dynamic object may stay
 * null with no error shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using MilleExtractor;

namespace ImmunizationExport
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		public void Init(Beans.IUser user, frmExtractor form)
		{
			this.currentUser = user;
			this.extractorForm = form;
			// Any exception here is swallowed, so Init returns normally even when loading, the
			// cast of the user or the dynamic call fails.
			try
			{
				this.LoadExtractorAssembly();
				// The call site is static, so it is built once and then reused by every instance.
				bool flag = ImmunizationExtractor.initCallSite == null;
				if (flag)
				{
					ImmunizationExtractor.initCallSite = System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object, string, string, string>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultDiscarded, StringResolver.StringResolver.sRMGQ1pKmy(987957614 ^ 987982912), null, typeof(ImmunizationExtractor), new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[]
					{
						Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null),
						Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
						Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
						Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null)
					}));
				}
				// Binding happens at runtime against the loaded object's actual type. If
				// LoadExtractorAssembly left extractorInstance null, or the user is not a
				// Beans.IPdsUser, this line throws and the catch above absorbs it.
				ImmunizationExtractor.initCallSite.Target(ImmunizationExtractor.initCallSite, this.extractorInstance, ((Beans.IPdsUser)this.currentUser).CodiceFiscale, ((Beans.IPdsUser)this.currentUser).CodiceRegionale, ((Beans.IPdsUser)this.currentUser).CodiceAsl);
			}
			catch (Exception)
			{
			}
		}

		private void LoadExtractorAssembly()
		{
			try
			{
				// If GetType finds no matching type it returns null, and CreateInstance then
				// throws. The catch leaves extractorInstance at null.
				Type type = Assembly.LoadFrom(StringResolver.StringResolver.sRMGQ1pKmy(-579612543 ^ -579619363)).GetType(StringResolver.StringResolver.sRMGQ1pKmy(1629416063 ^ 1629392643));
				this.extractorInstance = Activator.CreateInstance(type);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Adds eleven columns in a fixed order, so the display order of the grid follows the order
		/// of these Add calls. Each DataPropertyName must match a property of the bound row objects
		/// for its cell to fill.
		/// </summary>
		public void SetGUI()
		{
			DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(1551237014 ^ 1551224310);
			// The first image column has an empty name, so it shows no header text.
			dataGridViewColumn.Name = "";
			dataGridViewColumn.Width = 50;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(-287180144 ^ -287192860);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(-1509325709 ^ -1509312771);
			dataGridViewColumn.Width = 70;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(~-1600918091 ^ 1600921808);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(1935524608 >> 5 ^ 60487616);
			dataGridViewColumn.Width = 160;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(unchecked(-251283146 + 986206517) ^ 734935245);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(~-1600918091 ^ 1600915524);
			dataGridViewColumn.Width = 120;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(1687047049 ^ 1687058765);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(~-1615220505 ^ 1615232454);
			dataGridViewColumn.Width = 430;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(858627333 ^ 858632181);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(1543361504 ^ 1543364892);
			dataGridViewColumn.Width = 200;
			// Visible is already true by default for a new column, so this line keeps the column
			// shown as usual.
			dataGridViewColumn.Visible = true;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(1677462100 ^ 1677474138);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(-1972729283 ^ -1972717261);
			dataGridViewColumn.Width = 50;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(1497177278 >> 1 ^ 748595585);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(~395933013 ^ -395924108);
			dataGridViewColumn.Width = 70;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(unchecked(979136954 + 1621460100) ^ -1694376180);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(-(-1241631171) ^ 1241637105);
			dataGridViewColumn.Width = 70;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewCheckBoxColumn();
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(1951649075 << 4 ^ 1161617428);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(682134250 ^ 682146256);
			dataGridViewColumn.Width = 70;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			// Only this last text column draws its cells in red.
			dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
			dataGridViewColumn.DataPropertyName = StringResolver.StringResolver.sRMGQ1pKmy(-1755321350 >> 3 ^ -219427283);
			dataGridViewColumn.Name = StringResolver.StringResolver.sRMGQ1pKmy(-1856255447 ^ -1856243333);
			dataGridViewColumn.Width = 300;
			this.extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			// The range starts at midnight on day 1 of the current month. For example, on the 17th
			// the start is the 1st at midnight and the end, set on the next line, is the 17th at
			// the current time.
			this.extractorForm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			this.extractorForm.dpDataA.Value = DateTime.Now;
		}

		/// <summary>
		/// Binds a call that discards its result and takes one dynamic receiver and three string
		/// arguments, matching the call in Init.
		/// </summary>
		private static System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, object, string, string, string>> initCallSite;

		/// <summary>
		/// Stays null until LoadExtractorAssembly creates the object.
		/// </summary>
		private object extractorInstance = null;

		/// <summary>
		/// Assigned only in Init; SetGUI dereferences it, so calling SetGUI before Init throws a
		/// NullReferenceException.
		/// </summary>
		private frmExtractor extractorForm;

		private ContactBatch dataContext;

		/// <summary>
		/// Init casts this to Beans.IPdsUser to read the three codes it passes on.
		/// </summary>
		private Beans.IUser currentUser;

		private List<ImmunizationView> immunizations;
	}
}
