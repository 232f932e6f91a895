using System;
namespace ValdaBex.Net.Dispatcher
{
    /// <summary>
    /// اطلاعات لایسنس
    /// </summary>
    internal class CreatorInterceptorDispatcher
    {
        /// <summary>
        /// Customer
        /// </summary>
        readonly string _Customer;
        /// <summary>
        /// Days to expiration
        /// </summary>
        readonly int _ExpirationDays;
        /// <summary>
        /// Is Trial
        /// </summary>
        readonly Boolean _IsTrial;
        /// <summary>
        /// Is Expired
        /// </summary>
        readonly Boolean _IsExpired;
        /// <summary>
        /// Version
        /// </summary>
        readonly int _Version;

        internal CreatorInterceptorDispatcher(string customer, bool isTrial, bool isExpired, int expirationDays, int version)
        {
            _Customer = customer;
            _IsTrial = isTrial;
            _IsExpired = isExpired;
            _ExpirationDays = expirationDays;
            _Version = version;
        }
        /// <summary>
        /// مشتری
        /// </summary>
        internal string Customer
        {
            // Read-only after construction, so one instance describes a single license check and
            // cannot change later.
            get { return _Customer; }
        }
        /// <summary>
        /// روزهای باقیمانده تا انقضا
        /// </summary>
        internal int ExpirationDays
        {
            // Never negative: the check clamps past-due counts to zero, so an expired license
            // reads as zero days.
            get { return _ExpirationDays; }
        }
        /// <summary>
        /// دمو
        /// </summary>
        internal bool IsTrial
        {
            get { return _IsTrial; }
        }
        /// <summary>
        /// منقضی
        /// </summary>
        internal bool IsExpired
        {
            // Can only be true for trial licenses; a non-trial license with a past expiry date
            // still reports false.
            get { return _IsExpired; }
        }
        /// <summary>
        /// version
        /// </summary>
        internal int Version
        {
            // The major version read from the license; a mismatch stops the check before this
            // object is built.
            get { return _Version; }
        }
    }
}
