/*
 * Checks a product key string against two RSA public keys and turns the decoded key into a
 * ProductKeyInfo, rejecting keys that do not suit this machine. The first validator is tried first
 * and only phone-home keys from it are accepted. A SecurityException from it makes the code retry
 * with the V7 validator, whose keys may be of any kind. For non-phone-home keys, the expiration is
 * normalized so that a marker date or a missing period means unlimited. License pools are read
 * with defaults for absent pools. The appliance check then compares the key's product type with
 * the previous key's type and the machine's appliance model. Every failure reaches the caller as
 * InvalidProductKeyException.
 */
using System;
using System.Linq;
using System.Security;
using GarneNor.LicensePortal.Security;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Metadata;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Licensing.ProductKey;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

namespace Replay.Core.Implementation.Licensing.ProductKey
{
    /// <summary>
    /// Validates product key.
    /// </summary>
    public sealed class ProductKeyValidator : IProductKeyValidator, IDisposable
    {
        /// <summary>
        /// Passed as the second argument to both LicenseKeyValidator instances.
        /// </summary>
        private const string PrivateKey = @"<RSAKeyValue>
  <Modulus>PRIVATE_KEY_MODULUS_PLACEHOLDER</Modulus>
  <Exponent>AQAB</Exponent>
  <P>PRIVATE_KEY_P_PLACEHOLDER</P>
  <Q>PRIVATE_KEY_Q_PLACEHOLDER</Q>
  <DP>PRIVATE_KEY_DP_PLACEHOLDER</DP>
  <DQ>PRIVATE_KEY_DQ_PLACEHOLDER</DQ>
  <InverseQ>PRIVATE_KEY_INVERSEQ_PLACEHOLDER</InverseQ>
  <D>PRIVATE_KEY_D_PLACEHOLDER</D>
</RSAKeyValue>";

        /// <summary>
        /// Used for the first validation attempt; keys it accepts must be phone-home keys.
        /// </summary>
        private const string PublicKey = @"<RSAKeyValue>
  <Modulus>1BCPeVXLFANtmCTFL5EcKnFeqG4ZuNHd0QHk1h0pNB1hmvLEqB4qeKswXjMYtEf58qQ0Sp/TJ2CtqQRhJDQ0NHrrKcyCtqXJErdvPV0JVj8k2lGF9wJLufOvod2MCdN3DmnPfzBI0wdCZtQ0MtP6cAAP2R+XPjlvRSnseqaoeQE=</Modulus>
  <Exponent>AQAB</Exponent>
</RSAKeyValue>";

        /// <summary>
        /// Used for the fallback attempt, which runs only after the first validator throws
        /// SecurityException.
        /// </summary>
        private const string PublicKeyV7 = @"<RSAKeyValue>
  <Modulus>q7FMUVzPjhPym8X4ATqyFfwRcAKxPv9GzDW/MTyb4WriQEFXSZlg84LE3CkmOGzwVhaykjSuSlZJnmM+RimtRa5grOKXQ7wlyOkL1H7Qw+PLAN7pW8ZjXvZf5PZ8QsRK4b7a3F79CYZCS8arfQ3x+8GlFFbAxdVAIGlouFDkF27TznHIR19+LEF3WYl0eHp749aO2C7iKDt7R9KTLCKcIGviJaHgRUOkJyR/At4IahMKo0uYla2+Z7Ei8oZ0N8z/0JQ+srttB47VJpG8L0Dsh4LJQwzg+fAL/hFXenAXFM9QPoZICDK9EjD4k5Hhu0h3lVucduOM0B9WhNY0q0ZaERvZGSQEJ7jYS214SFX3/MCsfKlh7hxr6yI5PUBRPLJsSxvQBeemgntMag+fZZQrObZgF8FjDMhjkoNQq/+D8BAiA0E94wHKGmzn6l8Xxpm0yJ7R7DjdSRnWc/fQy+lDNSXtTEBeLTd8/rPDpdJ9GT5hNre9IBlZlaeTF+xT5z7AR89P7iPOdMkNtQR6eWhZGCf7JQJaissCqwKgPS0ZuqIJHq5HHk+/XoBbdX0UpbPbHfhrm/deqqsCkLMJfe9ul4xz62jXgN2/0I1U2IWPro+dadxaknp9g1ns41UzKVCIm2n2Uo/Hepm754kH0BBmJT93CPhESu5mq1f3g9UVwUU=</Modulus>
  <Exponent>AQAB</Exponent>
</RSAKeyValue>";

        /// <summary>
        /// Serves two purposes. It is the period substituted when a relative expiration has none.
        /// Added to ExpirationReferenceTimeUtc, it is also the absolute expiration that counts as
        /// unlimited.
        /// </summary>
        private static readonly TimeSpan UnlimitedExpirationPeriod = TimeSpan.FromDays(32767);
        private static readonly DateTime ExpirationReferenceTimeUtc = new DateTime(2012, 7, 24, 0, 0, 0, DateTimeKind.Utc);
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly LicenseKeyValidator _keyValidator;
        private readonly LicenseKeyValidator _keyValidatorV7;

        public ProductKeyValidator(ICoreFeaturesProvider coreFeaturesProvider, IWhiteLabelingService whiteLabelingService)
        {
            _coreFeaturesProvider = coreFeaturesProvider;
            _whiteLabelingService = whiteLabelingService;
            // Both validators are disposed together in Dispose.
            _keyValidator = new LicenseKeyValidator(PublicKey, PrivateKey);
            _keyValidatorV7 = new LicenseKeyValidator(PublicKeyV7, PrivateKey);
        }

        public ProductKeyInfo ValidateProductKey(string productKey, ProductType? previousProductType)
        {
            try
            {
                LicenseKey key;
                try
                {
                    // An accepted non-phone-home key throws InvalidProductKeyException here. That
                    // exception is not a SecurityException, so it skips the V7 retry and the outer
                    // handler rethrows it unchanged.
                    key = _keyValidator.ValidateLicenseKey(productKey);
                    if(!key.IsPhoneHomeKey)
                    {
                        throw new InvalidProductKeyException(LicensingLocalization.ProductKeyIsNotCompatible);
                    }
                }
                catch(SecurityException) // Let's try V7 key, may be there is V7 key.
                {
                    // A failure here is not caught locally. Any exception falls to the outer
                    // handlers and becomes the generic invalid key message.
                    key = _keyValidatorV7.ValidateLicenseKey(productKey);
                }
                
                // The first path only lets phone-home keys through, so this normalization applies
                // only to keys that came from the V7 validator.
                if(!key.IsPhoneHomeKey)
                {
                    if(key.ExpirationInfo.IsAbsolute)
                    {
                        // An absolute date exactly equal to the reference time plus
                        // UnlimitedExpirationPeriod is the unlimited marker and is replaced by
                        // null. Any other date, even a later one, is kept.
                        if(key.ExpirationInfo.ExpirationDate == ExpirationReferenceTimeUtc.Add(UnlimitedExpirationPeriod))
                        {
                            key.ExpirationInfo.ExpirationDate = null;
                        }
                    }
                    else
                    {
                        // A relative expiration with no period gets UnlimitedExpirationPeriod, so
                        // such keys always carry a period value.
                        if(!key.ExpirationInfo.ExpirationPeriod.HasValue)
                        {
                            key.ExpirationInfo.ExpirationPeriod = UnlimitedExpirationPeriod;
                        }
                    }
                }
                
                // A pool type missing from the key is treated as enabled with quantity zero, so
                // the result always carries all three pools. When a type appears more than once,
                // the first entry wins.
                var enterprisePool = key.LicensePools.FirstOrDefault(p => p.PoolType == PoolTypeDefinition.Enterprise)
                                     ?? new LicensePool { IsEnabled = true, PoolType = PoolTypeDefinition.Enterprise, Quantity = 0 };
                var standardPool = key.LicensePools.FirstOrDefault(p => p.PoolType == PoolTypeDefinition.Standard)
                                   ?? new LicensePool { IsEnabled = true, PoolType = PoolTypeDefinition.Standard, Quantity = 0 };
                var essentialsPool = key.LicensePools.FirstOrDefault(p => p.PoolType == PoolTypeDefinition.Essentials)
                                     ?? new LicensePool { IsEnabled = true, PoolType = PoolTypeDefinition.Essentials, Quantity = 0 };

                // Pool quantities are narrowed to short for ProductKeyInfo, and the decoded key
                // itself is passed as the last argument.
                var result = new ProductKeyInfo(key.KeyID,
                                                key.LicenseType == LicenseTypeEnum.Additional,
                                                (short)enterprisePool.Quantity,
                                                (short)standardPool.Quantity,
                                                (short)essentialsPool.Quantity,
                                                key.ProductType,
                                                enterprisePool.IsEnabled,
                                                standardPool.IsEnabled,
                                                essentialsPool.IsEnabled,
                                                key);

                // Runs after the result is built so that the check uses its ProductType. A
                // rejection propagates as the InvalidProductKeyException thrown inside.
                ValidateKeyApplianceType(result.ProductType, previousProductType);
                
                return result;
            }
            catch(InvalidProductKeyException)
            {
                // Keeps the specific message and the IsImportant flag from the checks instead of
                // replacing them with the generic one.
                throw;
            }
            catch(Exception)
            {
                // Any other failure, such as a SecurityException from the V7 validator, is
                // reported with the single generic invalid key message.
                throw new InvalidProductKeyException(LicensingLocalization.ProductKeyIsInvalid);
            }
        }

        public void Dispose()
        {
            _keyValidator.Dispose();
            _keyValidatorV7.Dispose();
        }

        /// <summary>
        /// Validates product key appliance type. For DL, VX key shouldn't be used.
        /// For VX, DL key shouldn't be used.
        /// </summary>
        /// <param name="product">Product information of key.</param>
        /// <param name="previousProduct">Product information of previous key.</param>
        /// <exception cref="InvalidProductKeyException">
        /// If validation fails.
        /// </exception>
        private void ValidateKeyApplianceType(ProductType product, ProductType? previousProduct)
        {
            // On a machine configured as a virtual appliance, no product type is rejected here,
            // not even Unknown.
            if(ApplianceModelConfiguration.IsVirtualAppliance)
            {
                return;
            }

            // Everywhere else, a key must name a known product type before any model or upgrade
            // rule is checked.
            if(product == ProductType.Unknown)
            {
                throw new InvalidProductKeyException(SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.KeyProductKeyIsUnknown));
            }

            if(previousProduct != null)
            {
                // Blocks moving from an Essentials or EssentialsPlus key to a Standard key.
                // Previous Essentials with new Standard throws here. Previous Standard with a new
                // Essentials key passes this step. A null previous type skips the step.
                if((previousProduct.Value == ProductType.Essentials || previousProduct.Value == ProductType.EssentialsPlus)
                   && product == ProductType.Standard)
                {
                    var exception = new InvalidProductKeyException(
                        SafeFormatter.Format(LicensingLocalization.Culture,
                                             LicensingLocalization.YourAreTryingToUseEssentialsOnSoftware,
                                             _whiteLabelingService.WhiteLabelingInfo.CoreProductName))
                    {
                        IsImportant = true
                    };
                    throw exception;
                }
            }

            // EnterpriseHostBased and EnterpriseContinuous keys are accepted only when the
            // appliance model is DL2000 or DL4000.
            if((product == ProductType.EnterpriseHostBased || product == ProductType.EnterpriseContinuous)
               && _coreFeaturesProvider.ApplianceModel != ApplianceModelType.DL2000
               && _coreFeaturesProvider.ApplianceModel != ApplianceModelType.DL4000)
            {
                var exception = new InvalidProductKeyException(SafeFormatter.Format(LicensingLocalization.Culture,
                                                                                    LicensingLocalization.KeyProductKeyIsSpecificAppliance,
                                                                                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName))
                {
                    IsImportant = true
                };
                throw exception;
            }

            // A VirtualAppliance key is accepted only when the model is VX2000, VX4000 or VX6000.
            if(product == ProductType.VirtualAppliance
               && _coreFeaturesProvider.ApplianceModel != ApplianceModelType.VX2000
               && _coreFeaturesProvider.ApplianceModel != ApplianceModelType.VX4000
               && _coreFeaturesProvider.ApplianceModel != ApplianceModelType.VX6000)
            {
                var exception = new InvalidProductKeyException(SafeFormatter.Format(LicensingLocalization.Culture,
                                                                                    LicensingLocalization.KeyProductKeyIsSpecificAppliance,
                                                                                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName))
                {
                    IsImportant = true
                };
                throw exception;
            }

            // Standard, EssentialsPlus and Essentials keys are refused whenever the machine is an
            // appliance. As with the model checks above, the exception is marked IsImportant.
            if((product == ProductType.Standard || product == ProductType.EssentialsPlus || product == ProductType.Essentials)
               && _coreFeaturesProvider.IsAppliance)
            {
                var exception = new InvalidProductKeyException(SafeFormatter.Format(LicensingLocalization.Culture,
                                                                                    LicensingLocalization.YourAreTryingToUseSoftwareOnJavelin,
                                                                                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName))
                {
                    IsImportant = true
                };
                throw exception;
            }
        }
    }
}
