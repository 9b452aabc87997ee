/*
 * Declares two enums; none of the imported namespaces are used by them.
 */
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using MilleExtractor.Tornerix.StruttureDati;
using Utility;
using System.Collections.Concurrent;
using IO.Swagger.Api;
using IO.Swagger.Model;
using IO.Swagger.Client;

namespace MilleExtractor
{
    /// <summary>
    /// Returned by IExtractor.GetRetrieveType to report the retrieve mode.
    /// </summary>
    public enum enRetrieveType { SingleAndAll, OnlySinglePAtient, OnlyAllPatients, None }

    public enum enStati { Da_inviare, Da_aggiornare, Da_eliminare, Inviato, Eliminato, Non_inviabile }
}
