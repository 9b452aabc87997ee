/*
 * Collects one user's clinical records over a date range (accertamenti, visits, PPIP prescriptions
 * and vaccines) from the Mille database and returns the distinct patient ids found in them.
 * LoadPatientRecords builds one adapter per record kind and runs the fetch and filter methods as
 * parallel tasks that store results in the instance's list fields. The visit filters must wait for
 * the visit fetch. Afterwards every non-null list contributes its patient ids.
 */
namespace Clinical.Records
{
    using Beans;
    using Beans.Interface;
    using eyvvL699Z98FrJabUPk;
    using MilleBridge;
    using MilleBridge.Adapter;
    using MilleBridge.Adapter.Interface;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Utility;

    internal class ClinicalRecordsLoader : ContactBatch
    {
        private List<PPIP> GetPpipVisits()
        {
            return this.ppipVisits;
        }

        private void SetPpipVisits(List<PPIP> a)
        {
            this.ppipVisits = a;
        }

        private List<Visita> GetBillableVisits()
        {
            return this.billableVisits;
        }

        private void SetBillableVisits(List<Visita> a)
        {
            this.billableVisits = a;
        }

        private List<Vaccino> GetVaccines()
        {
            return this.vaccines;
        }

        private void SetVaccines(List<Vaccino> a)
        {
            this.vaccines = a;
        }

        private List<PPIP> GetPpipPrescriptions()
        {
            return this.ppipPrescriptions;
        }

        private void SetPpipPrescriptions(List<PPIP> a)
        {
            this.ppipPrescriptions = a;
        }

        private List<Visita> GetStandardVisits()
        {
            return this.standardVisits;
        }

        private void SetStandardVisits(List<Visita> a)
        {
            this.standardVisits = a;
        }

        private List<Accertamento> GetOtherAccertamenti()
        {
            return this.otherAccertamenti;
        }

        private void SetOtherAccertamenti(List<Accertamento> a)
        {
            this.otherAccertamenti = a;
        }

        private List<Accertamento> GetPrescribedAccertamenti()
        {
            return this.prescribedAccertamenti;
        }

        private void SetPrescribedAccertamenti(List<Accertamento> a)
        {
            this.prescribedAccertamenti = a;
        }

        /// <summary>
        /// b's IdMw scopes every query; an empty a.IdStr widens some queries to all of the user's
        /// patients. Each patient id is returned once, in the order first met.
        /// </summary>
        public List<IIdMw> LoadPatientRecords(IIdMw a, IUser b, DateTime c, DateTime d)
        {
            System.Collections.Generic.List<IIdMw> l = new System.Collections.Generic.List<IIdMw>();
            // The lambdas capture this variable, not its value, so the filter tasks see the
            // fetched visits only because they wait on vsts first; without that wait they could
            // filter this empty list.
            System.Collections.Generic.List<Visita> vs = new System.Collections.Generic.List<Visita>();
            IAccertamentoPrescrAdapter<Accertamento> accProvider = new AccertamentoPrescrAdapter(this.dbParams);
            IVisitaAdapter<Visita> vstProvider = new VisitaAdapter(this.dbParams);
            IPpipPrescrAdapter<PPIP> ppipProvider = new PpipPrescrAdapter(this.dbParams);
            IVaccinoAdapter<Vaccino> vacProvider = new VaccinoAdapter(this.dbParams);
            new MisureAdapter(this.dbParams);
            var accs = Task.Factory.StartNew(() => { this.accertamenti = this.FetchAccertamenti(a, b, c, d, accProvider); });
            var vsts = Task.Factory.StartNew(() => { vs = this.FetchVisitsByPatient(a, b, c, d, vstProvider); });
            var ppips = Task.Factory.StartNew(() => { this.LoadPpipPlaceholder(a, b, c, d, ppipProvider); });
            var vacs = Task.Factory.StartNew(() => { this.LoadVaccines(a, b, c, d, vacProvider); });
            var ppipsAv = Task.Factory.StartNew(() => { this.LoadPpipPrescriptions(a, b, c, d, ppipProvider); });
            // Both filter tasks read vs at the same time, but FindAll only builds new lists, so
            // the shared input is never changed.
            var noteVst = Task.Factory.StartNew(() => { vsts.Wait(); this.KeepBillableVisits(vs); });
            var noteAv = Task.Factory.StartNew(() => { vsts.Wait(); ppips.Wait(); this.KeepStandardVisits(vs); });

            // An exception in any task surfaces here as an AggregateException.
            Task.WaitAll(accs, vsts, ppips, vacs, noteAv, ppipsAv, noteVst);

            // Each source is deduplicated on its own and the final Distinct removes ids repeated
            // across sources: a patient with two vaccines and one standard visit is added twice
            // and kept once.
            if (this.GetVaccines() != null)
            {
                l.AddRange(this.GetVaccines().Select(vac => vac.IdPazienteMw).Distinct());

            }
            if (this.GetPrescribedAccertamenti() != null)
            {
                l.AddRange(this.GetPrescribedAccertamenti().Select(pres => pres.IdPazienteMw).Distinct());
            }
            if (this.GetPpipPrescriptions() != null)
            {
                l.AddRange(this.GetPpipPrescriptions().Select(pres => pres.IdPaziente).Distinct());
            }
            if (this.GetStandardVisits() != null)
            {
                l.AddRange(this.GetStandardVisits().Select(pres => pres.IdPaziente).Distinct());
            }
            if (this.GetPpipVisits() != null)
            {
                l.AddRange(this.GetPpipVisits().Select(pres => pres.IdPaziente).Distinct());
            }
            if (this.GetBillableVisits() != null)
            {
                l.AddRange(this.GetBillableVisits().Select(pres => pres.IdPaziente).Distinct());
            }
            if (this.GetOtherAccertamenti() != null)
            {
                l.AddRange(this.GetOtherAccertamenti().Select(pres => pres.IdPazienteMw).Distinct());
            }
            l = l.Distinct().ToList();
            return l;


        }
        
        /// <summary>
        /// Keeps only visits whose service id equals ConfigurationManager.ElVisita.
        /// </summary>
        public virtual void KeepStandardVisits(List<Visita> a)
        {
            //visite                     
            this.SetStandardVisits(a.FindAll(vs => vs.IdPrestazioneOvisita == ConfigurationManager.ElVisita));
        }
        /// <summary>
        /// a must be non-null; its id becomes a one-item filter only when non-empty, otherwise
        /// null. The period is widened by a day each way, so c on the 10th and d on the 20th query
        /// the 9th to the 21st.
        /// </summary>
        public virtual void LoadPpipPrescriptions(IIdMw a, IUser b, DateTime c, DateTime d, IPpipPrescrAdapter<PPIP> ppipProvider)
        {
            this.SetPpipPrescriptions(ppipProvider.GetPpip((!string.IsNullOrEmpty(a.IdStr)) ? new System.Collections.Generic.List<string>
            {
                a.IdStr
            }
            : null, b.IdMw.IdStr, null, new DateTime?(c.AddDays(-1.0)), new DateTime?(d.AddDays(1.0)), null, ""));
        }
        /// <summary>
        /// Unlike the PPIP query, a null a is accepted and c..d is passed unwidened. Vaccines whose
        /// Luogo has no value are then removed from the stored list in place.
        /// </summary>
        public virtual void LoadVaccines(IIdMw a, IUser b, DateTime c, DateTime d, IVaccinoAdapter<Vaccino> vacProvider)
        {
            new MilleDbStorage(this.dbParams);

            this.SetVaccines(vacProvider.GetVaccini((a != null && !string.IsNullOrEmpty(a.IdStr)) ? new System.Collections.Generic.List<IIdMw> {a} : null, b.IdMw.IdStr, new DateTime?(c), null, new DateTime?(d), TipoEstrazioneVaccino.VACCINAZIONI_TUTTE, null));
            this.GetVaccines().RemoveAll(vac => !vac.Luogo.HasValue);

        }
        /// <summary>
        /// Keeps every visit except those whose service id matches DichiarazioneFasce or
        /// DichiarazioniFasce.
        /// </summary>
        public virtual void KeepBillableVisits(List<Visita> a)
        {
            //visite
            this.SetBillableVisits(a.FindAll(vs => vs.IdPrestazioneOvisita != ConfigurationManager.DichiarazioneFasce && vs.IdPrestazioneOvisita != ConfigurationManager.DichiarazioniFasce ));
        }
        /// <summary>
        /// Empty, so the ppips task ends at once and the standard-visit task in effect waits only
        /// on the visit fetch.
        /// </summary>
        public virtual void LoadPpipPlaceholder(IIdMw a, IUser b, DateTime c, DateTime d, IPpipPrescrAdapter<PPIP> ppipProvider)
        {
        }
        public virtual System.Collections.Generic.List<Visita> FetchVisitsByPatient(IIdMw a, IUser b, DateTime c, DateTime d, IVisitaAdapter<Visita> vstProvider)
        {
            return vstProvider.GetVisiteByPatient(b.IdMw.IdStr, a.IdStr, null, new DateTime?(c), new DateTime?(d));

        }
        /// <summary>
        /// With a patient id, queries that patient's accertamenti over the period widened by one
        /// day each side; with an empty id, queries all of the user's accertamenti over the exact
        /// period.
        /// </summary>
        internal virtual System.Collections.Generic.List<Accertamento> FetchAccertamenti(IIdMw a, IUser b, DateTime c, DateTime d, IAccertamentoPrescrAdapter<Accertamento> accProvider)
        {
            // accertamenti
            return (!string.IsNullOrEmpty(a.IdStr)) ?
                                accProvider.GetAccertamenti(new System.Collections.Generic.List<IIdMw> { a, }, b.IdMw.IdStr, new DateTime?(c.AddDays(-1.0)), new DateTime?(d.AddDays(1.0)), null, null, true, false, true, false) :

                                accProvider.GetAccertamentiFromMedico(b.IdMw.IdStr, null, new DateTime?(c), new DateTime?(d));

        }

        /// <summary>
        /// Before LoadPatientRecords runs, the first entry is an empty list and the second is null.
        /// </summary>
        public List<object> BuildRecordSnapshot()
        {
            return new List<object> { accertamenti, GetVaccines() };
        }

        /// <summary>
        /// Every adapter is built from these parameters; starting accertamenti empty gives an early
        /// snapshot an empty list rather than null.
        /// </summary>
        public ClinicalRecordsLoader()
        {
            var cfg = GenericUtils.MilleDbCnnString();
            this.dbParams = GenericUtils.GetParamsFromMillePs_dsn(cfg);
            this.accertamenti = new List<Accertamento>();
        }

        private DBConnectionParams dbParams;

        private List<PPIP> ppipVisits;

        private List<Visita> billableVisits;

        private List<Vaccino> vaccines;

        private List<PPIP> ppipPrescriptions;

        private List<Visita> standardVisits;

        private List<Accertamento> otherAccertamenti;

        private List<Accertamento> prescribedAccertamenti;

        /// <summary>
        /// Filled by the accertamenti task; it feeds BuildRecordSnapshot but not the returned
        /// patient ids.
        /// </summary>
        private List<Accertamento> accertamenti;
    }
}
