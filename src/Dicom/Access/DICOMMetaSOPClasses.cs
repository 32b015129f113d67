using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{

   /// <summary>
   /// This class provides DICOM Meta SOP Classes as defined by the DICOM standard.
   /// Each row holds a meta SOP class followed by the SOP classes it contains.
   /// </summary>
   public class DICOMMetaSOPClasses
   {
      private static bool definitionsLoaded = false;
      /// <summary>
      /// Each row starts with the meta SOP class UID at index 0, followed by the SOP class UIDs it
      /// contains. Lookups only ever compare index 0 against the meta class, so a row must never be
      /// empty and a member UID must never be placed first.
      /// </summary>
      private static String[][] metaSOPClasses =
      {new String[] {
         "1.2.840.10008.5.1.1.9",
         "1.2.840.10008.5.1.1.1",
         "1.2.840.10008.5.1.1.2",
         "1.2.840.10008.5.1.1.4",
         "1.2.840.10008.5.1.1.16"},
      new String[] {
         "1.2.840.10008.5.1.1.18",
         "1.2.840.10008.5.1.1.1",
         "1.2.840.10008.5.1.1.2",
         "1.2.840.10008.5.1.1.4.1",
         "1.2.840.10008.5.1.1.16"},
      new String[] {
         "1.2.840.10008.5.1.1.9.1",
         "1.2.840.10008.5.1.1.1",
         "1.2.840.10008.5.1.1.2",
         "1.2.840.10008.5.1.1.4.2",
         "1.2.840.10008.5.1.1.16",
         "1.2.840.10008.5.1.1.22"},
      new String[] {
         "1.2.840.10008.5.1.1.18.1",
         "1.2.840.10008.5.1.1.1",
         "1.2.840.10008.5.1.1.2",
         "1.2.840.10008.5.1.1.4.2",
         "1.2.840.10008.5.1.1.16"},
      new String[] {
         "1.2.840.10008.3.1.2.1.4",
         "1.2.840.10008.3.1.2.1.1",
         "1.2.840.10008.3.1.2.2.1"},
      new String[] {
         "1.2.840.10008.3.1.2.5.4",
         "1.2.840.10008.3.1.2.5.1",
         "1.2.840.10008.3.1.2.6.1"},
      new String[] {
         "1.2.840.10008.3.1.2.5.5",
         "1.2.840.10008.3.1.2.3.1",
         "1.2.840.10008.3.1.2.3.2"}};
      
      public DICOMMetaSOPClasses()
      {
         if (!definitionsLoaded)
         {
            LoadDefinitions();
         }
      }

      /// <summary>
      /// The only work is setting the flag. The table is a static initializer, so it is already
      /// filled before any constructor runs.
      /// </summary>
      private void LoadDefinitions()
      {
         definitionsLoaded = true;
      }

		/// <summary>
		/// Looks if the meta SOP class contains the specified SOP class.
		/// E.g., metaSOPContainsSOPClass(MR_PRINT_MGMT, GRAYSCALE_PRINT_MNGMT) and
		///            metaSOPContainsSOPClass(MR_PRINT_MGMT, BASIC_GREYSCALE_PRINT_MNGMT) queries
		///            return true (i.e. GRAYSCALE_PRINT_MNGMT, BASIC_GREYSCALE_PRINT_MNGMT  are part of
		///            MR_PRINT_MGMT)
		/// </summary>
		public virtual bool MetaSOPClassContainsSOPClass(String metaSOPClass, String SOPClass)
		{
			// This is a linear scan over every row with exact, case-sensitive string matches. No
			// early exit happens when a meta class matches but the SOP class is absent, so
			// duplicate meta rows would still be searched.
			for (int i = 0, nr = metaSOPClasses.Length; i < nr; i++)
			{
				// A null metaSOPClass returns false here rather than throwing, because Equals is
				// called on the table entry and not on the argument.
				if (metaSOPClasses[i][0].Equals(metaSOPClass))
				{
					// The inner loop starts at 1 so the meta class never counts as containing
					// itself. A null SOPClass returns false, because Equals(null) is false.
					for (int j = 1, nrSOP = metaSOPClasses[i].Length; j < nrSOP; j++)
					{
						if (metaSOPClasses[i][j].Equals(SOPClass))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Checks to see if the possibleMetaSOPClass is known as common DICOM meta SOP class.
		/// </summary>
		public virtual bool KnownMetaSOPClass(String possibleMetaSOPClass)
		{
			// A UID that appears only as a member, such as "1.2.840.10008.5.1.1.1", is not
			// reported as known. Only index 0 of a row counts.
			for (int i = 0, nr = metaSOPClasses.Length; i < nr; i++)
			{
				if (metaSOPClasses[i][0].Equals(possibleMetaSOPClass))
				{
					return true;
				}
			}
			return false;
		}

	}
}
