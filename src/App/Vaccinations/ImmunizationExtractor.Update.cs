/*
 * Sends one vaccination to a remote service through a dynamically typed call on the extractor
 * instance. When the reply carries an outcome with the expected status, it records the
 * administration through a vaccine adapter and marks the view row as sent. Otherwise it marks the
 * row as failed, using the exception message or the returned error descriptions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Beans;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter;
using MilleExtractor;

namespace App.Vaccinations
{
  internal partial class ImmunizationExtractor : IExtractor
  {
    /// <summary>
    /// Returns true only on the success branch, and mutates the view on every path that reaches a
    /// result.
    /// </summary>
    private bool TrySendVaccination(ImmunizationView view, Beans.Vaccino vaccine, string firstValue, string secondValue, string thirdValue, string fourthValue
      , IPaziente patient, bool flag, string lastValue)
    {
      // Stays null when the call throws, so the null-conditional checks below skip both the
      // success branch and the error-list branch.
      dynamic result = null;
      try
      {
        // Because the call is bound at runtime, a wrong member name or argument list throws here
        // and lands in the catch, as does a null FornitoDaAsl.
        result = ((dynamic)extractorInstance).Service.DeterminaEsitoVaccinata(
          view.Id,
          flag,
          secondValue,
          vaccine.CodiceCodifa,
          patient.CodiceFiscale, // codice fiscale
          currentUser.CodiceFiscale,
          StringTable.StringDecoder.Resolve(-403207453 ^ -403187573) + currentUser.CodiceAsl,
          firstValue,
          vaccine.DataEsecuzione?.ToString(StringTable.StringDecoder.Resolve(-1365205519 ^ -1365210751)),
          vaccine.FornitoDaAsl.Value ? StringTable.StringDecoder.Resolve(unchecked(1016951918 + 1074048807) ^ 2090996519) : StringTable.StringDecoder.Resolve(1683180065 ^ 1683192571),
          thirdValue,
          fourthValue,
          MapInoculationSite(vaccine).Item1,
          RoVxW2Ldub(),
          MapAdministrationRoute(vaccine).Item1,
          lastValue,
          vaccine.Luogo == Beans.LuogoEsecuzioneVaccino.StatoEstero ? StringTable.StringDecoder.Resolve(314153953 ^ 314170239) : StringTable.StringDecoder.Resolve(-1115278635 ^ 673028775 ^ -1784944250),
          vaccine.CodiceVaccino.StartsWith(StringTable.StringDecoder.Resolve(~1200833343 ^ -1200868590)) ? patient.Cellulare : string.Empty,
          vaccine.CodiceVaccino.StartsWith(StringTable.StringDecoder.Resolve(165365042 ^ 165399264)) ? patient.Email : string.Empty
        );
      }
      catch (Exception e)
      {
        // Image index 2 marks an error row and index 1 marks a sent row.
        view.StatoImg = extractorForm.imageList1.Images[2];
        view.Errore = e.Message;
        view.InErrore = true;
      }

      if (result?.Esito != null && result.Esito.Stato == StringTable.StringDecoder.Resolve(638761080 ^ 638758594))
      {
        IVaccinoAdapter<Beans.Vaccino> vaccinoAdapter = new VaccinoAdapter(extractorForm._connectionParams);
        // Only the text before the first '|' of the first reason is kept, so "A|B" gives "A".
        string motivo_ass = vaccine.MotivoVaccinazione.Count > 0
          ? vaccine.MotivoVaccinazione[0].Split('|')[0] : "";

        // This call sits outside the try, so a failure here reaches the caller before the view is
        // updated.
        vaccinoAdapter.PostSomministrazione(
          vaccine.IdPazienteMw.IdStr,
          vaccine.Id,
          vaccine.SitoInoculo,
          vaccine.ViaDiSomministrazione,
          vaccine.CampagnaVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.Resolve(unchecked(-(-1357869082)) ^ 1357852804) : StringTable.StringDecoder.Resolve(1105909686 << 5 ^ 1029355316),
          vaccine.PercorsoVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.Resolve(-293459701 ^ -293443179) : StringTable.StringDecoder.Resolve(-1167636571 ^ -1167653295),
          result.Esito.Id,
          motivo_ass,
          vaccine.CodicePip,
          vaccine.CodiceIstatLuogoVaccinazione,
          vaccine.CodiceDistrettoLuogoVaccinazione,
          vaccine.Oscurato.GetValueOrDefault()
        );

        // Stores the id returned by the service on the row.
        view.Id = result.Esito.Id;
        view.DaInviare = false;
        view.StatoImg = extractorForm.imageList1.Images[1];
        view.StatoVaccino = enStati.Inviato;
        view.InErrore = false;
        view.Errore = "";
        view.Stato = view.StatoVaccino.ToString();
        return true;
      }
      else
      {
        if (result?.Errori != null && result.Errori.Count > 0)
        {
          foreach (var errore in result.Errori)
          {
            // Each description is appended to the text already in Errore, with a separator before
            // it.
            view.Errore = view.Errore + StringTable.StringDecoder.Resolve(261865460 ^ 261850598) + errore.Descrizione;
          }
          view.InErrore = true;
          view.StatoImg = extractorForm.imageList1.Images[2];
        }

        return false;
      }
    }
  }
}
