// Stand-in for LazioCom.dll, Lazio's client library for rapid-test results (region 120): the type
// LazioCom.Services that TestRapidiCovidPlugin loads by reflection, logged in with user and password.
namespace LazioCom
{
    public class Services : ServizioTestRapidi
    {
        protected override string Nome => "LazioCom";
        protected override bool ConPin => false;

        public void SetCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }
}
