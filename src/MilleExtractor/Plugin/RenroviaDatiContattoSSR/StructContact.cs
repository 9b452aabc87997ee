/*
 * Request, response and error bodies for sending a patient's mobile number and email, with
 * property names in lowercase as written, so a serializer that uses them unchanged produces those
 * field names. The phone and email owners are nested objects holding only an id, and validato is a
 * string rather than a bool.
 */
namespace MilleExtractor.Plugin.RenroviaDatiContattoSSR
{
    public class ProprietarioCellulare
    {
        public string id { get; set; }
    }
    public class ProprietarioEmail
    {
        public string id { get; set; }
    }
    public class ContattoRequest
    {
        public string codice_fiscale { get; set; }
        public string tessera_sanitaria { get; set; }
        public string mobile { get; set; }
        public string email { get; set; }
        public string validato { get; set; }
        public ProprietarioCellulare proprietario_cellulare { get; set; }
        public ProprietarioEmail proprietario_email { get; set; }
		public string codice_fiscale_medico { get; set; }

	}
    public class ContattoResponse
    {
        public string id { get; set; }
        public string esito { get; set; }
    }
    public class ContattoError
    {
        public string type { get; set; }
        public string title { get; set; }
        public int status { get; set; }
        public string detail { get; set; }
        public string instance { get; set; }
    }
}
