// Stand-in for LACN.2.0.dll, the national (Sistema TS) client library for rapid-test results: the type
// LACN.EmergenzaCovidTestRapidiManager that TestRapidiCovidPlugin loads by reflection, logged in with
// user, password and PIN (the proxy is not needed to reach the stand-in).
namespace LACN
{
    public class EmergenzaCovidTestRapidiManager : ServizioTestRapidi
    {
        protected override string Nome => "LACN";
        protected override bool ConPin => true;

        public void SetCredentials(string username, string password, string pin, System.Net.IWebProxy proxy)
        {
            Username = username;
            Password = password;
            Pin = pin;
        }
    }
}
