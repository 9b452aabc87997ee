/*
 * Explicit values 1 to 3, so the default value 0 names no member.
 */
namespace MilleExtractor.Tornerix.StruttureDati
{
    public enum TipoRendicontazione
    {
        Libera = 1,
        Mensile = 2,
        Settimanale = 3,
    }
}
