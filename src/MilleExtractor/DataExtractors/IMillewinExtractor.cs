/*
 * Contract for extractors that load IIdMw items for a patient, practitioner and date range.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Beans;
using Utility;

namespace MilleExtractor.DataExtractors
{
    interface IMillewinExtractor
    {
        List<Beans.Interface.IIdMw> LoadData(Beans.Interface.IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine);

        /// <summary>
        /// Results come back as untyped objects, so callers must cast them.
        /// </summary>
        List<object> GetData();
    }

}
