// Stand-in for the DICOM toolkit's value representation codes (standard VR table order, AE=0 ... UT=25; OF, added later, 26).
namespace PHI.DicomObjectToolKit
{
    public enum DorlelioValueRepresentation
    {
        vrApplicationEntity = 0,
        vrAgeString = 1,
        vrCodeString = 3,
        vrDate = 4,
        vrDecimalString = 5,
        vrDateTime = 6,
        vrLongString = 10,
        vrLongText = 11,
        vrOtherByteString = 12,
        vrOtherWordString = 13,
        vrPersonName = 14,
        vrShortString = 15,
        vrSequence = 17,
        vrShortText = 19,
        vrTime = 20,
        vrUid = 21,
        vrUnsignedLong = 22,
        vrUnknown = 23,
        vrUnlimitedText = 25,
        vrOtherFloatString = 26,
    }
}
