/*
 * Internal enum of three members, visible only inside its own assembly.
 */
namespace MilleExtractor
{
    internal enum enTipo
    {
        ULTIMO, TUTTI, PERIODO
    }

}
