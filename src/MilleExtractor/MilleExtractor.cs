using System.Windows.Forms;
using Beans;
using Bridge;
using Beans.Interface;
using DataLayer;
using MilleExtractor.Tornerix.StruttureDati;
using static MilleExtractor.DatiInviatiExtractor;
using StructureDatas.Common;
using Utility;
using System.Collections.Concurrent;
using Bridge.Tornerix;
using ExtractorModel.Beans;
using ExtractorModel.BridgeDS;
using static MilleExtractor.Tornerix.StruttureDati.CommonStruct;
using CommonComponents;
using IO.Swagger.Api;
using IO.Swagger.Model;
using IO.Swagger.Client;

namespace MilleExtractor
{
    /// <summary>
    /// None means the extractor offers no retrieval mode.
    /// </summary>
    public enum enRetrieveType { SingleAndAll, OnlySinglePAtient, OnlyAllPatients, None }

    /// <summary>
    /// Record lifecycle states; Non_inviabile marks records that cannot be sent at all.
    /// </summary>
    public enum enStati { Da_inviare, Da_aggiornare, Da_eliminare, Inviato, Eliminato, Non_inviabile }
}
