/*
 * Abstract read-only media connection that answers repository-administration and ROID-to-file-name
 * queries by delegating to the native connection. Each of the four capacity and free-space
 * properties throws FailException when the native connection lacks IDataRepositoryAdmin.
 * ConvertROIDToFileName translates every ROID to its native form before handing the whole array
 * on.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using UI = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.PatientAnonymization;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    public abstract class PMSDICOMReadOnlyMediaDataRepositoryConnection : PMSDICOMDataRepositoryConnection,
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin, // = Admin Capacity, Admin Free, Bulk Capacity Bulk Free
        Private.Interfaces.DataAccess.Repository.IDICOMROIDToFileName // = ConvertROIDToFileName
    {
        /// <summary>
        /// Each read queries the native connection again; nothing is cached here.
        /// </summary>
        virtual public long AdminCapacity
        {
            get
            {
                if (!(nativeConnection is Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin))
                    throw new Public.Exceptions.FailException("Cannot determine Admin Capacity");
                else
                    return ((Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin)
                            nativeConnection).AdminCapacity;

            }            
        }

        virtual public long BulkCapacity
        {
            get
            {
                if (!(nativeConnection is Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin))
                    throw new Public.Exceptions.FailException("Cannot determine Bulk Capacity");
                else
                    return ((Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin)
                            nativeConnection).BulkCapacity;

            }
        }

        virtual public float AdminFree
        {
            get
            {
                if (!(nativeConnection is Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin))
                    throw new Public.Exceptions.FailException("Cannot determine Admin Free");
                else
                    return ((Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin)
                            nativeConnection).AdminFree;

            }
        }

        virtual public float BulkFree
        {
            get
            {
                 if (!(nativeConnection is Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin))
                    throw new Public.Exceptions.FailException("Cannot determine Bulk Free");
                else
                    return ((Public.Interfaces.DataAccess.Repository.IDataRepositoryAdmin)
                            nativeConnection).BulkFree;

            }
        }

        /// <summary>
        /// The whole call fails on the first ROID that starts with FRAME, which is logged as a
        /// non-recoverable error, or on the first that has no native form, with that ROID
        /// anonymized in the message. A null entry is not rejected here and goes on to
        /// GetNativeRoid. Native ROIDs are kept in input order.
        /// </summary>
        public System.Collections.IList ConvertROIDToFileName(string[] roids)
        {
            string[] nativeRoids = new string[roids.Length];
            for (int i = 0; i < roids.Length; i++)
            {
                string roid = roids[i];
                if (roid != null && roid.StartsWith("FRAME"))
                {
                    string err = "ROID To File Names resolution is not supported for Frame level roids";
                    Log.LogNonRecoverableError(LogEvent.repositoryConnection, err);
                    throw new Public.Exceptions.FailException(err);
                }

                string nativeRoid = PMSDICOMReadImportController.GetNativeRoid(roid);
                if (nativeRoid == null)
                    throw new Public.Exceptions.NotPresentException("'" + UI.AnonymizePatientInfoForDeployment(roid) + "' is not a valid roid.");

                nativeRoids[i] = nativeRoid;
            }

            // Without native support, NativeNotProvides is called with the interface name, and
            // null is returned if that call returns.
            if (nativeConnection is Private.Interfaces.DataAccess.Repository.IDICOMROIDToFileName)
                return ((Private.Interfaces.DataAccess.Repository.IDICOMROIDToFileName)
                    nativeConnection).ConvertROIDToFileName(nativeRoids);
            else
            {
                NativeNotProvides("IDICOMROIDToFileName");
                return null;
            }
        }
    }
}
