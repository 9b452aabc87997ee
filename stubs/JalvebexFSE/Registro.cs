// Stand-in for the regional vaccination registry behind Jalvebex.FSE.dll: the vaccinations it
// holds, kept in a JSON file next to the library so that what is sent is what is read back.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Jalvebex.FSE
{
    /// <summary>One vaccination of the registry, with the field names of its list's JSON.</summary>
    internal class Registrazione
    {
        public string IdAssociazione { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceFiscaleVaccinatore { get; set; }
        public string CodiceAic { get; set; }
        public string DataEffettuazione { get; set; }
        public string CodiceISTATComuneEffettuazione { get; set; }
        public string Gravidanza { get; set; }
        public string NumeroDoseAssociazione { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string CodiceLotto { get; set; }
        public string InfezionePregressaCovid { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
        public List<Dictionary<string, string>> Vaccinazioni { get; set; }
    }

    internal static class Registro
    {
        private static string FilePath => Path.Combine(Path.GetDirectoryName(typeof(Registro).Assembly.Location), "Jalvebex.FSE.registro.json");

        public static List<Registrazione> Leggi() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<Registrazione>>(File.ReadAllText(FilePath)) : new List<Registrazione>();

        public static void Scrivi(List<Registrazione> registro) => File.WriteAllText(FilePath, JsonConvert.SerializeObject(registro, Formatting.Indented));
    }
}
