/*
 * Handles host events passed as an event name and an XML string: a COVID deletion, opening the
 * extractor window, and a vaccination deletion. The two delete events carry a second XML document
 * as Base64 inside the first, and its ids are hex-encoded text. Each one reads the patient's JSON
 * attachment through AllegatiAdapter, marks the entries whose MwId matches as ToBeDeleted, and
 * stores the attachment again under the same id.
 */
using Beans;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Millennium.PDS.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace MilleExtractor
{
    public class Notifications : IPdsNotification
    {
        /// <summary>
        /// The event names are compared exactly and one after another. They are distinct, so at
        /// most one branch runs, an unknown name does nothing, and the return value is always the
        /// empty string.
        /// </summary>
        public string Notification(string evento, string datiXml, string custom)
        {
            if (evento == "COVID_DEL")
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(datiXml);

                string eliminaCovid = Base64ToString(xmlDoc.SelectSingleNode("//covid/del").InnerText);
                // The same XmlDocument is reused: loading the decoded text replaces the outer
                // document, so all later queries run against the inner one.
                xmlDoc.LoadXml(eliminaCovid);
                string idAccertamento = ConvertHexToString(xmlDoc.SelectSingleNode("//Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
                string idPatient = ConvertHexToString(xmlDoc.SelectSingleNode("//Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
                string doctorId = ConvertHexToString(xmlDoc.SelectSingleNode("//Evento/Elenco_pazienti/PAZIENTE/MMG/id_medico_mw").InnerText);

                JsonGenericReference jsonGenericReference = null;
                IAllegatiAdapter<Allegato> adapter = new AllegatiAdapter(_connectionParams);
                // Page 0 of the text attachment with the fixed id "covid19" holds this patient's
                // JSON list; a null result leaves jsonGenericReference null.
                Allegato allegatoDb = adapter.GetAllegatoByID(idPatient, "covid19", 0, TipoAllegato.TESTO);
                if (allegatoDb != null)
                {
                    jsonGenericReference = JsonConvert.DeserializeObject<JsonGenericReference>(allegatoDb.Testo,
                           new JsonSerializerSettings
                           {
                               Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                               {
                                   // Marking every error handled makes Newtonsoft skip bad members
                                   // instead of throwing, so malformed text yields a partly filled
                                   // object or null rather than an exception.
                                   ev.ErrorContext.Handled = true;
                               }
                           });


                }

                // Covers both a missing attachment and text that gave null or no Data list, so the
                // code below always has a list.
                if (jsonGenericReference?.Data == null)
                {
                    jsonGenericReference = new JsonGenericReference();
                    jsonGenericReference.Data = new List<JsonGeneric>();
                }

                if (jsonGenericReference.Data.FindAll(d => d.MwId == idAccertamento).Count > 0)
                {
                    bool inviare = false;
                    foreach (JsonGeneric jsonGeneric in jsonGenericReference.Data.FindAll(d => d.MwId == idAccertamento))
                    {
                        // Only entries with a non-empty Id are flagged and trigger the deletion;
                        // entries without one are left as they are.
                        if (!String.IsNullOrEmpty(jsonGeneric.Id))
                        {

                            jsonGeneric.ToBeDeleted = true;
                            jsonGeneric.Deleted = false;
                            inviare = true;

                            try
                            {

                                AllegatiAdapter allegatoAdapter = new AllegatiAdapter(_connectionParams);
                                var allegati = allegatoAdapter.GetAllegatiByIDAccertamento(idPatient, idAccertamento);
                                // This runs once per flagged entry and fetches and deletes the
                                // patient's attachments for the same accertamento id each time.
                                // Any exception is swallowed, so the loop and the store still go
                                // ahead.
                                allegatoAdapter.Delete(allegati, new IdMwUser(doctorId), true);
                            }
                            catch (Exception)
                            {

                            }

                        }

                    }
                    // The attachment is rewritten only if some entry was flagged. Both dates are
                    // set to now, and the whole list is serialized back, including entries for
                    // other ids.
                    if (inviare)
                    {
                        List<Allegato> Allegati = new List<Allegato>() { new Allegato() { IdPazienteMw = Beans.IdMwPatient.GetIdMw(idPatient), IdMedico = Beans.IdMwUser.GetIdMw(doctorId), Id = "covid19", Testo = JsonConvert.SerializeObject(jsonGenericReference), DataInserimento = DateTime.Now, DataAggiornamento = DateTime.Now, Tipo = TipoAllegato.TESTO, Pagina = 0, Riferimento = "paziente" } };
                        adapter.Store(Allegati);
                    }


                }
            }
            if (evento == "START_MILLEEXTRACTOR")
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(datiXml);

                // The doctor id is hex-encoded, while username and password are plain text; these
                // three are required, whereas the three below use ?. so an absent element gives
                // null.
                string idMedico  = ConvertHexToString(xmlDoc.SelectSingleNode("//extractor/id_mw_medico_gate").InnerText); ;
                string userName = xmlDoc.SelectSingleNode("//extractor/username").InnerText;
                string password = xmlDoc.SelectSingleNode("//extractor/password").InnerText;
				string project = xmlDoc.SelectSingleNode("//extractor/project")?.InnerText;
                string patientId = xmlDoc.SelectSingleNode("//extractor/patientId")?.InnerText;
                string parameters = xmlDoc.SelectSingleNode("//extractor/parameters")?.InnerText;

                ExtractorGUI.OpenGUI(idMedico, userName, password, project, patientId, parameters);
            }
            if (evento == "ELIMINA_VACCINO")
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(datiXml);

				string eliminaVaccinoXml = Base64ToString(xmlDoc.SelectSingleNode("//vaccini/vaccino").InnerText);
				// The row id is read from the outer document before the reload replaces it with
				// the inner one.
				string rowId = xmlDoc.SelectSingleNode("//vaccini/row_id").InnerText;
				xmlDoc.LoadXml(eliminaVaccinoXml);
				string idVaccino = ConvertHexToString(xmlDoc.SelectSingleNode("//Evento/ELENCO_PARAMETRI/id_prescrizione_mw").InnerText);
				string idPatient = ConvertHexToString(xmlDoc.SelectSingleNode("//Evento/Elenco_pazienti/PAZIENTE/@id_paziente_mw").InnerText);
				string doctorId = ConvertHexToString(xmlDoc.SelectSingleNode("/Evento/Elenco_pazienti/PAZIENTE/MMG/id_medico_mw").InnerText);

				JsonReference jsonGenericReference = null;
				IAllegatiAdapter<Allegato> adapter = new AllegatiAdapter(_connectionParams);
				// Vaccination attachments are keyed by the row id from the event, not by a fixed
				// id, and have the kind (Input) that JalvebexImmunizations reads and writes.
				Allegato allegatoDb = adapter.GetAllegatoByID(idPatient, rowId, 0, TipoAllegato.Input);

				if (allegatoDb != null)

                {
                    jsonGenericReference = JsonConvert.DeserializeObject<JsonReference>(allegatoDb.Testo,
                           new JsonSerializerSettings
                           {
                               Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                               {
                                   ev.ErrorContext.Handled = true;
                               }
                           });


                }

                if (jsonGenericReference?.Data == null)
                {
                    jsonGenericReference = new JsonReference();
                    jsonGenericReference.Data = new List<JsonImmunization>();
                }

                if (jsonGenericReference.Data.FindAll(d => d.MwId == idVaccino).Count > 0)
                {
                    // Here every matching entry is flagged, with no check on its Id and no
                    // attachment deletion.
                    foreach (JsonImmunization jsonGeneric in jsonGenericReference.Data.FindAll(d => d.MwId == idVaccino))
                    {
                        jsonGeneric.ToBeDeleted = true;
                        jsonGeneric.Deleted = false;
                    }
                }
				// Stored even when no entry matched, so a missing attachment is written as an
				// empty Data list under the row id.
				List<Allegato> ListaAllegati = new List<Allegato>() { new Allegato() { IdPazienteMw = Beans.IdMwPatient.GetIdMw(idPatient), IdMedico = Beans.IdMwUser.GetIdMw(doctorId), Id = rowId, Testo = JsonConvert.SerializeObject(jsonGenericReference), DataInserimento = DateTime.Now, DataAggiornamento = DateTime.Now, Tipo = TipoAllegato.Input, Pagina = 0, Riferimento = "paziente" } };
                adapter.Store(ListaAllegati);
			}

            return string.Empty;
        }

        public static string Base64ToString(string base64string)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64string);
            // ISO-8859-1 maps each byte to the character with the same code, 0 to 255, so any byte
            // sequence decodes without replacement characters.
            return System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(base64EncodedBytes);
        }

        public static string ConvertHexToString(string HexValue)
        {
            // Each pair of hex digits becomes the character with that code: "4142" is 0x41 then
            // 0x42, giving "AB". The input is consumed two digits at a time, so it needs an even
            // length.
            string ConvertHexToString = "";

            while (HexValue.Length > 0)
            {
                ConvertHexToString += System.Convert.ToChar(System.Convert.ToInt64(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }

            return ConvertHexToString;
        }


        /// <summary>
        /// Set when the object is constructed from the string MilleDbCnnString returns; every
        /// adapter built in Notification uses it.
        /// </summary>
        private Utility.DBConnectionParams _connectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
    }
}
