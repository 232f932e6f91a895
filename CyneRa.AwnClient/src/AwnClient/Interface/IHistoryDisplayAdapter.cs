namespace CyneRa.AwnClient.Interface
{
	/// <summary>
	/// History view: the result list through SetList and the own data location as OwnDLoc.
	/// </summary>
	public interface IHistoryDisplayAdapter : IAdapterBase
	{
		string OwnDLoc { get; set; }
	}
}
