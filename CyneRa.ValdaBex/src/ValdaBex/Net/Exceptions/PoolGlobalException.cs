/*
 * Loads a license text embedded as a resource in the entry assembly, parses it with
 * Portable.Licensing, and turns it into a CreatorInterceptorDispatcher holding customer, trial and
 * expiry state, remaining days and version. GetLicense calls ReadLicenseResource first, then
 * checks the signature and trial expiration, a required product feature and a version match,
 * throwing LicenseException at the first check that fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using ValdaBex.Net.Dispatcher;
using Portable.Licensing;
using Portable.Licensing.Validation;
using License = Portable.Licensing.License;
namespace ValdaBex.Net.Exceptions
{
    /// <summary>
    /// کلاس اعتبارسنجی لایسنس محصول
    /// </summary>
    internal static class PoolGlobalException
    {
        #region CONST    

        /// <summary>کلید عمومی</summary>
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";

        #endregion

        /// <summary>
        /// دریافت محصول جاری از فایل لایسنس
        /// </summary>
        /// <param name="type"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static CreatorInterceptorDispatcher GetLicense(Type type, object instance)
        {
            // The expected version is the major version of the assembly containing this code, not
            // of the entry assembly the license is read from.
            var version = Assembly.GetExecutingAssembly().GetName().Version.Major;
            var content = ReadLicenseResource(CyneRa.Shared.CandidateAccount.ConnectInitializer(3416), CyneRa.Shared.CandidateAccount.ConnectInitializer(3452), CyneRa.Shared.CandidateAccount.ConnectInitializer(3474));
            // A null or empty resource text is rejected before any parsing.
            if (String.IsNullOrEmpty(content))
                throw new LicenseException(type, instance, CyneRa.Shared.CandidateAccount.ConnectInitializer(3498));

            var license = License.Load(content);
            // Expiration is checked only for trial licenses, while the signature is checked for
            // every license. ToArray runs the validators once, so Any and failures[0] see the same
            // results.
            var failures = license.Validate()
                .ExpirationDate()
                .When(lic => lic.Type == LicenseType.Trial)
                .And()
                .Signature(CyneRa.Shared.CandidateAccount.ConnectInitializer(3640))
                .AssertValidLicense()
                .ToArray();

            if (failures.Any())
            {
                // Only the first failure's message and its resolution hint are reported.
                var message = CyneRa.Shared.CandidateAccount.ConnectInitializer(3892) + failures[0].Message + CyneRa.Shared.CandidateAccount.ConnectInitializer(3898) + failures[0].HowToResolve + CyneRa.Shared.CandidateAccount.ConnectInitializer(3906);
                throw new LicenseException(type, instance, message);
            }

            if (!license.ProductFeatures.Get(CyneRa.Shared.CandidateAccount.ConnectInitializer(3912)).Contains(CyneRa.Shared.CandidateAccount.ConnectInitializer(3924)))
                throw new LicenseException(type, instance, CyneRa.Shared.CandidateAccount.ConnectInitializer(3940));

            int licenseVersion;
            // If the feature is missing or not numeric, TryParse leaves licenseVersion at 0, so
            // the check below fails unless the assembly major version is also 0.
            Int32.TryParse(license.ProductFeatures.Get(CyneRa.Shared.CandidateAccount.ConnectInitializer(3998)), out licenseVersion);
            if (licenseVersion != version)
                throw new LicenseException(type, instance, String.Format(CyneRa.Shared.CandidateAccount.ConnectInitializer(4016), licenseVersion, version));

            // Only trial licenses can be marked expired here; a standard license is never flagged,
            // whatever its date.
            var isExpired = license.Type == LicenseType.Trial && license.Expiration < DateTime.Now;
            // TimeSpan.Days truncates toward zero: 2.9 days left gives 2, and any past date is
            // clamped to 0 below.
            var days = (license.Expiration - DateTime.Now).Days;
            if (days < 0)
                days = 0;
            var isStandard = license.Type == LicenseType.Standard;

            return new CreatorInterceptorDispatcher(license.Customer.Name, isStandard, isExpired, days, licenseVersion);
        }

        /// <summary>
        /// دریافت محتویات فایل لایسنس
        /// </summary>
        /// <param name="namePart"></param>
        /// <param name="extension1"></param>
        /// <param name="extension2"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadLicenseResource(string namePart, string extension1, string extension2)
        {
            var assembly = Assembly.GetEntryAssembly();
            // Single throws unless exactly one resource name contains namePart and ends with one
            // of the two extensions.
            var resourceName = assembly.GetManifestResourceNames()
                .Single(name => name.Contains(namePart) && (name.EndsWith(extension1) || name.EndsWith(extension2)));
            // Both the stream and the reader are disposed once the text has been read.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
