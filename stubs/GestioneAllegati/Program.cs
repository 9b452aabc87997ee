// Stand-in for the host's attachment viewer GestioneAllegati.exe: started as
// "GestioneAllegati.exe /U:<doctor> /C:<patient> /R:<record id, hex> /T:<table>", it lists the
// documents attached to that record (table cart_immagini) and opens the one chosen.
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using MilleBridge.Adapter;
using Utility;

namespace GestioneAllegati
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var a = args.Where(x => x.Length > 3 && x[0] == '/' && x[2] == ':').ToDictionary(x => char.ToUpper(x[1]), x => x.Substring(3));
            if (!a.ContainsKey('C') || !a.ContainsKey('R') || a.TryGetValue('T', out string t) && t != "cart_accert")
            {
                MessageBox.Show("uso: GestioneAllegati.exe /U:medico /C:paziente /R:id_esadecimale /T:cart_accert", "Allegati");
                return;
            }
            var allegati = new AllegatiAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())).GetAllegatiByIDAccertamento(a['C'], a['R'].HexToString());
            var lista = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            lista.Columns.Add("Documento", 260);
            lista.Columns.Add("Annotazione", 220);
            lista.Columns.Add("Inserito", 120);
            foreach (var al in allegati)
                lista.Items.Add(new ListViewItem(new[] { al.NomeFile, al.Annotazione, al.DataInserimento.ToString("dd/MM/yyyy HH:mm") }) { Tag = al.FullPathName });
            lista.ItemActivate += (s, e) =>
            {
                try { Process.Start((string)lista.SelectedItems[0].Tag); }
                catch (Exception ex) { MessageBox.Show("Impossibile aprire " + lista.SelectedItems[0].Tag + ": " + ex.Message, "Allegati"); }
            };
            var form = new Form { Text = "Allegati (" + allegati.Count + ")", Width = 640, Height = 300 };
            form.Controls.Add(lista);
            Application.Run(form);
        }
    }
}
