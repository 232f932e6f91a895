// Stand-in for the data classes of the core library CyneRa.AwnCore (not available here):
// sends, their header and reference, and the stream format that saved lists use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using CyneRa.AwnCore.Interfaces;

namespace CyneRa.AwnCore
{
    /// <summary>Base of the stand-in's data objects: raises PropertyChanged on every change.</summary>
    public abstract class AwnNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        internal static BinaryWriter Writer(Stream m) => new BinaryWriter(m, Encoding.UTF8, true);

        internal static BinaryReader Reader(Stream m) => new BinaryReader(m, Encoding.UTF8, true);
    }

    public class AwnHeader : AwnNotifier
    {
        private AwnHeaderId id;
        private string dId = string.Empty;
        private string dLoc = string.Empty;
        private AwnDateTime time = new AwnDateTime();

        public AwnHeaderId Id { get => id; set => Set(ref id, value); }
        public string DId { get => dId; set => Set(ref dId, value ?? string.Empty); }
        public string DLoc { get => dLoc; set => Set(ref dLoc, value ?? string.Empty); }
        public AwnDateTime Time { get => time; set => Set(ref time, value ?? new AwnDateTime()); }

        internal void CopyFrom(AwnHeader m)
        {
            Id = m.Id; DId = m.DId; DLoc = m.DLoc; Time = new AwnDateTime(m.Time.Time) { Type = m.Time.Type };
        }
    }

    public class AwnReference : AwnNotifier, IAwnReference
    {
        private AwnReferenceId id;
        private string reference = string.Empty;
        private string order = string.Empty;
        private string licensePlate = string.Empty;

        public AwnReferenceId Id { get => id; set => Set(ref id, value); }
        public string Reference { get => reference; set => Set(ref reference, value ?? string.Empty); }
        public string Order { get => order; set => Set(ref order, value ?? string.Empty); }
        public string LicensePlate { get => licensePlate; set => Set(ref licensePlate, value ?? string.Empty); }

        public void SetIdAndReference(AwnReferenceId id, string reference)
        {
            Id = id;
            Reference = reference;
        }
    }

    public class AwnSend : AwnNotifier, IAwnSend
    {
        private IAwnReference reference = new AwnReference();
        private IAwnData data;
        private AwnOperation operation;
        private int pos;
        private string result = string.Empty;

        public AwnHeader Header { get; } = new AwnHeader();
        public IAwnReference Reference { get => reference; set => Set(ref reference, value ?? new AwnReference()); }
        public IAwnData Data { get => data; set => Set(ref data, value); }
        public AwnOperation Operation { get => operation; set => Set(ref operation, value); }
        public int Pos { get => pos; set => Set(ref pos, value); }
        public string Result { get => result; set => Set(ref result, value ?? string.Empty); }

        public void Dispose()
        {
        }

        /// <summary>Two sends are equal when they come from the same device and position under the same reference.</summary>
        public override bool Equals(object obj)
        {
            return obj is IAwnSend m && m.Reference.Id == Reference.Id && m.Reference.Reference == Reference.Reference
                && m.Reference.Order == Reference.Order && m.Pos == Pos && m.Header.DId == Header.DId;
        }

        public override int GetHashCode()
        {
            return (Reference.Order + Reference.Reference).GetHashCode() ^ Pos;
        }

        /// <summary>0 for an equal send; otherwise ordered by the fields Equals compares.</summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IAwnSend m))
                return 1;
            int c = Reference.Id.CompareTo(m.Reference.Id);
            if (c == 0) c = string.CompareOrdinal(Reference.Reference, m.Reference.Reference);
            if (c == 0) c = string.CompareOrdinal(Reference.Order, m.Reference.Order);
            if (c == 0) c = Pos.CompareTo(m.Pos);
            if (c == 0) c = string.CompareOrdinal(Header.DId, m.Header.DId);
            return c;
        }

        public void SaveToStream(Stream stream, bool withHeader)
        {
            using (BinaryWriter w = Writer(stream))
            {
                w.Write(withHeader);
                if (withHeader)
                {
                    w.Write((int)Header.Id); w.Write(Header.DId); w.Write(Header.DLoc);
                    w.Write(Header.Time.Time.Ticks); w.Write((int)Header.Time.Type);
                }
                w.Write((int)Reference.Id); w.Write(Reference.Reference); w.Write(Reference.Order); w.Write(Reference.LicensePlate);
                w.Write((int)Operation); w.Write(Pos); w.Write(Result);
                AwnDataBase.WriteData(w, Data);
            }
        }

        public void LoadFromStream(Stream stream, bool withHeader)
        {
            using (BinaryReader r = Reader(stream))
            {
                if (r.ReadBoolean())
                {
                    Header.Id = (AwnHeaderId)r.ReadInt32(); Header.DId = r.ReadString(); Header.DLoc = r.ReadString();
                    Header.Time = new AwnDateTime(new DateTime(r.ReadInt64())) { Type = (AwnDateTimeType)r.ReadInt32() };
                }
                Reference = new AwnReference { Id = (AwnReferenceId)r.ReadInt32(), Reference = r.ReadString(), Order = r.ReadString(), LicensePlate = r.ReadString() };
                Operation = (AwnOperation)r.ReadInt32(); Pos = r.ReadInt32(); Result = r.ReadString();
                Data = AwnDataBase.ReadData(r);
            }
        }
    }
}
