namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

/// <summary>
/// Transfer syntax
/// </summary>
public class DICOMTransferSyntax : IDICOMTransferSyntax {
    /// <summary>
    /// This private UID appears last in KNOWNBYUID with no compressor, so it decodes as plain
    /// explicit VR little endian.
    /// </summary>
    private const string CTPrivateRLEExtTransferSyntaxUID = "1.3.46.670589.33.1.4.1";
    /// <summary>
    /// A single codec instance is shared by every transfer syntax built with the default
    /// constructors. The AllowIllegalDICOM and LogIllegalDICOM setters change that codec, so
    /// setting them on one instance affects all the others that share it.
    /// </summary>
    private static IDICOMUnicodeCodec defaultCodec = new DICOMUnicodeCodec();

    /// <summary>
    /// The transfer systnax that have been built in
    /// 
    /// 1.2.840.10008.1.2 Implicit VR Little Endian: Default Transfer Syntax for DICOM
    /// 1.2.840.10008.1.2.1 Explicit VR Little Endian
    /// 1.2.840.10008.1.2.2 Explicit VR Big Endian
    /// 
    /// 1.2.840.10008.1.2.4.70 JPEG LOSSLESS NON HIERARCHY FIRST ORDER PREDICTION
    /// 1.2.840.10008.1.2.4.50 JPEG LOSSLESS SEQUENTIAL
    /// 1.2.840.10008.1.2.4.51 JPEG EXTENDED SEQUENTIAL
    /// 1.2.840.10008.1.2.4.58 JPEG LOSSY NON HIERARCHY: PROCESS 15
    /// 1.2.840.10008.1.2.4.65 JPEG LOSSLESS NON HIERARCHY PROCESS 28
    /// 1.2.840.10008.1.2.4.66 JPEG LOSSLESS NON HIERARCHY:PROCESS 29
    /// 
    /// 1.2.840.10008.1.2.4.80 JPEG_LS_SEQUENTIAL_LOSSLESS  (lossless default)
    /// 1.2.840.10008.1.2.4.81 JPEG_LS_SEQUENTIAL_LOSSY     (lossy = near lossless)
    /// 
    /// 1.2.840.10008.1.2.5 RLE
    /// 
    /// Private RLE CT transfer syntax, used internally by CTg images.
    /// "0.0.CTPrivateRLE"
    /// 
    /// </summary>
    private static readonly DICOMTransferSyntax[] KNOWNBYUID = {
        new DICOMTransferSyntax("1.2.840.10008.1.2", false, false, false, 0, null),
        new DICOMTransferSyntax("1.2.840.10008.1.2.1", true, false, false, 0, null),
        new DICOMTransferSyntax("1.2.840.10008.1.2.2", true, true, false, 0, null),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.70", true, false, false, 18, "JPEG_14_LS_FIRSTORDER_PEGASUS"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.57", true, false, false, 8, "JPEG_LS_PROCESS_14_MIPDEFAULT"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.50", true, false, true, 1, "JPEG_LOSSY_BASELINE_PEGASUS"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.51", true, false, true, 2, "JPEG_LOSSY_EXTENDED_PEGASUS"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.58", true, false, false, 9, "JPEG_LOSSLESS_PROCESS_15_MIPDEFAULT"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.65", true, false, false, 16, "JPEG_LOSSLESS_PROCESS_28_MIPDEFAULT"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.66", true, false, false, 17, "JPEG_LOSSLESS_PROCESS_29_MIPDEFAULT"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.80", true, false, false, 24, "JPEG_LS_SEQUENTIAL_LOSSLESS"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.81", true, false, true, 25, "JPEG_LS_SEQUENTIAL_LOSSY"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.5", true, false, false, 19, "RLE_MIPDEFAULT"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.90", true, false, false, 20, "JPEG2000_LOSSLESS_PEGASUS"),
        new DICOMTransferSyntax("1.2.840.10008.1.2.4.91", true, false, true, 21, "JPEG2000_PEGASUS"),
        new DICOMTransferSyntax("0.0.CTPrivateRLE", true, false, false, 22, "CT_PRIVATE_RLE_MIPDEFAULT"),
        new DICOMTransferSyntax("0.0.Dummy", true, false, false, 23, "DUMMY_COMPRESS_MIPDEFAULT"),
        new DICOMTransferSyntax(CTPrivateRLEExtTransferSyntaxUID, true, false, false, 0, null)
    };

    private string transferSyntaxUID;
    private bool isExplicitVr;
    private bool isBigEndian;
    private bool isLossyCompressTransferSyntax;
    private int compressFormat;
    private bool addGroupLengthAttributes;
    private bool encodeForLengthOnly;
    private string compressorBrokerContext;
    private string[] preferredCharacterSets;
    private IDictionary replaceUnknownCharacterSets;
    private bool specificCharacterSetsRecursionInited;
    private IDICOMUnicodeCodec codec = defaultCodec;

    // This indicates state of recursion, specifically whether to use repopulated root charset or not
    // It cannot be boolean because static method calls done recursively
    // Hence, need to persist this member per instance of transfer syntax.

    // -1 if its passed as undefined OR if specific character set tag is not consumed
    // 0 if its consumed by the top level attribute classes.
    // 1 if its used by the top level class but encountered in the nested level.
    private int specificCharacterSetsRecursion = -1;
    //  This flag will allow overriding the old DCM behavior of character mapping only if it indicates 
    //  that there is an illegal character in incoming dicom object.  For information, the DCM default behavior 
    //  is to always do mapping by default, irrespective of VR mapped (same IDICOM interface method)
    private bool allowIllegalDICOM = SystemConstants.AllowIllegalDICOM;
    //  LogIllegalDICOM is a flag that in conjunction with allowIllegalDICOM will
    //  provide enhanced debugging to log when AllowIllegalDICOM is true
    //  This will give the ability for the method corrupting the charset to be easily identified
    private bool logIllegalDICOM = true;

    /// <summary>
    /// Create empty transfer syntax where initialisation deferred
    /// </summary>
    public DICOMTransferSyntax() {
        transferSyntaxUID = null;
        isExplicitVr = false;
        isBigEndian = false;
        isLossyCompressTransferSyntax = false;
        compressFormat = 0;
        compressorBrokerContext = null;
    }

    /// <summary>
    /// Create an explicit transfer syntax by cloning
    /// </summary>
    /// <param name="aTransferSyntax">Transfer syntax to clone</param>
    public DICOMTransferSyntax(IDICOMTransferSyntax aTransferSyntax) {
        this.transferSyntaxUID = aTransferSyntax.TransferSyntaxUID;
        this.isExplicitVr = aTransferSyntax.UseExplicitVR;
        this.isBigEndian = aTransferSyntax.UseBigEndian;
        this.isLossyCompressTransferSyntax = aTransferSyntax.IsLossyCompression;
        this.compressFormat = aTransferSyntax.CompressFormat;
        this.addGroupLengthAttributes = aTransferSyntax.AddGroupLengthAttributes;
        this.encodeForLengthOnly = aTransferSyntax.EncodeForLengthOnly;
        this.compressorBrokerContext = aTransferSyntax.CompressorBrokerContext;
        this.preferredCharacterSets = aTransferSyntax.PreferredCharacterSets;
        this.replaceUnknownCharacterSets = aTransferSyntax.ReplaceUnknownCharacterSets;
        this.codec = aTransferSyntax.DICOMUnicodeCodec;
        this.specificCharacterSetsRecursion = aTransferSyntax.SpecificCharacterSetsRecursion;
        this.specificCharacterSetsRecursionInited = aTransferSyntax.IsSpecificCharacterSetsRecursionInitialised;
        // Assigned through the properties rather than the fields so the cloned codec gets the same
        // flags. The clone shares the codec object with the source.
        this.AllowIllegalDICOM = aTransferSyntax.AllowIllegalDICOM;
        this.LogIllegalDICOM = aTransferSyntax.LogIllegalDICOM;
    }

    /// <summary>
    /// Builds only the entries of the KNOWNBYUID table. A compress value of 0 means no compression,
    /// and then the broker context is null.
    /// </summary>
    private DICOMTransferSyntax(string uid, bool explicitVR, bool bigEndian, bool LossyCompress, int compress, string brokerContextForCompressor) {
        transferSyntaxUID = uid;
        isExplicitVr = explicitVR;
        isBigEndian = bigEndian;
        isLossyCompressTransferSyntax = LossyCompress;
        compressFormat = compress;
        compressorBrokerContext = brokerContextForCompressor;
    }

    /// <summary>
    /// Initialize transfer syntax by external configuration
    /// </summary>
    /// <param name="useExplicitVr">Means: use transferSyntaxUID if defined otherwise given Explicit/Implicit/etc</param>
    /// <param name="useBigEndian">Endianess</param>
    /// <param name="usecompressFormat">Compressor, ignored if Explicit/Implicit</param>
    /// <param name="brokerContextForCompressor">Extra configuration info which is given to compressor</param>
    /// <returns />
    public virtual void Init(bool useExplicitVr, bool useBigEndian, int usecompressFormat, string brokerContextForCompressor) {
        // Clearing the UID marks this syntax as defined by its flags rather than by a standard
        // UID. The lossy flag is left as it was.
        transferSyntaxUID = null;
        isExplicitVr = useExplicitVr;
        isBigEndian = useBigEndian;
        compressFormat = usecompressFormat;
        compressorBrokerContext = brokerContextForCompressor;
    }

    /// <summary>
    /// Initialize transfer syntax by external configuration.  No compression
    /// </summary>
    /// <param name="useExplicitVr">Means: use transferSyntaxUID if defined otherwise given Explicit/Implicit/etc</param>
    /// <param name="useBigEndian">Endianess</param>
    /// <returns />
    public virtual void Init(bool useExplicitVr, bool useBigEndian) {
        // This overload also leaves the broker context and the lossy flag unchanged.
        transferSyntaxUID = null;
        isExplicitVr = useExplicitVr;
        isBigEndian = useBigEndian;
        compressFormat = 0;
    }

    /// <summary>
    /// Initialize transfer syntax by UID
    /// </summary>
    /// <param name="transSyntaxUID">Found from DA_UIDS</param>
    /// <returns />
    public virtual void InitFromUID(string transSyntaxUID) {
        bool found = false;
        // A linear search that stops at the first match. A null argument throws
        // NullReferenceException; an unknown UID reaches the exception below.
        for (int i = 0; !found && i < KNOWNBYUID.Length; i ++) {
            DICOMTransferSyntax t = KNOWNBYUID[i];
            // CompareTo is culture-sensitive, but UIDs made of digits and dots compare the same as
            // with ordinal comparison.
            if (transSyntaxUID.CompareTo(t.transferSyntaxUID) == 0) {
                found = true;
                // Only the encoding fields are copied from the table entry; the group length,
                // charset and codec settings of this instance are kept.
                this.transferSyntaxUID = transSyntaxUID;
                this.isExplicitVr = t.isExplicitVr;
                this.isBigEndian = t.isBigEndian;
                this.isLossyCompressTransferSyntax = t.isLossyCompressTransferSyntax;
                this.compressFormat = t.compressFormat;
                this.compressorBrokerContext = t.compressorBrokerContext;
            }
        }
        if (!found) {
            throw new Exception("transfersyntax not recognized");
        }
    }

    /// <summary>
    /// Get transferSyntaxUID
    /// </summary>
    /// <returns>transferSyntaxUID or null if non-standard explicit/implicit/compress, etc.</returns>
    public virtual string TransferSyntaxUID {
        get {
            return this.transferSyntaxUID;
        }
    }

    /// <summary>
    /// Explicit VR
    /// </summary>
    /// <returns>True if explicit VR</returns>
    public virtual bool UseExplicitVR {
        get {
            return this.isExplicitVr;
        }
    }

    /// <summary>
    /// BIG endian
    /// </summary>
    /// <returns>True if big endian</returns>
    public virtual bool UseBigEndian {
        get {
            return this.isBigEndian;
        }
    }

    /// <summary>
    /// Compressed
    /// </summary>
    /// <returns>Which compress algorithm, always NONE if this object is Explicit/Implicit/...</returns>
    public virtual int CompressFormat {
        get {
            return this.compressFormat;
        }
    }

    /// <summary>
    /// Whether to add group length element for each group
    /// </summary>
    public virtual bool AddGroupLengthAttributes {
        get {
            return this.addGroupLengthAttributes;
        }
        set {
            this.addGroupLengthAttributes = value;
        }
    }

    /// <summary>
    /// Is the transfer syntax compressed?
    /// </summary>
    /// <returns>Whether the syntax is comrpessed or not</returns>
    public virtual bool IsCompressed {
        get {
            // Derived only from the format number, so an instance set up by Init with format 0
            // counts as uncompressed even if a broker context is present.
            return this.compressFormat != 0;
        }
    }

    /// <summary>
    /// Gets or sets PreferredCharacterSets.  Can be null or empty string array
    /// </summary>
    public virtual string[] PreferredCharacterSets {
        get {
            return this.preferredCharacterSets;
        }
        set {
            this.preferredCharacterSets = value;
        }
    }

    /// <summary>
    /// Gets or sets ReplaceUnknownCharacterSets.  Can be null or any contents, not necessarily Strings
    /// </summary>
    public virtual IDictionary ReplaceUnknownCharacterSets {
        get {
            return this.replaceUnknownCharacterSets;
        }
        set {
            this.replaceUnknownCharacterSets = value;
        }
    }

    /// <summary>
    /// Gets or sets AllowIllegalDICOM If set to true - DA will not consider invalid element values a failure, but make it readable
    /// </summary>
    public virtual bool AllowIllegalDICOM {
        get {
            return this.allowIllegalDICOM;
        }
        set {
            this.allowIllegalDICOM = value;
            // Also sets the flag on the codec, which may be shared with other transfer syntax
            // instances.
            codec.IllegalCharsAsQuesMark = value;
        }
    }

    /// <summary>
    /// Gets or sets LogIllegalDICOM If set to true & AllowIllegalDICOM is true - DA will log illegal charsets
    /// This will make it easier to debug to identify which part of the code is converting illegal to legal DICOM 
    /// </summary>
    public virtual bool LogIllegalDICOM {
        get {
            return this.logIllegalDICOM;
        }
        set {
            this.logIllegalDICOM = value;
            codec.LogIllegalDICOM = value;
        }
    }

    /// <summary>
    /// Gets or sets total number of recursions needed
    /// </summary>
    public virtual int SpecificCharacterSetsRecursion {
        get {
            return this.specificCharacterSetsRecursion;
        }
        set {
            this.specificCharacterSetsRecursion = value;
            // Any assignment marks the recursion as initialised, even an assignment of -1.
            // Increment and decrement do not set this flag.
            this.specificCharacterSetsRecursionInited = true;
        }
    }

    /// <summary>
    /// Increment recursion
    /// </summary>
    public virtual void IncrementSpecificCharacterSetsRecursion() {
        // No bounds are checked; callers must keep increments and decrements balanced so the
        // -1/0/1 states described above hold.
        this.specificCharacterSetsRecursion ++;
    }

    /// <summary>
    /// Decrement recursion
    /// </summary>
    public virtual void DecrementSpecificCharacterSetsRecursion() {
        this.specificCharacterSetsRecursion --;
    }

    /// <summary>
    /// Check for recursion initialized. Initialized may be false even when recursion is 0.
    /// </summary>
    public virtual bool IsSpecificCharacterSetsRecursionInitialised {
        get {
            return this.specificCharacterSetsRecursionInited;
        }
    }

    /// <summary>
    /// Gets or sets DICOMUnicodeCodec
    /// </summary>
    public virtual IDICOMUnicodeCodec DICOMUnicodeCodec {
        get {
            return this.codec;
        }
        set {
            this.codec = value;
        }
    }

    /// <summary>
    /// Optimize compression for length of bitstream, false for default of last used compression transfer syntax
    /// </summary>
    public virtual bool EncodeForLengthOnly {
        get {
            return this.encodeForLengthOnly;
        }
        set {
            this.encodeForLengthOnly = value;
        }
    }

    /// <summary>
    /// Customized broker context, used for delta compression parameters etc.
    /// </summary>
    public virtual string CompressorBrokerContext {
        get {
            return this.compressorBrokerContext;
        }
        set {
            this.compressorBrokerContext = value;
        }
    }

    /// <summary>
    /// Whether lossy compression or not.
    /// Range = {TRUE, FALSE}
    /// </summary>
    public virtual bool IsLossyCompression {
        get {
            return this.isLossyCompressTransferSyntax;
        }
    }
}
}
