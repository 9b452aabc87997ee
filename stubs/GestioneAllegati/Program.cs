// Stand-in for the host's attachment viewer GestioneAllegati.exe: to be written.
namespace GestioneAllegati
{
    static class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
