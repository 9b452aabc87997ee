/*
 * Fills the immunization grid from one of two sources, chosen by the form's chkEstrai checkbox.
 * When it is unchecked, the method reads the patient's stored JSON attachment from the database
 * and lists the entries selected by a cached predicate, flagged for deletion. When it is checked,
 * it fetches the patient's immunizations from the extractor's remote service and lists them as
 * ready. Both paths add to the shared immunizations list, which is then sorted, bound to the form
 * and used to enable or disable the send and print buttons.
 */
namespace App.Vaccinations
{
  using ilssBBwqnsyBcPtRLwI;
  using Beans;
  using Beans.Interface;
  using DAO;
  using MilleBridge;
  using MilleBridge.Adapter;
  using MilleBridge.Adapter.Interface;
  using MilleExtractor;
  using Newtonsoft.Json;
  using RestSharp;
  using System;
  using System.Data.Common;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Windows.Forms;


  internal partial class ImmunizationExtractor : IExtractor
  {
    public void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo, bool interactive = true)
    {
      DateTime startDate;
      DateTime endDate;
      DateTime date;
      DbProviderFactory factory;
      DbConnection connection;
      JsonReference reference;
      Allegato allegato;
      IPaziente paziente;
      // Unchecked means the stored attachment path; dateFrom and dateTo must then have values,
      // since reading Value on a null nullable throws InvalidOperationException.
      if (!extractorForm.chkEstrai.Checked)
      {
        // Rebuilding from year, month and day drops the time of day, so 14:30 on a given day
        // becomes midnight of that day.
        date = dateFrom.Value;
        int year = date.Year;
        date = dateFrom.Value;
        int month = date.Month;
        date = dateFrom.Value;
        startDate = new DateTime(year, month, date.Day);
        date = dateTo.Value;
        int num = date.Year;
        date = dateTo.Value;
        int num2 = date.Month;
        date = dateTo.Value;
        endDate = new DateTime(num, num2, date.Day);
        // A fresh data service is created and initialized on every call, before the views are
        // loaded from it.
        dataService = new NullPrescriptionExtractor();
        dataService.Initialize(extractorForm.PatientId, currentUser, startDate, endDate);
        LoadViews(dataService);
        using (MilleDbStorage storage = new MilleDbStorage(extractorForm.ConnectionString))
        {
          factory = storage.ProviderFactory;
          using (connection = extractorForm.CreateConnection(factory, extractorForm.ConnectionString)) {
          using (DbCommand dbCommand = connection.CreateCommand())
          {
            // Maps the current user's identifier to the patient key ID_PAZ that the attachment
            // lookup needs.
            dbCommand.CommandText = "select ID_PAZ from paziente where pazienteid = @pazienteid";
            DbParameter parameter = dbCommand.CreateParameter();
            parameter.ParameterName = "@pazienteid";
            // A null identifier is sent as DBNull, which matches no row under SQL null comparison,
            // so nothing is listed.
            parameter.Value = (object)currentUser.IdMw.IdStr ?? DBNull.Value;
            dbCommand.Parameters.Add(parameter);
            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
            {
              while (dbDataReader.Read())
              {
                reference = null;
                // Each matching row gets its own adapter, which looks up the JSON-text attachment
                // by that key and description.
                allegato = new AllegatiAdapter(extractorForm.ConnectionString).GetAllegatoByID(dbDataReader[0].ToString(), "Dettaglio Erogazione Vaccino", 0, TipoAllegato.TestoJson);
                if (allegato != null)
                {
                  // Deserialization uses the cached Error callback; rows with no attachment or a
                  // null result are skipped.
                  reference = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings
                  {
                    Error = DelegateCache.Instance.SuppressErrorContext
                  });
                }
                if (reference == null)
                {
                  continue;
                }
                // Only entries accepted by the cached predicate are listed, and the patient is
                // fetched again for each one.
                foreach (JsonImmunization item in reference.Data.FindAll(DelegateCache.Instance.IsMarkedForDeletion))
                {
                  paziente = extractorForm.GetPatientAdapter().GetPatientFromId(dbDataReader[0].ToString());
                  // Entries from this path are marked to send, with deletion status and an empty
                  // vaccination date.
                  immunizations.Add(new ImmunizationView
                  {
                    StatoImg = extractorForm.imageList1.Images[3],
                    DataVaccino = "",
                    Dettaglio = null,
                    Nome = paziente.Cognome + " " + paziente.Nome,
                    CodiceFiscale = paziente.CodiceFiscale,
                    NomeVaccino = item.ImmuDescription,
                    Id = item.ImmunizationId,
                    Stato = "Trasferita",
                    DaInviare = true,
                    Elimina = extractorForm.imageList1.Images[14],
                    InErrore = false,
                    StatoVaccino = enStati.Da_eliminare,
                    Paziente = paziente
                  });
                }
              }
            }
          }
        }
        }
      }
      else
      {
        // The checked path first clears both the binding source and the list, so only the service
        // results are shown.
        extractorForm.bindingSource.Clear();
        extractorForm.bindingSource.ResumeBinding();
        immunizations.Clear();
        extractorForm.dataGridView.DataSource = extractorForm.bindingSource;
        IPaziente paziente2 = extractorForm.GetPatientAdapter().GetPatientFromId(extractorForm.PatientId.IdStr);
        // The result is dynamic, so its members are resolved at runtime and a missing member
        // throws then.
        dynamic response = extractorInstance.Service.GetImmunizations(paziente2.CodiceFiscale, currentUser.CodiceFiscale, GetPeriodFilter());
        foreach (dynamic item2 in response.Items)
        {
          try
          {
            // Lets the form process pending messages while items are added one by one.
            Application.DoEvents();
            bool flag = false;
            // A failure while building one item is caught, and that item is skipped without
            // stopping the loop.
            immunizations.Add(new ImmunizationView
            {
              StatoImg = extractorForm.imageList1.Images[1],
              DataVaccino = (string)item2.start,
              Dettaglio = extractorForm.imageList1.Images[4],
              Nome = paziente2.Cognome + " " + paziente2.Nome,
              CodiceFiscale = paziente2.CodiceFiscale,
              NomeVaccino = string.Format("{0}  {1}", item2.brand, item2.antigenes),
              Dato = string.Format("{0} - {1}", Translate("" + item2.preferential_text), Translate("" + item2.vaccinator_name)),
              Id = (string)item2.id,
              Stato = "Pronta",
              DaInviare = false,
              Elimina = extractorForm.imageList1.Images[14],
              InErrore = flag
            });
          }
          catch (Exception)
          {
          }
        }
      }
      // Descending order on booleans puts true first: items in error come first, then those to
      // send, then the rest by name. ToList makes a new list, which is then bound.
      immunizations = immunizations.OrderByDescending(DelegateCache.Instance.IsInError).ThenByDescending(DelegateCache.Instance.IsToSend).ThenBy(DelegateCache.Instance.SelectName)
        .ToList();
      extractorForm.bindingSource.DataSource = immunizations;
      // Send and print are only enabled when at least one row exists.
      extractorForm.btnSend.Enabled = immunizations.Count > 0;
      extractorForm.lblTotali.Text = "Totali: " + immunizations.Count().ToString();
      extractorForm.btnStampa.Enabled = immunizations.Count > 0;
    }
  }
}
