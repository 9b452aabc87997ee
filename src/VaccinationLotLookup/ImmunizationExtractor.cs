/*
 * Holds three static string-to-string lookup tables on ImmunizationExtractor. Each is filled once,
 * when the type is first initialized. Every key and value is the result of
 * StringTable.StringDecoder.Resolve, called with an integer computed inline, so the text of the
 * entries exists only at run time.
 */
using System.Net.Http;
using log4net;
using Beans;
using DAO;
using System.Collections.Generic;
using Millewin.Contract;
using PDS.Contract;
using RestSharp;
using MilleExtractor;

namespace VaccinationLotLookup {
    internal partial class ImmunizationExtractor : IExtractor {
        /// <summary>
        /// Seven pairs, added through the collection initializer's Add calls. If two keys resolve
        /// to the same string, Add throws, the static initialization fails, and every later use of
        /// the class throws TypeInitializationException.
        /// </summary>
        public static Dictionary<string, string> InjectionSiteNames = new Dictionary<string, string>
            {{ StringTable.StringDecoder.Resolve(unchecked(963490597 - 1758569519) ^ -795066464), StringTable.StringDecoder.Resolve(1696745044 ^ 1696733174) }, { StringTable.StringDecoder.Resolve(-1578322137 ^ -1578334639), StringTable.StringDecoder.Resolve(-1564699223 ^ -1564687355) }, { StringTable.StringDecoder.Resolve(-1685215982 >> 6 ^ -26343438), StringTable.StringDecoder.Resolve(-1869879740 << 5 ^ 293378358) }, { StringTable.StringDecoder.Resolve(- -1589040316 ^ 1589044706), StringTable.StringDecoder.Resolve(314153953 ^ 314165793) }, { StringTable.StringDecoder.Resolve(-689392860 ^ -689405350), StringTable.StringDecoder.Resolve(-403207453 ^ -403186903) }, { StringTable.StringDecoder.Resolve(-921272669 ^ -921284659), StringTable.StringDecoder.Resolve(-248439316 ^ -248427464) }, { StringTable.StringDecoder.Resolve(5608043 << 1 ^ 11211890), StringTable.StringDecoder.Resolve(725873973 << 2 ^ -1391467408) }};
        /// <summary>
        /// Five pairs, under the same duplicate-key rule. Keys use the default string comparer,
        /// which is ordinal and case-sensitive, so a lookup must match a resolved key's exact
        /// characters and casing.
        /// </summary>
        public static Dictionary<string, string> AdministrationRouteNames = new Dictionary<string,
            string>{{ StringTable.StringDecoder.Resolve(946524327 ^ 946528477), StringTable.StringDecoder.Resolve(-1013895045 ^ -1013907455) }, { StringTable.StringDecoder.Resolve(~-1819924588 ^ 1819928601), StringTable.StringDecoder.Resolve(-1167636571 ^ -1167624233) }, { StringTable.StringDecoder.Resolve(595938989 ^ 595951143), StringTable.StringDecoder.Resolve(~-1152971434 ^ 1152951159) }, { StringTable.StringDecoder.Resolve(-711514183 ^ -711518405), StringTable.StringDecoder.Resolve(-1757960083 ^ -1757939317) }, { StringTable.StringDecoder.Resolve(-1146669110 ^ -1146681490), StringTable.StringDecoder.Resolve(386152969 << 3 ^ -1205763674) }};
        /// <summary>
        /// Seven pairs. Reading a key that is not among them with the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false instead.
        /// </summary>
        public static Dictionary<string, string> DoseLabels = new Dictionary<string,
            string>{{ StringTable.StringDecoder.Resolve(-1051131523 ^ 710725711 ^ -351935594), StringTable.StringDecoder.Resolve(-157812713 ^ -157824703) }, { StringTable.StringDecoder.Resolve(167981495 ^ 167969543), StringTable.StringDecoder.Resolve(529959839 ^ 529971945) }, { StringTable.StringDecoder.Resolve(-467511849 ^ -467507347), StringTable.StringDecoder.Resolve(-1965422299 ^ -1965410237) }, { StringTable.StringDecoder.Resolve(1034419668 ^ 1034407696), StringTable.StringDecoder.Resolve(-1167636571 ^ -1167624453) }, { StringTable.StringDecoder.Resolve(134034166 >> 3 ^ 16749710), StringTable.StringDecoder.Resolve(- -1485717035 ^ 1485705045) }, { StringTable.StringDecoder.Resolve(1486419247 ^ 1486407669), StringTable.StringDecoder.Resolve(-1051131523 ^ 710725711 ^ -351936420) }, { StringTable.StringDecoder.Resolve(946524327 ^ 946528259), StringTable.StringDecoder.Resolve(191497480 << 2 ^ 765994116) }};
    }
}
