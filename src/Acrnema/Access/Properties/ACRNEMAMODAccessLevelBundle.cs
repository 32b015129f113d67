using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access.Properties
{
	/// <summary>
	/// <para>A bundle to hold all the ACRNEMAMOD specific properties</para>This is used by both the ACRNEMAMODDevice
	/// and ACRNEMAMODMediaDevice.  It is important that all the properties be defined here, so that
	/// devices and media devices will require separate Access Level configurations.
	/// <para> $$ ACRNEMAMOD Access Level System Admin
	/// This is a set of properties loaded for the PropertyBundle which are required to 
	/// use the ACRNEMAMODDevice and ACRNEMAMODMediaDevice. The configuration of this bundle is
	/// expected to be tailored to the user's requirement by the System Administrator.
	/// <para> The following properties are configurable:
	/// <para><u>minLazyBulkLength</u>
	/// Specifies the length of bulk object value above which lazy evaluation is performed.  An 
	/// object value can be of OB/OV/UN/OW VR. By giving this value limitation, it will avid the 
	/// buffer of storing large amount of data in memory.
	/// <para><i>Default value:</i> 16384
	/// <para><i>Config Example:</i>*MinLazyBulkLength=16384
	/// <para><u>supportLockUnLock</u>
	/// Specifies whether the IOD will be locked in the device while Access IOD in StartAccess operation.  
	/// This locking flag is set by the client so that locking functionality can be explicitly controlled 
	/// per ePR.  The user of the Acrnema layer needs to unlock the device, when access level is completed.
	/// for sharing with other user of the same device.
	/// <para><i>Default value:</i> false
	/// <para><i>Config Example:</i>*SupportLockUnLock=true
	/// <para><u>defaultBulkTags</u>
	/// This is used when MOD access level is created without explicitly specifying the Bulk Tags
	/// in the uint array.  All Bulk Tags currently specified for the device are used. 
	/// <para><i>Default value:</i> To reduce access time, we select only the tags that we know are used 
	/// by imaging.  This assumption list.  The  Pixel Data (7FE00010H) is a dummy entry.  It is required to
	/// handle the Image Request process properly as the Image Request Buffer only store Image instead of 
	/// Lazy Evaluation Objects.
	/// <para><i>Config Example:</i>*DefaultBulkTags= 
	/// [2145386512=w0x7FE00010],[2147549185=w0x80010001],[2148597765=w0x80110005],[2148597766=w0x80110006],[2197880833=w0x83010001]
	/// <para><u>defaultDeviceNumber</u>
	/// Specifies the attached device for access level.  The default device number can be overriden by the 
	/// client by placing the device number in a uint[] parameter to the StartAccess() method.
	/// value.
	/// <para><i>Default value:</i>*DefaultDeviceNumber=1
	/// <para><u>useDictionaryForComposite</u>
	/// Specifies whether or not to use the DataDictionary to determine an appropriate IFLObject type 
	/// for OB/OW Values.  If this property is set to true, the system loads the 
	/// DataDictionary, which is used to look up the default VR for the tag if the file is being
	/// accessed using composite read mode.  If it is false (the default), IFLObject types are
	/// inferred based simply on the file type.
	/// <para><i>Default value:</i> false
	/// <para><i>Config Example:</i>UseDictionaryForComposite=true
	/// <para> $$ See Also DataAccessBundle class
	/// <para> $$ IOD Requirement ACRNEMAMOD Transactions Requirements
	/// This process is encapsulated in ACRNEMAMOD Access Process. The process is used to parse a file into the 
	/// Record Layer as the 'Record Structure' for further process under ACR/NEMA MOD.
	/// ACRNEMAMOD Access is the process that reads the medium of the storage unit to extract data. Since this
	/// process involve with file access, it is assumed that device and media are available.
	/// Since the file structure is predetermined, it is possible to have the the transaction format as 
	/// described in the diagram ACRNEMAMOD Tranaction Format.  Any error in the operation is captured and
	/// result in the termination for the native layer for Acrnema Mod. 
	/// NOTE:  Since there is a potential for referring bulk values for over 1000 image per multi-frame set, the 
	/// attributes should be optimized.  What has been specified is based on the request by the sample print and 
	/// the sample select use case.  It is assumed the number of the image is less than 1000.
	/// </summary>
	public class ACRNEMAMODAccessLevelBundle : PropertyBundle
	{
		#region private declaration
		/// <summary>
		/// Sets the defaults that administrator configuration may later override.
		/// </summary>
		private void SetupAccessLevel()
		{
			// Each decimal value is the tag shown beside it in hex, for example 0x7FE00010 =
			// 2145386512. Keep the comment and the number in step when editing. The config example
			// in the class summary uses the same five values.
			uint[] tags		= 
							{
							/* 0x7FE00010 */	2145386512,
							/* 0x80010001 */	2147549185,
							/* 0x80110005 */	2148597765,
							/* 0x80110006 */	2148597766,
							/* 0x83010001 */	2197880833
							};
			// Bulk values longer than 16384 bytes are evaluated lazily instead of being held in
			// memory.
			this["minLazyBulkLength"]			= 16384;
			// Locking is off by default; when it is enabled, the caller must unlock the device
			// after access.
			this["supportLockUnLock"]			= false;
			this["defaultBulkTags"]				= tags;
			// Stored as the string "1", not as an integer, unlike the other numeric defaults here.
			this["defaultDeviceNumber"]			= "1";
			// With false, object types are inferred from the file type and no dictionary is loaded
			// for composite reads.
			this["useDictionaryForComposite"]	= false;
		}
		#endregion

		#region override PropertyBundle
		/// <summary>
		/// Load all needed properties to the code
		/// </summary>
		public override void InitializeContents()
		{
			// Every property must be defined here so that devices and media devices share one
			// complete access-level bundle.
			SetupAccessLevel();
		}
		#endregion
	}
}
