/*
 * Adapter contract pairing a read-only List with a SetList method taking the same collection type,
 * plus a settable index and location string.
 */
using System;
using CyneRa.AwnCollection;
namespace CyneRa.AwnClient.Interface
{
	public interface IAdapterBase
	{
		int Index { get; set; }

		string OwnDisplayLocation { get; set; }

		AwnSameRefCollection List { get; }

		void SetList(AwnSameRefCollection list);
	}
}
