// Stand-in for the data classes of the core library CyneRa.AwnCore (not available here):
// orders, vehicles, files and plain data carried by a send, and AwnFactory.
using System;
using System.IO;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnCore
{
    public abstract class AwnDataBase : AwnNotifier, IAwnData
    {
        /// <summary>The text of plain data (AwnData.Text); other data kinds carry none.</summary>
        public virtual string Data { get => string.Empty; set { } }

        protected abstract void Write(BinaryWriter w);

        protected abstract void Read(BinaryReader r);

        /// <summary>A deep copy, made through the stream format.</summary>
        internal AwnDataBase Copy()
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = Writer(ms))
                WriteData(w, this);
            ms.Position = 0;
            using (BinaryReader r = Reader(ms))
                return (AwnDataBase)ReadData(r);
        }

        internal static void WriteData(BinaryWriter w, IAwnData data)
        {
            AwnDataBase d = data as AwnDataBase;
            w.Write(d == null ? 0 : d is AwnOrder ? 1 : d is AwnVehicle ? 2 : d is AwnFile ? 3 : 4);
            d?.Write(w);
        }

        internal static IAwnData ReadData(BinaryReader r)
        {
            int kind = r.ReadInt32();
            AwnDataBase d = kind == 1 ? new AwnOrder() : kind == 2 ? new AwnVehicle() : kind == 3 ? new AwnFile() : kind == 4 ? (AwnDataBase)new AwnData() : null;
            d?.Read(r);
            return d;
        }

        internal static AwnDateTime ReadTime(BinaryReader r) => new AwnDateTime(new DateTime(r.ReadInt64())) { Type = (AwnDateTimeType)r.ReadInt32() };

        internal static void WriteTime(BinaryWriter w, AwnDateTime t)
        {
            w.Write(t.Time.Ticks); w.Write((int)t.Type);
        }
    }

    public class AwnOrder : AwnDataBase, IAwnOrder
    {
        private AwnOrderState orderState;
        private AwnResult resultCode;
        private string orderText = string.Empty;
        private string vehicleLicensePlate = string.Empty;
        private string orderDId = string.Empty;
        private string orderRealDLoc = string.Empty;
        private AwnDateTime orderPlannedStart = new AwnDateTime(AwnDateTimeType.Void);
        private AwnDateTime orderRealStart = new AwnDateTime(AwnDateTimeType.Void);
        private AwnDateTime orderRealEnd = new AwnDateTime(AwnDateTimeType.Void);

        public AwnOrderState OrderState { get => orderState; set => Set(ref orderState, value); }
        public AwnResult ResultCode { get => resultCode; set => Set(ref resultCode, value); }
        public string OrderText { get => orderText; set => Set(ref orderText, value ?? string.Empty); }
        public string VehicleLicensePlate { get => vehicleLicensePlate; set => Set(ref vehicleLicensePlate, value ?? string.Empty); }
        public string OrderDId { get => orderDId; set => Set(ref orderDId, value ?? string.Empty); }
        public string OrderRealDLoc { get => orderRealDLoc; set => Set(ref orderRealDLoc, value ?? string.Empty); }
        public AwnDateTime OrderPlannedStart { get => orderPlannedStart; set => Set(ref orderPlannedStart, value); }
        public AwnDateTime OrderRealStart { get => orderRealStart; set => Set(ref orderRealStart, value); }
        public AwnDateTime OrderRealEnd { get => orderRealEnd; set => Set(ref orderRealEnd, value); }

        protected override void Write(BinaryWriter w)
        {
            w.Write((int)OrderState); w.Write((int)ResultCode); w.Write(OrderText); w.Write(VehicleLicensePlate);
            w.Write(OrderDId); w.Write(OrderRealDLoc);
            WriteTime(w, OrderPlannedStart); WriteTime(w, OrderRealStart); WriteTime(w, OrderRealEnd);
        }

        protected override void Read(BinaryReader r)
        {
            OrderState = (AwnOrderState)r.ReadInt32(); ResultCode = (AwnResult)r.ReadInt32(); OrderText = r.ReadString(); VehicleLicensePlate = r.ReadString();
            OrderDId = r.ReadString(); OrderRealDLoc = r.ReadString();
            OrderPlannedStart = ReadTime(r); OrderRealStart = ReadTime(r); OrderRealEnd = ReadTime(r);
        }
    }

    public class AwnVehicle : AwnDataBase, IAwnVehicle
    {
        private string licensePlate = string.Empty;

        public string LicensePlate { get => licensePlate; set => Set(ref licensePlate, value ?? string.Empty); }

        protected override void Write(BinaryWriter w) => w.Write(LicensePlate);

        protected override void Read(BinaryReader r) => LicensePlate = r.ReadString();
    }

    public class AwnFile : AwnDataBase, IAwnFile
    {
        private string fileName = string.Empty;

        public AwnFile() { }

        public AwnFile(string fileName) { this.fileName = fileName ?? string.Empty; }

        public string FileName { get => fileName; set => Set(ref fileName, value ?? string.Empty); }

        protected override void Write(BinaryWriter w) => w.Write(FileName);

        protected override void Read(BinaryReader r) => FileName = r.ReadString();
    }

    /// <summary>Plain text data of a send.</summary>
    public class AwnData : AwnDataBase
    {
        private string text = string.Empty;

        public AwnData() { }

        public AwnData(string text) { this.text = text ?? string.Empty; }

        public string Text { get => text; set => Set(ref text, value ?? string.Empty); }

        public override string Data { get => Text; set => Text = value; }

        protected override void Write(BinaryWriter w) => w.Write(Text);

        protected override void Read(BinaryReader r) => Text = r.ReadString();
    }

    public static class AwnFactory
    {
        /// <summary>A new send with empty plain data, or a copy of the given one (header, reference and data copied).</summary>
        public static IAwnSend CreateAwnSend(IAwnSend m)
        {
            AwnSend send = new AwnSend();
            if (m == null)
                send.Data = new AwnData();
            else
            {
                send.Header.CopyFrom(m.Header);
                send.Reference = CreateAwnReference(m.Reference);
                send.Operation = m.Operation;
                send.Pos = m.Pos;
                send.Result = m.Result;
                send.Data = (m.Data as AwnDataBase)?.Copy() ?? m.Data;
            }
            return send;
        }

        public static IAwnReference CreateAwnReference(IAwnReference m)
        {
            AwnReference reference = new AwnReference();
            if (m != null)
            {
                reference.Id = m.Id; reference.Reference = m.Reference; reference.Order = m.Order; reference.LicensePlate = m.LicensePlate;
            }
            return reference;
        }

        public static IAwnFile CreateAwnFile(string fileName) => new AwnFile(fileName);

        public static IAwnData CreateAwnData(string text) => new AwnData(text);
    }
}
