/*
 * Keeps the stored Azure management certificates, each reached by subscription id, and reports on
 * them. Certificates come from publish settings text parsed by PublishSettingsFileParser. Each one
 * is checked against stored entries and its own validity window, and on load also by a live
 * subscription query. Loads and removals run under the base class write lock. Results of each load
 * are reported through generated events, and subscribers are notified before a removal. Reads
 * return either a summary carrying an invalidity reason or the full configuration, which is
 * refused when the certificate is outside its validity window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.ManagementCertificateEvents;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
  public class ManagementCertificatesStorageService : MultielementConfigurableService<ManagementCertificateConfiguration>, IManagementCertificatesStorageService
  {
    /// <summary>
    /// Name handed to the base class constructor alongside the configuration service.
    /// </summary>
    public const string ManagementCertificateStorage = "ManagementCertificatesStorage";

    #region Fields
    private readonly IWindowsAzureWrapperFactory _wrapperFactory;
    private readonly IEventGenerator _eventGenerator;
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();   
    #endregion

    public ManagementCertificatesStorageService(
      IConfigurationService configurationService,
      IWindowsAzureWrapperFactory wrapperFactory,
      IEventGenerator eventGenerator)
      : base(configurationService, ManagementCertificateStorage)
    {
      _wrapperFactory = wrapperFactory;
      _eventGenerator = eventGenerator;
    }

    #region IManagementCertificatesStorageService members   
    /// <summary>
    /// Raised inside RemoveCertificate while the write lock is held and before the entry is
    /// deleted, so handlers still see the certificate stored.
    /// </summary>
    public event EventHandler<ManagementCertificatesEventArgs> ManagementCertificateDeleting;

    public IEnumerable<ManagementCertificateInfo> ListCertificates()
    {
      // Each summary is built by GetManagementCertificateInfo, so it carries a date-only
      // invalidity reason and contacts no remote service.
      return GetAllEntryConfigurations().Select(GetManagementCertificateInfo);
    }    

    public void LoadCertificatesFromFile(string fileContent)
    {
      // The lock spans parsing and every add, so a parse failure throws before anything is stored,
      // while a later exception leaves earlier certificates of the same file stored.
      using (WriteLock())
      {
        var newCertificates = ParseWindowsAzurePublishSettingsFile(fileContent);
        foreach (var certificateConfiguration in newCertificates)
        {
          var eventInfo = new ManagementCertificateEventDetailsInfo
          {
            CertificateSerial = certificateConfiguration.Serial
            , SubscriptionId = certificateConfiguration.SubscriptionId
            , SubscriptionName = certificateConfiguration.SubscriptionName
          };
          
          // An empty string means the certificate is accepted, and each check below runs only
          // while no reason has been found yet.
          var skipReason = string.Empty;          
          if(ContainsEntry(certificateConfiguration.Id))
          {
            var existedCertificateConfiguration = GetEntryConfiguration(certificateConfiguration.Id);
            // An identical serial counts as a duplicate. A different serial replaces the stored
            // one only if it expires strictly later. For example, a new certificate expiring a
            // month before the stored one is skipped, and one expiring on the same instant is
            // skipped too.
            if (certificateConfiguration.Serial == existedCertificateConfiguration.Serial)
            {
              skipReason = SafeFormatter.Format(CoreCloudLocalization.Culture, CloudLocalization.ManagementCertificatesIsAlreadyExists, certificateConfiguration.Serial);
            }           
            else if (certificateConfiguration.ExpireDate <= existedCertificateConfiguration.ExpireDate)
            {
              skipReason = SafeFormatter.Format(
                CoreCloudLocalization.Culture
                , CoreCloudLocalization.ManagementCertificateHasShorterAction
                , certificateConfiguration.Serial
                , existedCertificateConfiguration.Serial);
            }
          }
          if (string.IsNullOrEmpty(skipReason))
          {
            // Only certificates that passed the duplicate checks reach the date checks and the
            // live connection check, so duplicates cause no remote call.
            skipReason = GetInvalidityReason(certificateConfiguration, true);
          }

          if (!string.IsNullOrEmpty(skipReason))
          {
            // The specific reason is wrapped in a general cannot-update message before it goes
            // into the skip event.
            eventInfo.SkipReason = SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateCanNotUpdate, skipReason);
            _eventGenerator.GenerateEvent<ManagementCertificateLoadSkippedEvent, ManagementCertificateEventDetailsInfo>(eventInfo);            
            continue;
          }          
          // Either adds a new entry or overwrites the stored one for the same id. A success event
          // follows for each stored certificate.
          AddOrUpdateEntry(certificateConfiguration);
          _eventGenerator.GenerateEvent<ManagementCertificateLoadSucceededEvent, ManagementCertificateEventDetailsInfo>(eventInfo);          
        }
      }
    }
    public ManagementCertificateInfo GetCertificateInfo(Guid subscriptionId)
    {
      // Throws InvalidOperationException for an unknown id. An expired or not yet valid
      // certificate is still returned, with its reason filled in.
      var certificate = GetCertificateInternal(subscriptionId);      
      return GetManagementCertificateInfo(certificate);
    }    

    public ManagementCertificateConfiguration GetCertificate(Guid subscriptionId)
    {
      var certificate = GetCertificateInternal(subscriptionId);      
      // Only the date checks run here, so a certificate whose subscription cannot be reached is
      // still returned.
      var invalidityReason = GetInvalidityReason(certificate, false);
      if (!string.IsNullOrEmpty(invalidityReason))
      {
        throw new InvalidOperationException(invalidityReason);
      }
      return certificate;
    }

    public void RemoveCertificate(Guid subscriptionId)
    {
      using (WriteLock())
      {
        if (!ContainsEntry(subscriptionId))
        {
          throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateNotFound, subscriptionId));
        }
        // Copying the delegate to a local makes the null check and the call use the same handler
        // list. If a handler throws, DeleteEntry is not reached and the certificate stays stored.
        var handler = ManagementCertificateDeleting;
        if (handler != null)
        {
          handler(this, new ManagementCertificatesEventArgs { SubscriptionId = subscriptionId});
        }
        DeleteEntry(subscriptionId);
      }
    }

    #endregion

    #region MultielementConfigurableServiceBase implementation
    protected override void OnEntryConfigurationSet(ManagementCertificateConfiguration configuration)
    {
    }

    protected override void OnEntryConfigurationDeleted(ManagementCertificateConfiguration configuration)
    {
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Empty or null content is rejected with a localized message before it reaches the XML parser,
    /// which raises its own exceptions for malformed text.
    /// </summary>
    private static ManagementCertificateCollection ParseWindowsAzurePublishSettingsFile(string fileContent)
    {
      if (string.IsNullOrEmpty(fileContent))
      {
        throw new InvalidOperationException(CoreCloudLocalization.PublishSettingsFileContentIsInvalid);
      }
      return PublishSettingsFileParser.Parse(fileContent);      
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "There is no specific exceptions for the case.")]
    private string GetInvalidityReason(ManagementCertificateConfiguration managementCertificate, bool withConnectionCheck)
    {      
      // The expiry check comes before the start check, so an expired certificate always reports
      // expiry. An expiry equal to the current moment already counts as expired. Both limits are
      // compared with local time.
      if (managementCertificate.ExpireDate <= DateTime.Now)
      {
        return SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateIsExpired, managementCertificate.Serial);        
      }

      if (managementCertificate.StartDate > DateTime.Now)
      {
        return SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateStartDateIsInFuture, managementCertificate.Serial);       
      }

      if (!withConnectionCheck)
      {
        return string.Empty;
      }
      // Building the Uri lies outside the try block, so a malformed management URL throws out of
      // this method instead of becoming a reason.
      var windowsAzureApiWrapper = _wrapperFactory.CreateApiWrapper(
        new Uri(managementCertificate.ServiceManagementUrl)
        , managementCertificate.Data
        , managementCertificate.SubscriptionId);

      try
      {
        // The usage query serves only as a probe. Its result is discarded, and any exception it
        // throws becomes the returned reason after being logged at debug level.
        windowsAzureApiWrapper.GetAzureSubscriptionUsageInfo();
        return string.Empty;
      }
      catch (Exception ex)
      {
        _logger.DebugException(ex, "Certificate connection check failed");
        // The reason joins the connection-failed message for the serial and the exception message.
        return new StringBuilder().AppendFormat(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateConnectionCheckFailed, managementCertificate.Serial)
         .AppendFormat(CoreCloudLocalization.Culture, CoreCloudLocalization.FailureReason, ex.Message)
         .ToString();
      }
    }

    private ManagementCertificateConfiguration GetCertificateInternal(Guid subscriptionId)
    {      
      // Existence is checked first so an unknown subscription gives a localized not-found message.
      if (!ContainsEntry(subscriptionId))
      {
        throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture, CoreCloudLocalization.ManagementCertificateNotFound, subscriptionId));
      }
      return GetEntryConfiguration(subscriptionId);      
    }

    private ManagementCertificateInfo GetManagementCertificateInfo(ManagementCertificateConfiguration certificateConfiguration)
    {
      var certificateInfo = new ManagementCertificateInfo();
      certificateInfo.Serial = certificateConfiguration.Serial;
      certificateInfo.Thumbprint = certificateConfiguration.Thumbprint;
      certificateInfo.StartDate = certificateConfiguration.StartDate;
      certificateInfo.ExpireDate = certificateConfiguration.ExpireDate;
      certificateInfo.SubscriptionId = certificateConfiguration.SubscriptionId;
      certificateInfo.SubscriptionName = certificateConfiguration.SubscriptionName;
      certificateInfo.ServiceManagementUrl = certificateConfiguration.ServiceManagementUrl;
      // Summaries include only the date-based reason, keeping listing free of remote calls.
      certificateInfo.InvalidityReason = GetInvalidityReason(certificateConfiguration, false);      
      return certificateInfo;
    }    
    #endregion
  }
}
