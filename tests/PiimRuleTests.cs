/*
 * Checks the PIIM codec's rules against a small CT file that Dcmtk.Make writes and
 * DICOMFileConnection reads back into a DICOM data object. PMSDICOMCodec.CompositeToNormalized
 * turns that object into a list of levels ordered from the leaf up to the root.
 * NormalizedToComposite and IsLeafObject are then checked on those levels or on empty typed
 * objects. Each test writes into its own folder, which Dispose deletes.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Tests
{
    /// <summary>The rules the PIIM jobs rest on: ROID forms, composite ↔ normalized levels, SOP classes, leaf detection.</summary>
    public class PiimRuleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public PiimRuleTests()
        {
            // The start's own config: its broker registrations make the objects the codec creates.
            ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes the file that Composite wrote.
            Directory.Delete(folder, true);
        }

        private IDataObject Composite(string sopClass)
        {
            // Patient ID (0010,0020) and SOP instance UID (0008,0018) are set here so the tests
            // can find them again on particular levels.
            string file = Dcmtk.Make(folder, "c", "(0008,0016) UI [" + sopClass + "]\n(0008,0018) UI [1.2.3.9.1]\n(0008,0060) CS [CT]\n" +
                "(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0020,000d) UI [1.2.3.9]\n(0020,000e) UI [1.2.3.9.0]\n(0020,0013) IS [1]\n", "");
            var connection = new DICOMFileConnection();
            connection.DICOMHomeDir = folder;
            // ReadDataObject fills two separate objects; only the second, the data set, is
            // returned and examined.
            var meta = (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
            var dataSet = (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
            connection.ReadDataObject(file, meta, dataSet);
            return dataSet;
        }

        private static IDataObject Normalized(string type)
        {
            // Creates an empty object of the given PIIM type, which is enough for IsLeafObject
            // because its answer rests on the type alone.
            return DataItemsFactoryUtil.CreateDataObject(type, DAIDictionaryUtil.PIIMDictionary, "DORLELIO_DICOM");
        }

        [Fact]
        public void ACompositeSplitsIntoTheNormalizedLevelsEachWithItsOwnAttributes()
        {
            // 1.2.840.10008.5.1.4.1.1.2 is the DICOM CT Image Storage SOP class, so the leaf
            // becomes a CTImage.
            IList normalized = new PMSDICOMCodec().CompositeToNormalized(Composite("1.2.840.10008.5.1.4.1.1.2"), "IPersistentDataObject");
            var types = new ArrayList();
            foreach (IDataObject level in normalized) types.Add(level.Type);
            // From the leaf up to the root.
            Assert.Equal(new object[] { "CTImage", "Series", "Examination", "Study", "Patient", "Root" }, types.ToArray());
            // Index 4 is Patient, following the order asserted above.
            IDataObject image = (IDataObject)normalized[0], patient = (IDataObject)normalized[4];
            Assert.Equal("P1", DAIUtil.GetStringValue(patient, 0x00100020u));
            // Patient ID stays on the Patient level only; the image level does not carry a copy.
            Assert.False(image.HasAttribute(0x00100020u));
            Assert.Equal("1.2.3.9.1", DAIUtil.GetStringValue(image, 0x00080018u));

        }

        [Fact]
        public void ASopClassTheModelDoesNotKnowBecomesAForeignLeaf()
        {
            // 1.2.3.4.5 is not a SOP class the model knows, so no typed leaf can be chosen.
            IList normalized = new PMSDICOMCodec().CompositeToNormalized(Composite("1.2.3.4.5"), "IPersistentDataObject");
            IDataObject leaf = (IDataObject)normalized[0];
            Assert.Equal("FOREIGN", leaf.Type);
            Assert.True(new PMSDICOMCodec().IsLeafObject(leaf));
        }

        /// <summary>Normalized levels without a leaf (a series and the levels above it) are no object for composition: conversion failure 2.</summary>
        [Fact]
        public void NormalizedLevelsWithoutALeafAreNoObjectForComposition()
        {
            IList normalized = new PMSDICOMCodec().CompositeToNormalized(Composite("1.2.840.10008.5.1.4.1.1.2"), "IPersistentDataObject");
            var levels = new ArrayList(normalized);
            levels.RemoveAt(0);   // Series, Examination, Study, Patient, Root
            // Without the leaf at index 0, the codec has no object to compose from, and it throws.
            FailException error = Assert.Throws<FailException>(() => new PMSDICOMCodec().NormalizedToComposite(levels, new DICOMConverter()));
            Assert.Equal(2, error.ErrorCode);
            Assert.Equal("Unknown object for composition", error.Message);
        }

        [Fact]
        public void LeavesAreTheTypesWithoutChildTypes()
        {
            var codec = new PMSDICOMCodec();
            // CTImage and Frame have no child types, while MFImage, GeneralSeries and Study do.
            Assert.True(codec.IsLeafObject(Normalized("CTImage")));
            Assert.True(codec.IsLeafObject(Normalized("Frame")));
            Assert.False(codec.IsLeafObject(Normalized("MFImage")));        // its frames are below it
            Assert.False(codec.IsLeafObject(Normalized("GeneralSeries")));  // holds what a Series holds
            Assert.False(codec.IsLeafObject(Normalized("Study")));
        }
    }
}
