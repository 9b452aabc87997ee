/*
 * Groups five strings naming a user, role, patient, programme and screening record for a receipt
 * request.
 */
namespace MilleExtractor
{
    public class RicevutaRequest
    {
        public string cfUtente { get; set; }
        public string idAssistito { get; set; }
        public string idProgramma { get; set; }
        public string idSchedaScreening { get; set; }
        public string ruolo { get; set; }
    }
}
