// Stand-in for the platform's storage device: the file form in which the folder device keeps a DICOM object (tags with VR and typed values, sequences nested).
using System;
using System.IO;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public static class DicomObjectFile
    {
        private const int Magic = 0x4F434944;
        private static readonly Type[] ElementTypes = { typeof(string), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(float), typeof(double), typeof(DicomObject) };

        public static void Save(DicomObject dicomObject, string path)
        {
            string temp = path + ".tmp";
            using (BinaryWriter writer = new BinaryWriter(File.Create(temp)))
            {
                writer.Write(Magic);
                Write(writer, dicomObject);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        public static DicomObject Load(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.ReadInt32() != Magic) throw new InvalidDataException(path + " is not a stored DICOM object");
                return Read(reader);
            }
        }

        private static void Write(BinaryWriter writer, DicomObject dicomObject)
        {
            writer.Write(dicomObject.Tags.Count);
            foreach (uint tag in dicomObject.Tags)
            {
                Array values = dicomObject.GetValues(tag);
                int code = Array.IndexOf(ElementTypes, values.GetType().GetElementType());
                if (code < 0) throw new NotSupportedException("Values of " + values.GetType().Name + " cannot be stored");
                writer.Write(tag);
                writer.Write(dicomObject.GetVR(tag) ?? "UN");
                writer.Write(code);
                writer.Write(values.Length);
                if (code == 1) { writer.Write((byte[])values); continue; }
                foreach (object value in values)
                {
                    switch (code)
                    {
                        case 0: writer.Write((string)value ?? ""); break;
                        case 2: writer.Write((short)value); break;
                        case 3: writer.Write((ushort)value); break;
                        case 4: writer.Write((int)value); break;
                        case 5: writer.Write((uint)value); break;
                        case 6: writer.Write((long)value); break;
                        case 7: writer.Write((float)value); break;
                        case 8: writer.Write((double)value); break;
                        default: Write(writer, (DicomObject)value); break;
                    }
                }
            }
        }

        private static DicomObject Read(BinaryReader reader)
        {
            DicomObject dicomObject = DicomObjectFactory.CreateDicomObject();
            int count = reader.ReadInt32();
            for (int a = 0; a < count; a++)
            {
                uint tag = reader.ReadUInt32();
                string vr = reader.ReadString();
                int code = reader.ReadInt32();
                int length = reader.ReadInt32();
                Array values;
                if (code == 1) values = reader.ReadBytes(length);
                else
                {
                    values = Array.CreateInstance(ElementTypes[code], length);
                    for (int i = 0; i < length; i++)
                    {
                        object value;
                        switch (code)
                        {
                            case 0: value = reader.ReadString(); break;
                            case 2: value = reader.ReadInt16(); break;
                            case 3: value = reader.ReadUInt16(); break;
                            case 4: value = reader.ReadInt32(); break;
                            case 5: value = reader.ReadUInt32(); break;
                            case 6: value = reader.ReadInt64(); break;
                            case 7: value = reader.ReadSingle(); break;
                            case 8: value = reader.ReadDouble(); break;
                            default: value = Read(reader); break;
                        }
                        values.SetValue(value, i);
                    }
                }
                dicomObject.SetValues(tag, vr, values);
            }
            return dicomObject;
        }
    }
}
