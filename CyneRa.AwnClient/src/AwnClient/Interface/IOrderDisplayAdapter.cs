/*
 * Extends the base adapter with a second settable collection, AllList, two boolean display flags,
 * and a separate setter for a vehicle collection.
 */
using CyneRa.AwnCollection;
namespace CyneRa.AwnClient.Interface
{
	public interface IOrderDisplayAdapter : IAdapterBase
	{
		AwnSameRefCollection AllList { get; set; }

		bool ShowAllOrders { get; set; }

		bool ShowVehicle { get; set; }

		void SetVehicleList(AwnSameRefCollection vehicleList);
	}
}
