// Stand-in for SistTelbelia.dll's session start: Main.InizializzaSistTelbelia logs the doctor in to the
// regional registry. The services refuse to work before it (Servizi.Medico).
using System;

namespace SistTelbelia
{
    public partial class Main
    {
        public void InizializzaSistTelbelia(string codiceFiscale, string codiceRegionale, string codiceAsl)
        {
            if (string.IsNullOrWhiteSpace(codiceFiscale) || codiceFiscale.Length != 16 || string.IsNullOrWhiteSpace(codiceRegionale) || string.IsNullOrWhiteSpace(codiceAsl))
                throw new ArgumentException("Credenziali del medico non valide");
            Servizi.CodiceFiscaleMedico = codiceFiscale.ToUpperInvariant();
            Servizi.CodiceRegionaleMedico = codiceRegionale;
            Servizi.CodiceAslMedico = codiceAsl;
        }
    }

    public partial class Servizi
    {
        internal string CodiceFiscaleMedico, CodiceRegionaleMedico, CodiceAslMedico;

        // The doctor of the session, or an error if InizializzaSistTelbelia was not called.
        internal string Medico => CodiceFiscaleMedico ?? throw new InvalidOperationException("SistTelbelia non inizializzato");
    }
}
