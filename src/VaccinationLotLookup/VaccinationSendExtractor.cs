/*
 * Sends one vaccination record to a remote service and records the outcome on its
 * ImmunizationView. SendVaccination resolves the responsible doctor's user, fills a missing lot
 * expiry from the remote lot list, then calls InserimentoVaccino. A non-empty reply without a
 * resolved error marker is taken as the new vaccine id and handed to SetInformazioniVaccino, which
 * stores extra details through the local vaccine adapter and marks the view as sent. A thrown call
 * or any other reply leaves the view flagged in error, with image index 2.
 */
using Beans;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VaccinationLotLookup
{
	internal partial class VaccinationSendExtractor : IExtractor
	{
		private bool SendVaccination(ImmunizationView immunizationView, Vaccino vaccino, string idVaccino, string nomeVaccino, string codiceLotto, string codiceTessera, IPaziente pazienteSelezionato, bool abilitaBrecciaFiltro, string idSessioneCrocieraVaccinale)
		{
			// The filter carries the lot code both into the Find match on the lot list and into
			// the insertion call.
			LotCodeFilter filtroLotto = new LotCodeFilter();
			filtroLotto.LotCode = codiceLotto;
			string codiceFiscale = ((IPdsUser)this.currentUser).CodiceFiscale;
			IUser iuser = null;
			try
			{
				Beans.Interface.IIdMw idMw = vaccino.IdMedicoResponsabile;
				// The responsible doctor is preferred; the prescribing doctor is used only when no
				// responsible doctor is set.
				if (idMw == null)
				{
					idMw = vaccino.IdMedico;
				}
				// Any failure of this lookup is swallowed, so iuser stays null.
				iuser = ((MilleBridge.Adapter.Interface.IUserAdapter<IUser>)new MilleBridge.Adapter.UserAdapter(this.extractorForm._connectionParams)).GetUserFromId(idMw.IdStr);
				string codiceFiscale2 = ((IPdsUser)iuser).CodiceFiscale;
			}
			catch (Exception)
			{
			}
			if (vaccino.PregressoCovid == StringTable.StringDecoder.Resolve(unchecked(190442265 + -1211748723) ^ -1021290184))
			{
				DateTime date;
				DateTime.TryParseExact(vaccino.TamponeCovid, StringTable.StringDecoder.Resolve(-581153663 ^ -581150479), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
				date.ToString(StringTable.StringDecoder.Resolve(-1685215982 >> 6 ^ -26314856));
			}
			DateTime? lottoScadenza = vaccino.LottoScadenza;
			// The remote lot list is queried only when the expiry is unknown, keyed by a resolved
			// prefix plus the current user's ASL code and the vaccine's coded value.
			if (lottoScadenza == null)
			{
				RestResponse rest = this.callerContext.SearchLottiAshSiLorledor(StringTable.StringDecoder.Resolve(-1685215982 >> 6 ^ -26314814) + ((IPdsUser)this.currentUser).CodiceAsl, vaccino.CodiceCodifa, this.extractorForm.username, this.extractorForm.password, string.Empty);
				// The reply is parsed only when it contains a resolved marker; a parse error, or
				// no lot matching the code (Find returns null and reading DataScadenza throws),
				// leaves LottoScadenza null.
				if (rest.Content.Contains(StringTable.StringDecoder.Resolve(31327097 ^ 31343129)))
				{
					try
					{
						DateTime dataScadenza = JsonConvert.DeserializeObject<List<LottiResponse>>(rest.Content, new JsonSerializerSettings
						{
							NullValueHandling = NullValueHandling.Ignore
						}).Find(filtroLotto.MatchesLotCode).DataScadenza;
						vaccino.LottoScadenza = new DateTime?(dataScadenza);
					}
					catch (Exception)
					{
					}
				}
			}
			dynamic esito = null;
			if (string.IsNullOrEmpty((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringTable.StringDecoder.Resolve(-715723620 ^ -715726550), StringTable.StringDecoder.Resolve(-1452721826 ^ -1452705756))))
			{
				string codiceFiscale3 = ((IPdsUser)this.currentUser).CodiceFiscale;
			}
			try
			{
				// FornitoDaAsl treats null as false, and a PregressoCovid equal to one resolved
				// value is replaced by another before sending.
				esito = this.callerContext.InserimentoVaccino(idVaccino, nomeVaccino, vaccino.Id, vaccino.IdPazienteMw.IdStr, iuser.IdMw.IdStr, vaccino.PregressoCovid == StringTable.StringDecoder.Resolve(-1179777058 ^ -1179761098) ? StringTable.StringDecoder.Resolve(~-1819924588 ^ 1819908485) : vaccino.PregressoCovid, vaccino.TamponeCovid, filtroLotto.LotCode, StringTable.StringDecoder.Resolve(-1648736232 ^ -1648752506), vaccino.CodiceIstatLuogoVaccinazione, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CodiceCodifa, idSessioneCrocieraVaccinale, vaccino.FornitoDaAsl.GetValueOrDefault() ? StringTable.StringDecoder.Resolve(-1680474105 ^ -1680457575) : StringTable.StringDecoder.Resolve(1970680013 ^ 1970696505), vaccino.DataEsecuzione, vaccino.DataScadenza);
			}
			catch (Exception ex2)
			{
				// When the call throws, the view shows the exception message and image 2, and
				// DaInviare is left unchanged.
				immunizationView.StatoImg = this.extractorForm.imageList1.Images[2];
				immunizationView.Errore = ex2.Message;
				immunizationView.InErrore = true;
				return false;
			}
			// Success needs a non-empty reply that lacks the resolved error marker; that reply is
			// then used as the vaccine id.
			if (!string.IsNullOrEmpty(esito) && !((string)esito).Contains(StringTable.StringDecoder.Resolve(-1952326053 ^ -1952342111)))
			{
				return SetInformazioniVaccino(immunizationView, vaccino, esito);
			}
			// On a rejected or empty reply a resolved substring is stripped and any remaining text
			// becomes the error message. DaInviare is set so the record stays marked for sending.
			string text = ((string)esito)?.Replace(StringTable.StringDecoder.Resolve(386152969 << 3 ^ -1205759566), "");
			immunizationView.Errore = "";
			if (!string.IsNullOrEmpty(text))
			{
				immunizationView.Errore = StringTable.StringDecoder.Resolve(1573225126 ^ 1573238964) + text;
			}
			immunizationView.InErrore = true;
			immunizationView.StatoImg = this.extractorForm.imageList1.Images[2];
			immunizationView.DaInviare = true;
			return false;
		}

		private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
		{
			IVaccinoAdapter<Vaccino> ivaccinoAdapter = new MilleBridge.Adapter.VaccinoAdapter(this.extractorForm._connectionParams);
			// Only the first reason is used, cut at its first '|': "A|B" gives "A", and an empty
			// list gives "".
			string motivo = (vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split(new char[]
			{
				'|'
			})[0] : "";
			// Null CampagnaVaccinale, PercorsoVaccinale and Oscurato flags are all treated as
			// false.
			ivaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.Resolve(1936924145 ^ 1936940399) : StringTable.StringDecoder.Resolve(-117413912 ^ -117430756), vaccino.PercorsoVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.Resolve(-1061036640 ^ -1061053122) : StringTable.StringDecoder.Resolve(-836650927 ^ -836634203), idVaccino, motivo, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
			v.Id = idVaccino;
			v.DaInviare = false;
			// Image 1 marks a sent record, and image 2 marks a failed one.
			v.StatoImg = this.extractorForm.imageList1.Images[1];
			v.StatoVaccino = enStati.Inviato;
			v.Stato = v.StatoVaccino.ToString();
			v.InErrore = false;
			v.Errore = "";
			return true;
		}
	}
}
