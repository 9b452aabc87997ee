// Stand-in for SistTelbelia.dll, the regional registry's client library that the plug-ins load by
// reflection: SistTelbelia.Main and its Servizi. Servizi is split by service into partial files.
namespace SistTelbelia
{
    public partial class Main
    {
        public Servizi Servizi { get; } = new Servizi();
    }

    public partial class Servizi
    {
    }
}
