/*
 * Immutable holder for the outcome of a license check: customer name, single-license flag, expiry
 * flag, days remaining and major version, all set once by the internal constructor.
 */
namespace AwnClient.Net.Items
{
    internal class Decorator
    {
        private readonly string customerName;
        private readonly int daysRemaining;
        private readonly bool isSingleLicense;
        private readonly bool isExpired;
        private readonly int version;
        internal Decorator(string customerName, bool isSingleLicense, bool isExpired, int daysRemaining, int version)
        {
            this.customerName = customerName; this.isSingleLicense = isSingleLicense; this.isExpired = isExpired; this.daysRemaining = daysRemaining; this.version = version;
        }
        /// <summary>
        /// These three methods are plain getters: CallSetter returns the customer name,
        /// CompareSetter the days remaining and CalculateSetter the single-license flag.
        /// </summary>
        internal string CallSetter() { return this.customerName; }
        internal int CompareSetter() { return this.daysRemaining; }
        internal bool CalculateSetter() { return this.isSingleLicense; }
        internal bool IsExpired { get { return this.isExpired; } }
        internal int Version { get { return this.version; } }
    }
}
