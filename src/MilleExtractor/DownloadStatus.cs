/*
 * Four states, numbered 0 to 3 in declaration order by default.
 */
namespace MilleExtractor
{
    public enum DownloadStatus
    {
        INVIO_EFFETTUATO,
        INVIO_FALLITO,
        IN_ATTESA_DI_INVIO,
        DISSERVIZIO_DI_RETE_TEMPORANEO
    }
}
