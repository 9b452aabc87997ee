/*
 * Contract for extractors tied to a user and an frmExtractor form, covering extraction, sending
 * and printing.
 */
using Beans;
namespace MilleExtractor
{
    public interface IExtractor
    {
        void SetGUI();
        void Init(IUser practitionerUSer, frmExtractor mainForm);
        void ExtractAndShowData(System.DateTime? dpDataDa, System.DateTime? dpDataA, bool showMessage = true);
        bool Send();
        /// <summary>
        /// Returns a string and also hands back an HTML page through the out parameter.
        /// </summary>
        string Stampa(out string htmlPage);
        void GridCellClick(int columnIndex);
        void PostSend(bool errors);
        enRetrieveType GetRetrieveType();
    }
}
