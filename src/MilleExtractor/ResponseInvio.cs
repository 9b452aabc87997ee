/*
 * Holds a reply of two strings: a pdf field and the id of a screening record.
 */
namespace MilleExtractor
{
    public class ResponseInvio
    {
        public string pdf { get; set; }
        public string idSchedaScreening { get; set; }
    }
}
