// Stand-in for the host library members that the JalvebexImmunizations job uses: the patients with
// a vaccination attachment, the risk codes of a vaccine (table vaccini_rischio) and the values of
// the host's cart_virtual table, read from the stand-in database.
using System.Collections.Generic;
using System.Linq;

namespace MilleBridge
{
    public partial class MilleDbStorage
    {
        /// <summary>The patients that have the attachment with this id, written for the doctor.</summary>
        public List<string> GetAllegatiVaccinazioni(string idMedico, string idAllegato) =>
            HostDb.Query(connectionParams, "SELECT DISTINCT codice FROM cart_immagini WHERE userid = @medico AND rowid = @rowid ORDER BY codice",
                ("medico", idMedico), ("rowid", idAllegato)).ConvertAll(r => r.Text("codice"));

        /// <summary>The registry's code for the host's risk category or condition ("cat"/"cond") of the vaccine in the region; "" when none.</summary>
        public string GetRischioVaccino(string codiceVaccino, string categoriaRischio, string regione, string tipo) =>
            HostDb.Query(connectionParams, "SELECT valore FROM vaccini_rischio WHERE codice_vaccino = @vaccino AND codice = @codice AND regione = @regione AND tipo = @tipo",
                ("vaccino", codiceVaccino ?? ""), ("codice", categoriaRischio), ("regione", regione), ("tipo", tipo)).Select(r => r.Text("valore")).FirstOrDefault() ?? "";
    }
}

namespace MilleBridge.Adapter
{
    public partial class CartVirtualAdapter
    {
        /// <summary>The values of the item kept under virtualId/virtualSubId (of the row, when one is given).</summary>
        public List<ValoreVirtual> GetValoreFromId(MilleDbStorage storage, string virtualId, string virtualSubId, string rowId, string itemId, string filtro) =>
            HostDb.Query(connectionParams, "SELECT valore FROM cart_virtual WHERE virtual_id = @virtual AND virtual_sub_id = @sub AND item_id = @item AND (@rowid = '' OR rowid = @rowid)",
                ("virtual", virtualId), ("sub", virtualSubId), ("item", itemId), ("rowid", rowId ?? "")).ConvertAll(r => new ValoreVirtual { valore = r.Text("valore") });
    }
}
