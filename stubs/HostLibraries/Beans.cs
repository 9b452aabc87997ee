// Stand-in for the host program's bean library (namespaces Beans, Beans.Interface): the types and
// members that MilleExtractor uses, written from its callers.
using System;
using System.Collections.Generic;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;

namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>The doctor's contract with the health service.</summary>
    public enum TipoContratto { MMG, MedicoMmg, PLS, Pediatra, SSN }
}

namespace Beans.Interface
{
    /// <summary>A host record id: IdStr is the key in the host database.</summary>
    public interface IIdMw
    {
        string IdStr { get; }
        string IdEsa { get; }
    }
}

namespace Beans
{
    /// <summary>
    /// Id of a host record. The host keeps ids as text; IdEsa is the same key as handed between
    /// screens (FindPatient builds a new id from it).
    /// </summary>
    public partial class IdMw : IIdMw
    {
        public IdMw(string id) { IdStr = id; }
        public string IdStr { get; }
        public string IdEsa => IdStr;
        public override bool Equals(object obj) => obj is IIdMw other && other.IdStr == IdStr;
        public override int GetHashCode() => (IdStr ?? "").GetHashCode();
        public override string ToString() => IdStr;
    }

    public partial class IdMwPatient : IdMw
    {
        public IdMwPatient(string id) : base(id) { }
        public static IdMwPatient GetIdMw(string id) => new IdMwPatient(id);
    }

    public partial class IdMwUser : IdMw
    {
        public IdMwUser(string id) : base(id) { }
        public static IdMwUser GetIdMw(string id) => new IdMwUser(id);
    }

    public enum Sesso { Maschio, F }

    public enum Convenzione { T00, T01 }

    public enum TipoAllegato { TESTO, IMMAGINE, Input, SEGNALAZIONE_PAZIENTE, dato_aggiuntivo, paziente }

    public enum TipoEstrazioneVaccino { soloMedico, TutteLeDoseDelVaccino }

    public interface IUser
    {
        IIdMw IdMw { get; }
        string Username { get; }
        string Password { get; }
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        string CodiceAsl { get; }
        string CodiceRegione { get; }
        string CodiceRegionale { get; }
        TipoContratto Contratto { get; }
    }

    public interface IPdsUser : IUser
    {
        string Email { get; }
        string CodiceDistretto { get; }
    }

    /// <summary>A doctor of the host database (table utenti).</summary>
    public partial class PdsUser : IPdsUser
    {
        public IIdMw IdMw { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegione { get; set; }
        public string CodiceRegionale { get; set; }
        public TipoContratto Contratto { get; set; }
        public string Email { get; set; }
        public string CodiceDistretto { get; set; }
    }

    public interface IPaziente
    {
        IdMwPatient IdMw { get; }
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        DateTime? DataNascita { get; }
        string ComuneNascita { get; }
        string Telefono { get; }
        IIdMw IDTitolare { get; }
        Sesso Sesso { get; }
        string Email { get; }
        string Cellulare { get; }
    }

    /// <summary>A patient of the host database (table pazienti).</summary>
    public partial class Paziente : IPaziente
    {
        public IdMwPatient IdMw { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public DateTime? DataNascita { get; set; }
        public string ComuneNascita { get; set; }
        public string Telefono { get; set; }
        public IIdMw IDTitolare { get; set; }
        public Convenzione TipoConvenzione { get; set; }
        public Sesso Sesso { get; set; }
        public string Email { get; set; }
        public string Cellulare { get; set; }
    }
}
