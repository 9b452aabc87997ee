/*
 * Declares a patient search by id, user and date range, and reading results as objects.
 */
using System;
using System.Collections.Generic;
using Beans;
using Beans.Interface;

namespace PatientSearchContracts
{
	internal interface IPatientSearchService
	{
		List<IIdMw> SearchPatients(IIdMw idMw, IUser user, DateTime dateFrom, DateTime dateTo);

		List<object> GetPatientsAsObjects();
	}
}
