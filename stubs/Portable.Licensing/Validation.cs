// Stand-in for the licence-file reader library Portable.Licensing (not served by any registry
// here), written from its callers: the validation chain
// Validate().ExpirationDate().When(...).And().Signature(key).AssertValidLicense().
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
        string HowToResolve { get; }
    }

    internal sealed class ValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
        public string HowToResolve { get; set; }
    }

    public static class LicenseValidationExtensions
    {
        public static ValidationChain Validate(this License license)
        {
            return new ValidationChain(license);
        }
    }

    /// <summary>Checks in the order added; When limits the check added just before it.</summary>
    public sealed class ValidationChain
    {
        private sealed class Check
        {
            public Func<License, bool> IsValid;
            public Predicate<License> AppliesWhen;
            public ValidationFailure Failure;
        }

        private readonly License license;
        private readonly List<Check> checks = new List<Check>();

        internal ValidationChain(License license)
        {
            this.license = license;
        }

        /// <summary>Fails when the licence's Expiration is before now.</summary>
        public ValidationChain ExpirationDate()
        {
            return Add(lic => lic.Expiration >= DateTime.Now, new ValidationFailure
            {
                Message = "Licensing for this product has expired!",
                HowToResolve = "Your license is expired. Please contact your distributor/vendor to renew the license."
            });
        }

        /// <summary>Makes the check added just before apply only when predicate is true.</summary>
        public ValidationChain When(Predicate<License> predicate)
        {
            if (checks.Count > 0)
                checks[checks.Count - 1].AppliesWhen = predicate;
            return this;
        }

        public ValidationChain And()
        {
            return this;
        }

        /// <summary>Fails unless the Signature element verifies with publicKey (Base64 DER
        /// SubjectPublicKeyInfo) under SHA256withECDSA. A bad key or signature is a failure.</summary>
        public ValidationChain Signature(string publicKey)
        {
            return Add(lic => VerifySignature(lic, publicKey), new ValidationFailure
            {
                Message = "License signature validation error!",
                HowToResolve = "The license signature and data does not match. This usually happens when a license file is corrupted or has been altered."
            });
        }

        /// <summary>Yields the failure of each applicable check that does not pass.</summary>
        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            foreach (Check check in checks)
            {
                if (check.AppliesWhen != null && !check.AppliesWhen(license))
                    continue;
                if (!check.IsValid(license))
                    yield return check.Failure;
            }
        }

        private ValidationChain Add(Func<License, bool> isValid, ValidationFailure failure)
        {
            checks.Add(new Check { IsValid = isValid, Failure = failure });
            return this;
        }

        private static bool VerifySignature(License license, string publicKey)
        {
            try
            {
                XElement data = new XElement(license.Xml);
                XElement signature = data.Element("Signature");
                if (signature == null)
                    return false;
                signature.Remove();
                byte[] signed = Encoding.UTF8.GetBytes(data.ToString(SaveOptions.DisableFormatting));
                ISigner signer = SignerUtilities.GetSigner("SHA256withECDSA");
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                signer.BlockUpdate(signed, 0, signed.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature.Value.Trim()));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
