/*
 * Sets up three fixed lookup tables that translate short or numeric code strings into numeric code
 * strings. They are filled once, when the type is initialised, and keys are matched exactly and
 * case-sensitively.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Common;
using System.Xml.Serialization;
using Beans;
using System.Data.SqlClient;
using RestSharp;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;
using MilleExtractor;
        
namespace Immunization.Extraction
{
    partial class ImmunizationExtractor : IExtractor
    {             
        /// <summary>
        /// The runtime runs this once, before the type is first used. A duplicate key in any
        /// initializer throws, and the type then fails with TypeInitializationException.
        /// </summary>
        static ImmunizationExtractor()
        {
            // Both short codes and long numeric codes are keys, and the same value may appear
            // under several keys.
            VaccineCodeMapOne = new Dictionary<string, string>
            {
                { "XXX", "712000100021521" },
                { "ACM", "941000100001020" },
                { "AST", "941000100001420" },
                { "VENI", "941000100008120" },
                { "831000001031710", "712000100021521" },
                { "941100000061619", "941000100001620" },
                { "831000000180218", "941000100008020" }
            };

            // Some values here are keys in the third map. For example, "XXX" gives
            // 941100000131618, which the third map turns into 941000100001420.
            VaccineCodeMapTwo = new Dictionary<string, string>
            {
                { "XXX", "941100000131618" },
                { "VENI", "941100000071619" },
                { "ACM", "831100000006422" },
                { "712000100021521", "831100000457523" },
                { "AST", "831100000018618" }
            };

            // ACM and AST share one value, which is allowed because only keys must be unique.
            VaccineCodeMapThree = new Dictionary<string, string>
            {
                { "XXX", "941000100001120" },
                { "ACM", "831000000492218" },
                { "AST", "831000000492218" },
                { "VENI", "941000100001420" },
                { "941100000131618", "941000100001420" },
                { "941100000071619", "941000100001420" },
                { "831100000006422", "941000100001020" }
            };
        }
    }
}
