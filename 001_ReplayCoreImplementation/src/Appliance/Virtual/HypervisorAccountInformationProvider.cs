using System;
using System.Linq;
using Replay.Common.Contracts.Appliance.Virtual;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Implementation.OperatingSystem;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Appliance.Virtual.Validation;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    /// <summary>
    /// Provides the Hypervisor account information and the storage locations of the virtual appliance
    /// </summary>
    public sealed class HypervisorAccountInformationProvider : ConfigurableService<VirtualApplianceConfiguration>, IHypervisorAccountInformationProvider
    {
        private readonly IHypervisorAccountInformationValidatorFactory _hypervisorAccountInformationValidatorFactory;
        
        /// <summary>
        /// The name of the configuration block to store and read Hypervisor account information 
        /// </summary>
        public const string HypervisorAccountConfigurationName = "HypervisorAccountConfiguration";

        /// <summary>
        /// The class constructor
        /// </summary>
        /// <param name="configurationService"><see cref="IConfigurationService"/> instance</param>
        /// <param name="hypervisorAccountInformationValidatorFactory">A factory to create validation chains for <see cref="HypervisorAccountInformation"/></param>
        public HypervisorAccountInformationProvider(IConfigurationService configurationService, IHypervisorAccountInformationValidatorFactory hypervisorAccountInformationValidatorFactory)
            : base(configurationService, HypervisorAccountConfigurationName, true)
        {
            _hypervisorAccountInformationValidatorFactory = hypervisorAccountInformationValidatorFactory;
        }

        #region IHypervisorAccountInformationProvider implementation

        /// <summary>
        /// Sets up the Hypervisor account information
        /// </summary>
        /// <param name="accountInformation">The information to validate and store</param>
        public void SetupAccountInformation(HypervisorAccountInformation accountInformation)
        {
            // Validation runs first. If it throws, the configuration is neither read nor written,
            // so the previously stored account stays in place.
            var hypervisorAccountValidationChain = _hypervisorAccountInformationValidatorFactory.CreateValidator(accountInformation);
            hypervisorAccountValidationChain.Validate();

            var configuration = ReadConfiguration();
            configuration.AccountInformation = accountInformation;
            WriteConfiguration(configuration);
        }

        /// <summary>
        /// Gets current Hypervisor account information
        /// </summary>
        /// <returns><see cref="HypervisorAccountInformation"/> instance</returns>
        public HypervisorAccountInformation GetHypervisorAccountInformation()
        {
            // May be null. VirtualApplianceHealthStatusProvider reports AccountConfigurationError
            // in that case.
            return CurrentConfiguration.AccountInformation;
        }

        /// <summary>
        /// Gets the collection of configured <see cref="VirtualApplianceStorageLocationBase"/>.
        /// </summary>
        /// <returns><see cref="VirtualApplianceStorageLocationsCollection"/> instance.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception that is occurred during the storage location validation should be treated as an invalid storage location")]
        public VirtualApplianceStorageLocationsCollection GetAvailableStorageLocations()
        {
            var configuration = ReadConfiguration();

            foreach (var storageLocation in configuration.StorageLocations)
            {
                try
                {
                    // Any exception from validation, including one from creating the validator,
                    // marks only this location unusable. The whole call does not fail, so one bad
                    // location never hides the others.
                    ValidateStorageLocation(configuration.AccountInformation, storageLocation);
                    storageLocation.IsValid = true; // mark storage location as OK    
                }
                catch (Exception)
                {
                    storageLocation.IsValid = false; // mark storage location as not usable    
                }
            }

            // Valid and invalid locations are both returned, each with IsValid set. The flags are
            // not written back to the configuration here, so they reflect this call only.
            return configuration.StorageLocations; // returned as list of validated locations either valid or invalid
        }

        /// <summary>
        /// Adds new item to the storage locations collection.
        /// </summary>
        /// <param name="storageLocation">The <see cref="VirtualApplianceStorageLocationBase"/> to be added.</param>
        /// <returns>The storage location id.</returns>
        public Guid AddStorageLocation(VirtualApplianceStorageLocationBase storageLocation)
        {
            // A null location and an empty name raise the same error.
            if (storageLocation == null || string.IsNullOrEmpty(storageLocation.FriendlyName))
                throw new InvalidOperationException(OperatingSystemServiceLocalization.StorageLocationNameCannotBeEmpty);

            var configuration = ReadConfiguration();

            // Matches are found with the location type's Equals, not by comparing FriendlyName
            // here. Every match is listed in the error, one "- {location}" line each.
            var storageLocationWithSameName = 
                configuration.StorageLocations
                .Where(sl => sl.Equals(storageLocation))
                .Select(sl => sl.ToString())
                .ToList();
            if (storageLocationWithSameName.Any())
            {
                // storage location with the same name already exists
                var message = new System.Text.StringBuilder();
                foreach (var sl in storageLocationWithSameName) message.AppendFormat(OperatingSystemServiceLocalization.Culture, "- {0}{1}", sl, Environment.NewLine);
                var errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.StrorageLocationWithNameAlreadyExists, storageLocation.FriendlyName, message.ToString());
                throw new InvalidOperationException(errorMessage);
            }

            // Validation runs against the stored account before an id is assigned. A failure
            // throws before anything is added or written.
            ValidateStorageLocation(configuration.AccountInformation, storageLocation);

            // The id is always generated here and replaces any Id the caller set.
            var id = Guid.NewGuid();
            storageLocation.Id = id;
            configuration.StorageLocations.Add(storageLocation);
            WriteConfiguration(configuration);

            return id;
        }

        /// <summary>
        /// Updates existing item in the storage locations collection.
        /// </summary>
        /// <param name="storageLocation">The <see cref="VirtualApplianceStorageLocationBase"/> to be updated.</param>
        /// <exception cref="InvalidOperationException">
        /// No storage location with such id exists in the storage locations collection.
        /// </exception>
        public void UpdateStorageLocation(VirtualApplianceStorageLocationBase storageLocation)
        {
            if (storageLocation == null || string.IsNullOrEmpty(storageLocation.FriendlyName))
                throw new InvalidOperationException(OperatingSystemServiceLocalization.StorageLocationNameCannotBeEmpty);

            var configuration = ReadConfiguration();
            // Here the location is found by Id only, with no Equals-based match check.
            // SingleOrDefault throws if more than one stored location shares this Id.
            var currentStorageLocation = configuration.StorageLocations.SingleOrDefault(sl => sl.Id == storageLocation.Id);

            if (currentStorageLocation == null)
            {
                var errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.StorageLocationDoesNotExist, storageLocation.Id);
                throw new InvalidOperationException(errorMessage);
            }

            // Validating before Remove means a failed check throws while the stored list is still
            // unchanged. After Remove and Add, the updated location sits at the end of the list.
            ValidateStorageLocation(configuration.AccountInformation, storageLocation);
            configuration.StorageLocations.Remove(currentStorageLocation);
            configuration.StorageLocations.Add(storageLocation);
            WriteConfiguration(configuration);
        }

        /// <summary>
        /// Deletes item from the storage locations collection.
        /// </summary>
        /// <param name="storageLocationId">The storage location identifier.</param>
        /// <exception cref="System.InvalidOperationException">
        /// No volume with such id exists in the storage locations collection.
        /// </exception>
        public void DeleteStorageLocation(string storageLocationId)
        {
            Guid storageLocationGuid;
            // An unparsable id and an unknown id both throw InvalidOperationException. Only the
            // message differs, and both quote the string as passed.
            if (Guid.TryParse(storageLocationId, out storageLocationGuid))
            {
                var configuration = ReadConfiguration();
                var storageLocation = configuration.StorageLocations.SingleOrDefault(sl => sl.Id == storageLocationGuid);
                if (storageLocation != null)
                {
                    configuration.StorageLocations.Remove(storageLocation);
                    WriteConfiguration(configuration);
                }
                else
                {
                    var errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.StorageLocationDoesNotExist, storageLocationId);
                    throw new InvalidOperationException(errorMessage);
                }
            }
            else
            {
                var errorMessage = SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.CannotParseStorageLocationIdentifier, storageLocationId);
                throw new InvalidOperationException(errorMessage);
            }
        }

        #endregion

        /// <summary>
        /// Applies service configuration
        /// </summary>
        /// <param name="oldConfiguration">Old configuration</param>
        /// <param name="newConfiguration">New configuration</param>
        protected override void ApplyConfiguration(VirtualApplianceConfiguration oldConfiguration, VirtualApplianceConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        /// <param name="disposing">User initiated dispsing or Runtime dispsing</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void ValidateStorageLocation(HypervisorAccountInformation accountInformation, VirtualApplianceStorageLocationBase storageLocation)
        {
            var validationChain = _hypervisorAccountInformationValidatorFactory.CreateStorageLocationValidator(accountInformation, storageLocation);

            // It's a valid case when validation chain is null
            if (validationChain != null)
            {
                validationChain.Validate();
            }
        }
    }
}
