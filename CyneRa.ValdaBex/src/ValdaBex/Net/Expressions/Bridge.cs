/*
 * Finds license text stored as an embedded resource, loads it with Portable.Licensing, validates
 * it and returns a Wrapper describing it. ReadProcess passes three strings from
 * ProcessInitializerCandidate to UpdateProcess, which looks first in the entry assembly and then
 * in every loaded non-dynamic assembly. It takes the single resource whose name contains the first
 * string and ends with either of the other two, and returns that resource's text. ReadProcess then
 * checks the license's expiry, signature, a required feature and a version feature, and throws
 * LicenseException on the first failure.
 */
using ValdaBex.Net.Strategies;
using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyneRa.Candidates;
using LicenseException = System.ComponentModel.LicenseException;

namespace ValdaBex.Net.Expressions {
    internal static class Bridge {
        private const string visitor = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Bridge() {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Wrapper ReadProcess(Type callbackProps, object callbackTarget) {
            // This major version must equal the license's numeric version feature further down.
            var major = Assembly.GetExecutingAssembly().GetName().Version.Major;

            var licenseFile = UpdateProcess(
                ProcessInitializerCandidate.ResolveFactory(3416),
                ProcessInitializerCandidate.ResolveFactory(3452),
                ProcessInitializerCandidate.ResolveFactory(3474));
            // A missing or empty resource fails here, before License.Load parses anything.
            if (string.IsNullOrEmpty(licenseFile))
                throw new LicenseException(callbackProps, callbackTarget, ProcessInitializerCandidate.ResolveFactory(3498));

            var license = License.Load(licenseFile);

            // The expiry check runs only When the predicate holds, so only trial licenses can fail
            // for being expired, while every license must pass the signature check. The predicate
            // is built once and cached in a static field.
            var errors = license.Validate()
                .ExpirationDate()
                .When(RepositoryProcess._predicate ??= new Predicate<License>(RepositoryProcess._program.EnableFactory))
                .And()
                .Signature(ProcessInitializerCandidate.ResolveFactory(3640)).AssertValidLicense().ToArray();
            // Only the first validation failure is put into the message, with its suggested
            // resolution.
            if (errors.Any()) {
                var message = ProcessInitializerCandidate.ResolveFactory(3892)
                    + errors[0].Message
                    + ProcessInitializerCandidate.ResolveFactory(3898)
                    + errors[0].HowToResolve
                    + ProcessInitializerCandidate.ResolveFactory(3906);
                throw new LicenseException(callbackProps, callbackTarget, message);
            }

            // This is a string Contains, so the required value may appear anywhere inside the
            // feature's text.
            if (!license.ProductFeatures.Get(ProcessInitializerCandidate.ResolveFactory(3912)).Contains(ProcessInitializerCandidate.ResolveFactory(3924)))
                throw new LicenseException(callbackProps, callbackTarget, ProcessInitializerCandidate.ResolveFactory(3940));

            // If parsing fails, feature stays 0. For example, with assembly major 3, a license
            // value of "2" or "abc" throws, and so does any value other than "3".
            int.TryParse(license.ProductFeatures.Get(ProcessInitializerCandidate.ResolveFactory(3998)), out var feature);
            if (feature != major) {
                var str = ProcessInitializerCandidate.ResolveFactory(4016)
                    + feature
                    + ProcessInitializerCandidate.ResolveFactory(4088)
                    + major
                    + ProcessInitializerCandidate.ResolveFactory(4144);

                throw new LicenseException(callbackProps, callbackTarget, str);
            }

            // This flag is true only for a trial license whose expiry time has already passed.
            var expiration =
                license.Type == LicenseType.Trial &&
                license.Expiration < DateTime.Now;

            // TimeSpan.Days counts whole days and truncates, so 2.7 days left gives 2. Any
            // negative count is clamped to 0.
            var span = license.Expiration - DateTime.Now;
            var days = span.Days;
            if (days < 0)
                days = 0;

            // Only a Standard license sets this flag, so a trial license leaves it false.
            var repository = license.Type == LicenseType.Standard;

            return new(
                license.Customer.Name,
                repository,
                expiration,
                days,
                feature);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string UpdateProcess(
            string startsWith, string endsWith1, string endsWith2) {
            WorkerProcess workerContext = new() {
                startsWith = startsWith,
                endsWith1 = endsWith1,
                endsWith2 = endsWith2
            };

            string logic = null;

            // GetEntryAssembly can return null, and then only the loop over loaded assemblies is
            // searched.
            var assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
                logic = assembly.GetManifestResourceNames()
                    .SingleOrDefault(new Func<string, bool>(workerContext.InterruptFactory));

            if (logic == null) {
                var localAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (var i = 0; i < localAssemblies.Length; i++) {
                    var current = localAssemblies[i];
                    // Dynamic assemblies are skipped because they do not support reading manifest
                    // resources.
                    if (current.IsDynamic)
                        continue;

                    // After a match, assembly still points at the assembly that holds the
                    // resource, and the stream below is opened from it.
                    assembly = current;
                    var resourseNames = assembly.GetManifestResourceNames();
                    logic = resourseNames.SingleOrDefault(
                        workerContext._reflectFilter ??= new Func<string, bool>(workerContext.ReflectFactory));
                    if (logic != null)
                        break;
                }
            }

            if (logic == null)
                return null;

            using Stream json = assembly.GetManifestResourceStream(logic);
            using StreamReader reader = new(json);
            return reader.ReadToEnd();
        }

        [Serializable]
        private sealed class RepositoryProcess {
            public static readonly RepositoryProcess _program;
            public static Predicate<License> _predicate;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static RepositoryProcess() {
                StubProcess.SLV0fFIsptsZtjvFft17();
                _program = new();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public RepositoryProcess() {
                StubProcess.SLV0fFIsptsZtjvFft17();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool EnableFactory(License lic) {
                return lic.Type == LicenseType.Trial;
            }
        }

        /// <summary>
        /// Stores the three match strings so that the filter methods can be passed as delegates.
        /// </summary>
        private sealed class WorkerProcess {
            public string startsWith = default!;
            public string endsWith1 = default!;
            public string endsWith2 = default!;
            public Func<string, bool> _reflectFilter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static WorkerProcess() {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public WorkerProcess() {
                StubProcess.SLV0fFIsptsZtjvFft17();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool InterruptFactory(string str) {
                // A name matches if it contains startsWith anywhere and ends with either suffix.
                // Both comparisons use the string methods' default, case-sensitive rules.
                return str.Contains(startsWith) &&
                       (str.EndsWith(endsWith1) || str.EndsWith(endsWith2));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ReflectFactory(string str) {
                // Applies the same rule for the search over loaded assemblies, and its delegate is
                // cached in _reflectFilter.
                return str.Contains(startsWith) &&
                       (str.EndsWith(endsWith1) || str.EndsWith(endsWith2));
            }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        internal static bool EnableCode() => false;
        /// <summary>
        /// Always returns true.
        /// </summary>
        internal static bool CalcCode() => true;
    }
}
