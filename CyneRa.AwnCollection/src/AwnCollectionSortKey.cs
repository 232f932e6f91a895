/*
 * Declares named sort keys as enum values, numbered from zero in declaration order.
 */
namespace CyneRa.AwnCollection
{
    public enum AwnCollectionSortKey
    {
        /// <summary>
        /// Without explicit values, ByDId is zero and thus the default.
        /// </summary>
        ByDId,
        ByReference,
        ByReferenceAndDate,
        ByDate,
        ByPosition,
        ByState,
        ByLicensePlate,
        ByOrder,
        ByOrderDescription,
        ByPlannedStartDate,
        ByResult,
        ByResultText
    }
}
