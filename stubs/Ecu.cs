// Part of the stand-in for the ECU server: one ECU as a bench port, a calibration, an image and a
// merged image all hold it, read and written by XmlSerializer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace RALVENIX.COM
{
    // Same names and numbers as the SDK's ParameterInfo enums.
    public enum ParameterClass { None, Var, VarOffset, BitVar, FBitVar, Bit, OrdArr, Map, Table, Array, EnumVar, Text, EnumDec, EnumArray }

    public enum ParameterType { None, UInt1, UInt2, UInt3, UInt4, SInt1, SInt2, SInt3, SInt4, Real4, Real8, TxtChar, GroupMap }

    public enum ParameterStorage { None, Code, Ram, EE, Flash }

    public class Ecu
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(Ecu));

        [XmlAttribute] public string SoftwareID = "";
        [XmlAttribute] public string CalibrationID = "";
        [XmlAttribute] public uint ProjectID;
        [XmlAttribute] public string Revisions = "";
        [XmlAttribute] public uint AccessLevel;
        [XmlAttribute] public uint MaxAccess;
        [XmlAttribute] public string Comment = "";
        [XmlAttribute] public string Calibrator = "";
        [XmlElement("Parameter")] public List<Parameter> Parameters = new List<Parameter>();

        internal static Ecu Read(byte[] data)
        {
            return (Ecu)serializer.Deserialize(new MemoryStream(data));
        }

        internal byte[] Write()
        {
            MemoryStream memory = new MemoryStream();
            serializer.Serialize(memory, this);
            return memory.ToArray();
        }

        internal Parameter Find(string name)
        {
            Parameter parameter = Parameters.Find(p => p.Name == name);
            if (parameter == null)
            {
                throw new COMException("Unknown parameter: " + name);
            }
            return parameter;
        }

        // A fixed native text field: NUL-padded, 256 chars.
        internal static char[] Text(string text)
        {
            char[] chars = new char[256];
            text.CopyTo(0, chars, 0, Math.Min(text.Length, 255));
            return chars;
        }

        internal static string Text(char[] chars)
        {
            return new string(chars.TakeWhile(c => c != '\0').ToArray());
        }
    }

    public class Parameter
    {
        [XmlAttribute] public string Name = "";
        [XmlAttribute] public string Group = "";
        [XmlAttribute] public string Units = "";
        [XmlAttribute] public ParameterClass Class;
        [XmlAttribute] public ParameterType Type;
        [XmlAttribute] public ParameterStorage Storage;
        [XmlAttribute] public string Parent = "";
        [XmlAttribute] public uint Bit, Mask;
        [XmlAttribute] public uint Rows = 1, Cols = 1;
        [XmlAttribute] public string RowHeaders = "", ColHeaders = "";
        [XmlAttribute] public double Gain, Offset, Exponent, Min, Max, Resolution;
        [XmlAttribute] public string Value = "0";
        [XmlElement("Enum")] public List<EnumItem> Enums = new List<EnumItem>();

        internal double[] Numbers()
        {
            return Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        // Each element as text, numbers in one form, so that "800" and "800.0" are the same.
        internal string[] Elements()
        {
            if (Class == ParameterClass.Text)
            {
                return new[] { Value };
            }
            return Numbers().Select(n => n.ToString("R", CultureInfo.InvariantCulture)).ToArray();
        }

        internal object Read()
        {
            if (Class == ParameterClass.Text)
            {
                return Value;
            }
            double[] numbers = Numbers();
            return numbers.Length == 1 ? (object)numbers[0] : numbers;
        }

        // Sets up to num_elements values from start_index: a number, or each item of an array.
        internal void Write(uint start_index, uint num_elements, object value)
        {
            if (Class == ParameterClass.Text)
            {
                Value = (string)value;
                return;
            }
            double[] numbers = Numbers();
            Array items = value as Array ?? new[] { value };
            for (int i = 0; i < Math.Min(num_elements, items.Length); i++)
            {
                numbers[start_index + i] = Convert.ToDouble(items.GetValue(i), CultureInfo.InvariantCulture);
            }
            Value = string.Join(" ", numbers.Select(n => n.ToString("R", CultureInfo.InvariantCulture)));
        }

        internal S_PARAMETERINFO Info()
        {
            S_PARAMETERINFO info = new S_PARAMETERINFO();
            info.Name = Ecu.Text(Name);
            info.Group = Ecu.Text(Group);
            info.Units = Ecu.Text(Units);
            info.Help = info.Extra1 = info.Extra2 = info.Extra3 = info.Format = Ecu.Text("");
            info.Parent = Ecu.Text(Parent);
            info.ClassID = (uint)Class;
            info.TypeID = (uint)Type;
            info.StorageID = (uint)Storage;
            info.Bit = Bit;
            info.Mask = Mask;
            info.Rows = Rows;
            info.Cols = Cols;
            return info;
        }
    }

    public class EnumItem
    {
        [XmlAttribute] public string Name = "";
        [XmlAttribute] public uint Value;
        [XmlAttribute] public uint Column;
    }
}
