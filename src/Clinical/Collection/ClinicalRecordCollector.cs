/*
 * Gathers a doctor's clinical records (assessments, visits, PPIP prescriptions and vaccines) for a
 * date range from database adapters, and returns the distinct patient IDs found among them.
 * Estrai_Tutti_Pazienti runs each query on its own task, and each task writes a different field.
 * Tasks that need the visits wait for the visit query first. Get_Entita_ResultList reads those
 * fields afterwards, so it only returns results once Estrai_Tutti_Pazienti has completed.
 * Subclasses override the virtual steps to change what is loaded or kept.
 */
using Beans;
using Beans.Interface;
using EyHlL2mmEvdph9DSBi2;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utility;

namespace Clinical.Collection
{
    /// <summary>
    /// Classe base per le chiamate dell'estrarresei asl
    /// </summary>
    internal class ClinicalRecordCollector : RecordCollectorBase
    {
        /// <summary>
        /// Built from the connection string at construction and handed to every adapter created in
        /// Estrai_Tutti_Pazienti.
        /// </summary>
        private readonly DBConnectionParams _milleDbParams;

        /// <summary>
        /// Null until LoadPpips runs. Subclasses reach it only through GetPpipResults and
        /// SetPpipResults.
        /// </summary>
        List<PPIP> _listDatiPpipPrescrRico;
        /// <summary>
        /// Visits whose service code is exactly 92.18, set by ExtractSpecialVisits.
        /// </summary>
        List<Visita> List_Dati_Visita_PrescrRico { get; set; }

        /// <summary>
        /// Pazienti di interesse
        /// </summary>
        List<PPIP> Pazienti_PPIP { get; set; }
        /// <summary>
        /// Visits with any service code other than 91.30 or 92.18, set by FilterVisits.
        /// </summary>
        List<Visita> Pazienti_Visite { get; set; }
        #region Entita Millewin
        List<Vaccino> List_Vaccino { get; set; }
        List<Accertamento> List_Accertamento { get; set; }
        List<Accertamento> List_Accertamento_Erogato { get; set; }
        /// <summary>
        /// Starts empty, then is replaced by whatever QueryAssessments returns.
        /// </summary>
        List<Accertamento> _techMeddbAccs;
        #endregion

        public ClinicalRecordCollector()
        {
            _milleDbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            _techMeddbAccs = new List<Accertamento>();
        }

        protected List<PPIP> GetPpipResults()
        {
            return _listDatiPpipPrescrRico;
        }

        protected void SetPpipResults(List<PPIP> value)
        {
            _listDatiPpipPrescrRico = value;
        }

        #region Interface Methods

        /// <summary>
        /// Ritorna una lista di pazienti basata sui Parametri di Input
        /// </summary>
        /// <param name="paziente"></param>
        /// <param name="medico"></param>
        /// <param name="dataDa"></param>
        /// <param name="dataA"></param>
        /// <returns></returns>
        public virtual List<IIdMw> Estrai_Tutti_Pazienti(IIdMw paziente, IUser medico, DateTime dataDa, DateTime dataA)
        {
            // Only list fields left non-null by the tasks contribute IDs.
            var pazienti = new List<IIdMw>();

            var t001t = new List<Visita>();
            var t001a = new MilleBridge.Adapter.AccertamentoPrescrAdapter(_milleDbParams);
            var t002a = new MilleBridge.Adapter.VisitaAdapter(_milleDbParams);
            var t003a = new MilleBridge.Adapter.PpipPrescrAdapter(_milleDbParams);
            var t004a = new MilleBridge.Adapter.VaccinoAdapter(_milleDbParams);
            var t005a = new MilleBridge.Adapter.MisureAdapter(_milleDbParams);

            // Each task writes a separate field or local, so no two tasks write the same list.
            var t111 = Task.Factory.StartNew(() => { _techMeddbAccs = QueryAssessments(paziente, medico, dataDa, dataA, t001a); });
            Task visitTask = Task.Factory.StartNew(() => { t001t = QueryVisits(paziente, medico, dataDa, dataA, t002a); });
            Task reserveTask = Task.Factory.StartNew(() => ReservePpipAdapter(paziente, medico, dataDa, dataA, t003a));
            var t002 = Task.Factory.StartNew(() =>
            {
                // Visits are assigned to t001t by visitTask. Without this wait, FilterVisits could
                // read the initial empty list.
                visitTask.Wait();
                FilterVisits(t001t);
            });
            var t004 = Task.Factory.StartNew(() => LoadVaccines(paziente, medico, dataDa, dataA, t004a));
            var t003 = Task.Factory.StartNew(() => LoadPpips(paziente, medico, dataDa, dataA, t003a));
            var t006 = Task.Factory.StartNew(() =>
            {
                visitTask.Wait();
                // Lets an override of ReservePpipAdapter finish before the special visits are
                // extracted. In this class that method returns at once.
                reserveTask.Wait();
                ExtractSpecialVisits(t001t);
            });
            // If any task faults, its exception surfaces here wrapped in an AggregateException.
            Task.WaitAll(t111, visitTask, t002, reserveTask, t006, t003, t004);

            if (List_Vaccino != null)
            {
                pazienti.AddRange(List_Vaccino.Select(r => r.IdPazienteMw).Distinct());
            }
            if (_techMeddbAccs != null)
            {
                pazienti.AddRange(_techMeddbAccs.Select(r => r.IdPazienteMw).Distinct());
            }
            if (GetPpipResults() != null)
            {
                pazienti.AddRange(GetPpipResults().Select(r => r.IdPaziente).Distinct());
            }
            if (List_Dati_Visita_PrescrRico != null)
            {
                pazienti.AddRange(List_Dati_Visita_PrescrRico.Select(r => r.IdPaziente).Distinct());
            }
            if (Pazienti_PPIP != null)
            {
                pazienti.AddRange(Pazienti_PPIP.Select(r => r.IdPaziente).Distinct());
            }
            if (Pazienti_Visite != null)
            {
                pazienti.AddRange(Pazienti_Visite.Select(r => r.IdPaziente).Distinct());
            }
            if (List_Accertamento_Erogato != null)
            {
                pazienti.AddRange(List_Accertamento_Erogato.Select(r => r.IdPazienteMw).Distinct());
            }

            // A patient found by several sources appears once, by the equality of the ID type.
            pazienti = pazienti.Distinct().ToList();

            return pazienti;
        }

        public virtual void ExtractSpecialVisits(List<Visita> visite)
        {
            // Replaces any previous list rather than appending to it.
            List_Dati_Visita_PrescrRico = visite.FindAll(vs => vs.IdPrestazioneOvisita == "92.18");
        }

        public virtual void LoadPpips(IIdMw paziente,
            IUser medico,
            DateTime d,
            DateTime a,
            IPpipPrescrAdapter<PPIP> ppipPrescrAdapter)
        {
            // With no patient ID, null is passed in place of a one-item ID list.
            var paziente_ids = string.IsNullOrEmpty(paziente?.IdStr)
                ? null
                : new List<string> { paziente?.IdStr };

            // The window is widened by one day on each side, so day 10 to day 20 is queried as day
            // 9 to day 21.
            SetPpipResults(ppipPrescrAdapter.GetPpip(paziente_ids, null, null, d.AddDays(-1), a.AddDays(1), null, ""));
            // Keeps only prescriptions whose executor is this doctor; a null executor is skipped.
            SetPpipResults(GetPpipResults().Where(p => p.Esecutore != null && p.Esecutore.Equals(medico.IdMw.IdStr)).ToList());
        }

        public virtual void LoadVaccines(IIdMw paziente, IUser medico, DateTime d, DateTime a,
            IVaccinoAdapter<Vaccino> t004a)
        {
            // Vaccines are queried with the doctor's ID and with the exact, unwidened range from d
            // to a.
            var stepAdapter = new MilleDbStorage(_milleDbParams);
            //Parte per Vaccino
            var paziente_ids = string.IsNullOrEmpty(paziente?.IdStr)
                ? null
                : new List<IIdMw>{paziente};

            List_Vaccino = t004a.GetVaccini(paziente_ids, medico.IdMw.IdStr, d, null, a,
                TipoEstrazioneVaccino.ESEGUITO_MEDICO_NO_PRESCRITTO, null);
            // Vaccines without a Luogo value are dropped, so every kept vaccine has one.
            List_Vaccino.RemoveAll(vac => !vac.Luogo.HasValue);
        }

        public virtual void FilterVisits(List<Visita> visite)
        {
            // Visits coded 92.18 go only to ExtractSpecialVisits, and those coded 91.30 go to
            // neither list.
            Pazienti_Visite = visite.FindAll(vs => vs.IdPrestazioneOvisita != "91.30" && vs.IdPrestazioneOvisita != "92.18");
        }

        public virtual void ReservePpipAdapter(IIdMw paziente, IUser medico, DateTime d, DateTime a,
            IPpipPrescrAdapter<PPIP> ppipPrescrAdapter)
        {

        }

        public virtual List<Visita> QueryVisits(IIdMw paziente, IUser medico, DateTime d, DateTime a,
            IVisitaAdapter<Visita> t002a)
        {
            // Reads paziente.IdStr without a null check, so paziente must not be null here.
            return t002a.GetVisiteByPatient(medico.IdMw.IdStr, paziente.IdStr, null, d, a);
        }

        internal virtual List<Accertamento> QueryAssessments(IIdMw paziente, IUser medico, DateTime d, DateTime a,
            IAccertamentoPrescrAdapter<Accertamento> t001a)
        {
            // With a patient ID, the search widens the range by one day on each side. Without one,
            // it searches by doctor over the exact range.
            if (!string.IsNullOrEmpty(paziente.IdStr))
            {
                //Patient search (+2 days)
                return t001a.GetAccertamenti(new List<IIdMw>{paziente}, medico.IdMw.IdStr, d.AddDays(-1), a.AddDays(1),
                    null, null, true, false, true, false);
            }
            else
            {
                // doctor search
                return t001a.GetAccertamentiFromMedico(medico.IdMw.IdStr, null, d, a);
            }
        }

        public virtual List<object> Get_Entita_ResultList()
        {
            // Holds assessments first and vaccines second. Either entry may be null if its loader
            // never ran or returned null.
            return new List<object>
            {
                _techMeddbAccs,
                List_Vaccino
            };
        }

        #endregion
    }
}
