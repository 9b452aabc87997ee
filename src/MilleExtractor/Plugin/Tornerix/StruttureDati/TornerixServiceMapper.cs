/*
 * Nests the classes that model the JSON exchanged with the Tornerix service, keeping the lowercase
 * and underscored property names as field names. A PPIP request nests RequestPPIP, then
 * Publ_Prestazioni, then an Intestazione header with the sending doctor and a ListaPrestazioni.
 * Each patient in that list carries an identity and a list of performances. AccessToken and
 * Response are reply shapes.
 */
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security;

namespace MilleExtractor.Plugin.Tornerix.StruttureDati
{
    public class TornerixServiceMapper
    {
        /// <summary>
        /// Token reply: the token sits in data.token, and here err_status_message is a plain
        /// string.
        /// </summary>
        public class AccessToken
        {
            public bool status { get; set; }
            public string err_status_message { get; set; }
            public Data data { get; set; }
        }
        public class ErrStatusMessage
        {
            public string code { get; set; }
            public string description { get; set; }
        }

        public class Data
        {
            public string token { get; set; }
        }

        /// <summary>
        /// General reply: the error is an object with a code and a description, and data is
        /// untyped, so the caller must interpret its content.
        /// </summary>
        public class Response
        {
            public bool status { get; set; }
            public ErrStatusMessage err_status_message { get; set; }
            public object data { get; set; }
        }


        public class RequestPPIP
        {
            public Publ_Prestazioni Publ_Prestazioni { get; set; }
        }

        public class Publ_Prestazioni
        {
            public Intestazione Intestazione { get; set; }
            public ListaPrestazioni ListaPrestazioni { get; set; }
        }



        public class Intestazione
        {
            public string id_destinatario { get; set; }
            /// <summary>
            /// Dates are strings, so their format is whatever the code filling them writes.
            /// </summary>
            public string data_compilazione { get; set; }
            public string data_trasmissione { get; set; }
            public medico_inviante medico_inviante { get; set; }
        }

        public class medico_inviante
        {
            public string nome { get; set; }
            public string cognome { get; set; }
            public string codice_fiscale { get; set; }
            public string email { get; set; }
            public string id_anonimizzazione { get; set; }

        }

        public class ListaPrestazioni
        {
            public List<Paziente> Paziente { get; set; }
        }

        public class Paziente
        {
            public id_paziente id_paziente { get; set; }
            public List<prestazioni_paziente> prestazioni_paziente { get; set; }
        }

        public class id_paziente
        {
            public string nome { get; set; }
            public string cognome { get; set; }
            public string codice_fiscale { get; set; }
            public string id_anonimizzazione { get; set; }
        }
        public class prestazioni_paziente
        {
            /// <summary>
            /// All values are strings, including the id and the codes.
            /// </summary>
            public string id_prestazione_mw { get; set; }
            public string data_esecuzione { get; set; }
            public string codice_mw_pip { get; set; }
            public string codice_mw_tipo_pip { get; set; }
            public string nome_prestazione { get; set; }
        }


    }
}
