// Stand-in for the interfaces of the core library CyneRa.AwnCore (not available here):
// only the members the project calls.
using System;
using System.ComponentModel;
using System.IO;

namespace CyneRa.AwnCore.Interfaces
{
    public interface IAwnObject : INotifyPropertyChanged, IDisposable
    {
        AwnHeader Header { get; }
        void SaveToStream(Stream stream, bool withHeader);
        void LoadFromStream(Stream stream, bool withHeader);
    }

    public interface IAwnReference : INotifyPropertyChanged
    {
        AwnReferenceId Id { get; set; }
        string Reference { get; set; }
        string Order { get; set; }
        string LicensePlate { get; set; }
        void SetIdAndReference(AwnReferenceId id, string reference);
    }

    public interface IAwnData : INotifyPropertyChanged
    {
        /// <summary>The data as text (the network map carries its station lists in it).</summary>
        string Data { get; set; }
    }

    public interface IAwnSend : IAwnObject, IComparable
    {
        IAwnReference Reference { get; set; }
        IAwnData Data { get; set; }
        AwnOperation Operation { get; set; }
        int Pos { get; set; }
        string Result { get; set; }
    }

    public interface IAwnFile : IAwnData
    {
        string FileName { get; set; }
    }

    public interface IAwnOrder : IAwnData
    {
        AwnOrderState OrderState { get; set; }
        AwnResult ResultCode { get; set; }
        string OrderText { get; set; }
        string VehicleLicensePlate { get; set; }
    }

    public interface IAwnVehicle : IAwnData
    {
        string LicensePlate { get; set; }
    }

    public interface IAwnMessage
    {
        int Number { get; }
        AwnMessageSeverity Severity { get; }
        string Text { get; }
    }
}
