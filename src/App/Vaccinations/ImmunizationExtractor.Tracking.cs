/*
 * Merges one immunization into a per-patient JSON list kept as a vaccination-type attachment, then
 * writes the whole list back. SaveImmunization reads the existing attachment through
 * AllegatiAdapter, deserializes its text into a JsonReference, and either adds a new
 * JsonImmunization or updates every entry with the same ImmunizationId. It then serializes the
 * list into a fresh Allegato and stores it. It relies on the extractorForm connection and
 * currentUser held elsewhere in the partial class.
 */
namespace App.Vaccinations
{
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using MilleBridge.Adapter;
    using Beans;
    using MilleBridge.Adapter.Interface;
    using MilleExtractor;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// codes.Item1 is written into the check data string; codes.Item2 is not used here.
        /// </summary>
        private void SaveImmunization(ImmunizationView iView, Vaccino vaccine, Tuple<string, string> codes)
        {
            JsonReference jRef = null;
            AllegatiAdapter allegatiAdapter = new AllegatiAdapter(this.extractorForm.Connection);
            Allegato allegato = allegatiAdapter.GetAllegatoByID(iView.Paziente.IdMw.IdStr, StringTable.StringDecoder.Resolve(-921272669 ^ -921243035), 0, Beans.TipoAllegato.Vaccinazioni);

            if (allegato != null)
            {
                // Every deserialization error is marked handled, so unreadable text yields a
                // partial or null object instead of throwing.
                jRef = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings {
                    Error = delegate(Object sender, ErrorEventArgs args)
                    {
                        args.ErrorContext.Handled = true;
                    }
                });
            }

            // Covers both a missing attachment and text that deserialized to null, starting an
            // empty list.
            if (jRef == null)
            {
                jRef = new JsonReference();
                jRef.Data = new List<JsonImmunization>();
            }

            //update or add immunizazion found
            if (jRef.Data.FindAll(imm => imm.ImmunizationId == iView.Id).Count == 0)
            {
                jRef.Data.Add(new JsonImmunization()
                {
                    Deleted = false,
                    ImmuCheckData = string.Format(StringTable.StringDecoder.Resolve(1936924145 ^ 1936954255), vaccine.DataEsecuzione, vaccine.CodiceCodifa, codes.Item1, vaccine.FornitoDaAsl, vaccine.Lotto, vaccine.SitoInoculo, vaccine.ViaDiSomministrazione),
                    ImmunizationId = iView.Id,
                    ImmuDescription = vaccine.Nome + StringTable.StringDecoder.Resolve(-689392860 ^ -689403594) + vaccine.Descrizione,
                    PatientId = vaccine.IdPazienteMw.IdStr,
                    MwId = vaccine.Id,
                    ToBeDeleted = false,
                    Error = iView.Errore
                });
            }
            else
            {
                foreach (JsonImmunization immun in jRef.Data.FindAll(imm => imm.ImmunizationId == iView.Id))
                {
                    try
                    {
                        immun.Error = iView.Errore;
                        immun.MwId = vaccine.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // A pending deletion becomes Deleted only when the view is not in error;
                    // otherwise the flag stays set so a later save can complete it.
                    if (immun.ToBeDeleted)
                    {
                        if (!iView.InErrore) //delete when no error occurs
                        {
                            immun.ToBeDeleted = false;
                            immun.Deleted = true;
                        }
                    }
                    else
                    {
                        // Entries not pending deletion get their check data rebuilt from the
                        // current vaccine fields.
                        immun.ImmuCheckData = string.Format(StringTable.StringDecoder.Resolve(-117166801 ^ -117136559), vaccine.DataEsecuzione, vaccine.CodiceCodifa, codes.Item1, vaccine.FornitoDaAsl, vaccine.Lotto, vaccine.SitoInoculo, vaccine.ViaDiSomministrazione);
                    }
                }
            }

            // The full serialized list is stored as a single page-0 vaccination attachment, with
            // both timestamps set to the current time.
            List<Allegato> lsAl = new List<Allegato>();
            Allegato al = new Allegato();
            al.IdPazienteMw = iView.Paziente.IdMw;
            al.IdMedico = currentUser.IdMw;

            al.Id = StringTable.StringDecoder.Resolve(1936924145 ^ 1936953655);
            al.Testo = JsonConvert.SerializeObject(jRef);
            al.DataInserimento = DateTime.Now;
            al.DataAggiornamento = DateTime.Now;
            al.Tipo = Beans.TipoAllegato.Vaccinazioni;
            al.Pagina = 0;
            al.Riferimento = StringTable.StringDecoder.Resolve(unchecked(963490597 - 1758569519) ^ -795074214);
            lsAl.Add(al);
            allegatiAdapter.Store(lsAl, false);
        }
    }
}
