/*
 * Loads a license text from an embedded resource of the entry assembly, validates it with
 * Portable.Licensing and returns a Decorator that summarises it. InsertSetter reads the text
 * through ReadResource, then checks trial expiry and the signature, a required product feature,
 * and a major-version match against the executing assembly. It throws LicenseException at the
 * first failed check, so only a license that passes every check yields a Decorator.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AwnClient.Net.Items;
using Portable.Licensing;
using Portable.Licensing.Validation;
using LicenseException = System.ComponentModel.LicenseException;

namespace CyneRa.Resolver
{
    internal static class Invocation
    {
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";
        /// <summary>
        /// The type and instance arguments are used only to build the LicenseException on failure.
        /// </summary>
        internal static Decorator InsertSetter(Type type, object instance)
        {
            // Only the major component of the executing assembly's version is compared with the
            // license.
            int version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major;
            string key_file_content = ReadResource(CyneRa.Identifiers.Initializer.PublishListener(1358), CyneRa.Identifiers.Initializer.PublishListener(1394), CyneRa.Identifiers.Initializer.PublishListener(1416));
            if (string.IsNullOrEmpty(key_file_content))
            {
                throw new LicenseException(type, instance, CyneRa.Identifiers.Initializer.PublishListener(1440));
            }
            License license = License.Load(key_file_content);
            // Expiration is validated only for trial licenses, while the signature check applies
            // to every license type; only the first failure's message and resolution hint reach
            // the exception.
            IValidationFailure[] failures = license.Validate()
                .ExpirationDate()
                .When(lic => lic.Type == LicenseType.Trial)
                .And().Signature(CyneRa.Identifiers.Initializer.PublishListener(1582)).AssertValidLicense().ToArray();
            if (failures.Any())
            {
                throw new LicenseException(type, instance, CyneRa.Identifiers.Initializer.PublishListener(1834) + failures[0].Message + CyneRa.Identifiers.Initializer.PublishListener(1840) + failures[0].HowToResolve + CyneRa.Identifiers.Initializer.PublishListener(1848));
            }
            if (!license.ProductFeatures.Get(CyneRa.Identifiers.Initializer.PublishListener(1854)).Contains(CyneRa.Identifiers.Initializer.PublishListener(1866)))
            {
                throw new LicenseException(type, instance, CyneRa.Identifiers.Initializer.PublishListener(1888));
            }
            int resultMajor;
            // If the feature is missing or not an integer, TryParse leaves resultMajor at 0, which
            // fails the comparison unless the assembly's major version is also 0.
            int.TryParse(license.ProductFeatures.Get(CyneRa.Identifiers.Initializer.PublishListener(1952)), out resultMajor);
            if (resultMajor != version)
            {
                throw new LicenseException(type, instance, string.Format(CyneRa.Identifiers.Initializer.PublishListener(1970), resultMajor, version));
            }
            bool expired = license.Type == LicenseType.Trial && license.Expiration < System.DateTime.Now;
            // TimeSpan.Days truncates toward zero, so 1.9 days left gives 1; a past expiration
            // gives a negative count, which is clamped to 0 below.
            TimeSpan time_remaining = (license.Expiration - System.DateTime.Now);
            int days = time_remaining.Days;
            if (days < 0)
            {
                days = 0;
            }
            // Only Standard licenses count as single licenses; a Trial license gives false.
            bool is_single_license = license.Type == LicenseType.Standard;
            return new Decorator(license.Customer.Name, is_single_license, expired, days, resultMajor);
        }
        private static string ReadResource(string startsWith, string endsWith1, string endsWith2)
        {
            // GetEntryAssembly returns the process's startup assembly, so the license resource
            // must be embedded there, not in this library.
            Assembly asm = Assembly.GetEntryAssembly();
            // Single throws unless exactly one resource name contains startsWith and ends with
            // either suffix, so a missing or duplicated resource fails before any license check.
            string resource = asm.GetManifestResourceNames().Single(str => str.Contains(startsWith) && (str.EndsWith(endsWith1) || str.EndsWith(endsWith2)));
            using (Stream stream = asm.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
