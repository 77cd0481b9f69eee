/*
 * Turns exceptions into localized ExceptionText headline and detail pairs, and into ServerError
 * objects, for display. All three public entry points hand the same static ExceptionHandlers table
 * to ExceptionBeautifyingHelper, which walks the exception tree. Two of them also pass the
 * IsProcessInnerExceptionsRequired predicate. The table maps each exception type to a composer
 * that builds a headline from a localization resource and a detail from the exception, its inner
 * exception or its error codes. The predicate decides, per exception, whether its inner exceptions
 * are rendered too. Several of its checks mirror composer branches, such as the VDDK open-failure
 * code and a ClientServerErrorException with or without an inner exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Http;
using Microsoft.Storage.Vds;
using Replay.Common.Contracts.DriverChangeLogs;
using Replay.Common.Contracts.VirtualDiskDriver.Exceptions;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.O3E.Contracts;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Emails;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Agent.Contracts.ShadowCopy;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Resources;
using Replay.Localization.Base.Contracts;

using WCFClientBase;

namespace Replay.Core.Implementation.Diagnostics
{
	/// <summary>
	/// Has no instance state of its own; the instance members and the static member all delegate to
	/// the helper with the same static table.
	/// </summary>
	public class ExceptionBeautifier : IExceptionBeautifier
	{
		/// <summary>
		/// Renders the exception together with whichever inner exceptions the predicate allows,
		/// using the shared handler table.
		/// </summary>
		public ExceptionText PrettyPrintExceptionTree(Exception exception)
		{
			return ExceptionBeautifyingHelper.PrettyPrintExceptionTree(exception, ExceptionHandlers, IsProcessInnerExceptionsRequired);
		}

		/// <summary>
		/// Unlike PrettyPrintExceptionTree, passes no inner-exception predicate to the helper.
		/// </summary>
		public ExceptionText PrettyPrintException(Exception exception)
		{
			return ExceptionBeautifyingHelper.PrettyPrintException(exception, ExceptionHandlers);
		}

		/// <summary>
		/// Static so it can be called without an IExceptionBeautifier instance; it uses the same
		/// table and predicate as the tree printer.
		/// </summary>
		public static ServerError CreateServerErrorForException(Exception exception)
		{
			return ExceptionBeautifyingHelper.CreateServerErrorForException(exception, ExceptionHandlers, IsProcessInnerExceptionsRequired);
		}

		/// <summary>
		/// The direct cast relies on the table routing only HttpUnauthorizedRequestException here.
		/// The detail names the remote host when the exception carries a Uri and falls back to the
		/// exception's raw message otherwise.
		/// </summary>
		private static ExceptionText ComposeHttpUnauthorizedRequestExceptionMessage(Exception exception)
		{
			var unauthorizedRequestException = (HttpUnauthorizedRequestException)exception;

			return new ExceptionText {
				Message = DiagnosticsLocalization.AuthenticationError,
				Detail = unauthorizedRequestException.Uri != null ? SafeFormatter.Format(DiagnosticsLocalization.Culture, DiagnosticsLocalization.AccessDeniedOnRemoteHost, unauthorizedRequestException.Uri.Host) : exception.Message
			};
		}

		/// <summary>
		/// When the wrapper carries an inner exception, the whole text comes from rendering that
		/// inner tree, so the wrapper adds no line of its own. Otherwise the server-reported error
		/// type name is beautified into the headline and the server message becomes the detail.
		/// </summary>
		private static ExceptionText ComposeClientServerErrorExceptionText(Exception exception)
		{
			var clientServerErrorException = (ClientServerErrorException)exception;

			if (clientServerErrorException.InnerException != null)
			{
				return ExceptionBeautifyingHelper.PrettyPrintExceptionTree(
					clientServerErrorException.InnerException, 
					ExceptionHandlers, 
					IsProcessInnerExceptionsRequired
				);
			}

			// Reached only when there is no inner exception, which is the same case in which
			// ProcessInnerExceptionsOfClientServerErrorException returns true.
			return new ExceptionText {
				Message = ExceptionBeautifyingHelper.BeautifyExceptionTypeName(clientServerErrorException.ServerError.Type),
				Detail = clientServerErrorException.ServerError.Message
			};
		}

		/// <summary>
		/// The headline already says the agent is offline, so the detail prefers the inner
		/// exception's message and falls back to the exception's own message when there is no inner
		/// exception.
		/// </summary>
		private static ExceptionText ComposeAgentIsOfflineExceptionText(Exception exception)
		{
			return new ExceptionText
			{
				Message = CoreContractsLocalization.AgentIsOffline,
				Detail = exception.InnerException != null ? exception.InnerException.Message : exception.Message
			};
		}

		/// <summary>
		/// Uses the same detail rule as the offline composer: the inner message when present,
		/// otherwise the exception's own message.
		/// </summary>
		private static ExceptionText ComposeServiceMethodCallFailedExceptionText(Exception exception)
		{
			return new ExceptionText {
				Message = DiagnosticsLocalization.CallToRemoteServerFailed,
				Detail = exception.InnerException != null ? exception.InnerException.Message : exception.Message
			};
		}

		/// <summary>
		/// Also registered for DedupeVolumeOperationException; the cast below succeeds for that
		/// type only if it is a DedupeVolumeManagerException.
		/// </summary>
		private static ExceptionText ComposeDedupeVolumeManagerExceptionText(Exception exception)
		{
			var dedupeVolumeManagerException = (DedupeVolumeManagerException)exception;
			// Clears the OK bit so that a combined value such as OK|X is treated as X alone.
			var resultCodes = dedupeVolumeManagerException.ResultCodes & ~ResultCodes.OK;

			var result = new ExceptionText {
				Message = DiagnosticsLocalization.RepositoryError
			};
			// Lazily yields one localized message per non-OK flag set in the masked value, in the
			// order Enum.GetValues returns; the query is re-run each time it is enumerated below.
			var individualErrorMessages = Enum
				.GetValues(typeof(ResultCodes))
				.Cast<ResultCodes>()
				.Where(code => code != ResultCodes.OK && resultCodes.HasFlag(code))
				.Select(code => code.ToLocalizedString());
			// Skip(1).Any() tests for at least two messages without counting them all. With zero
			// or one message the else branch applies: an exact match on one specific raw value
			// keeps the exception's own message, otherwise the single message is used, or null
			// when no non-OK flag is set.
			if (individualErrorMessages.Skip(1).Any())
			{
				var errorNumber = 0;
				var errorMessageBuilder = new StringBuilder();
				errorMessageBuilder.Append(DiagnosticsLocalization.MultipleRepositoryErrors);
				foreach (var errorMessage in individualErrorMessages)
				{
					errorMessageBuilder.AppendLine();
					// Numbering starts at 1 through the pre-increment. For two flags A and B, the
					// detail reads the multiple-errors header, then "1) A" and "2) B" on separate
					// lines.
					errorMessageBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0}) {1}", ++errorNumber, errorMessage);
				}
				result.Detail = errorMessageBuilder.ToString();
			}
			else
			{
				// not using the HasFlag call above to avoid matching other flags
				result.Detail = ((long)dedupeVolumeManagerException.ResultCodes == 34359738368L) ? dedupeVolumeManagerException.Message : individualErrorMessages.SingleOrDefault();
			}

			return result;
		}

		/// <summary>
		/// Returns a dedicated text only when the inner exception is a VddkApiException with error
		/// 14009, and null in every other case.
		/// ProcessInnerExceptionsOfVddkApiOperationFailedException returns false for that same
		/// case.
		/// </summary>
		private static ExceptionText ComposeVddkApiOpenFailedExceptionText(Exception exception)
		{
			if (exception.InnerException != null)
			{
				var vddkApiException = exception.InnerException as VddkApiException;
				// The error value is compared as a raw int.
				if (vddkApiException != null && (int)vddkApiException.Error == 14009)
				{
					return new ExceptionText {
						Message = DiagnosticsLocalization.VddkError,
						Detail = DiagnosticsLocalization.CoreDoesNotHaveConnectionToESX
					};
				}
			}

			return null;
		}

		/// <summary>
		/// Uses the exception's own short and detailed messages as they are, with no localization
		/// lookup.
		/// </summary>
		private static ExceptionText ComposeKnownJobErrorExceptionText(Exception exception)
		{
			var knownJobErrorException = (KnownJobErrorException)exception;
			return new ExceptionText {
				Message = knownJobErrorException.ShortMessage,
				Detail = knownJobErrorException.DetailedMessage
			};
		}

		/// <summary>
		/// Keeps the socket's message as the detail and picks a localized headline from the error
		/// code, with related codes grouped under one headline.
		/// </summary>
		private static ExceptionText ComposeSocketExceptionText(Exception exception)
		{
			var socketException = (SocketException)exception;
			var exceptionText = new ExceptionText { Detail = socketException.Message };

			// ErrorCode is cast to SocketError so the cases can be named; any code not listed here
			// falls to the default branch.
			switch (((SocketError)socketException.ErrorCode)) {
				case SocketError.NetworkDown:
				case SocketError.NetworkUnreachable:
				case SocketError.NetworkReset:
					exceptionText.Message = DiagnosticsLocalization.TheNetworkIsDownOrUnreachable;
					break;

				case SocketError.ConnectionAborted:
				case SocketError.ConnectionReset:
					exceptionText.Message = DiagnosticsLocalization.TheConnectionWasAborted;
					break;

				case SocketError.TimedOut:
					exceptionText.Message = DiagnosticsLocalization.CallToRemoteServerTimedOut1;
					break;

				case SocketError.ConnectionRefused:
					exceptionText.Message = DiagnosticsLocalization.TheConnectionWasRefusedByTheRemoteMachine;
					break;

				case SocketError.HostDown:
				case SocketError.HostUnreachable:
					exceptionText.Message = DiagnosticsLocalization.TheRemoteMachineIsDownOrUnreachable;
					break;

				case SocketError.HostNotFound:
					exceptionText.Message = DiagnosticsLocalization.TheSpecifiedHostNameCouldNotBeFound;
					break;

				// For an unlisted code such as SocketError.AccessDenied, the numeric code is
				// formatted into the generic socket-error resource.
				default:
					exceptionText.Message =
						SafeFormatter.Format(
							DiagnosticsLocalization.Culture,
							DiagnosticsLocalization.SocketError,
							socketException.ErrorCode
						);
					break;
			}

			return exceptionText;
		}

		/// <summary>
		/// Uses a fixed VDS headline; the detail comes from a known error-code description when one
		/// exists.
		/// </summary>
		private static ExceptionText ComposeVdsExceptionText(Exception exception)
		{
			var result = new ExceptionText {
				Message = DiagnosticsLocalization.VdsError
			};

			var vdsException = (VdsException)exception;
			var vdsErrorCode = vdsException.ErrorCode;
			// ErrorCode is nullable, so an exception without a code skips the lookup.
			if (vdsErrorCode.HasValue)
			{
				result.Detail = GetVdsErrorDescription(vdsErrorCode.Value);
			}

			// Covers both a missing code and an unknown code, because GetVdsErrorDescription
			// returns an empty string for unknown codes.
			if (string.IsNullOrEmpty(result.Detail))
			{
				result.Detail = exception.Message;
			}
			return result;
		}

		/// <summary>
		/// Builds one parent text plus one child entry per failed recipient, rather than leaving
		/// the recipients to the generic inner-exception walk.
		/// </summary>
		private static ExceptionText ComposeSmtpFailedRecipientsExceptionText(Exception exception)
		{
			var failedRecipientsException = (SmtpFailedRecipientsException)exception;

			var exceptionText = new ExceptionText {
				Message = ExceptionBeautifyingHelper.BeautifyExceptionTypeName(exception.GetType().Name),
				Detail = exception.Message,
			};

			// Every child gets the same beautified headline, taken from the sub-exception type
			// name; only the detail differs per recipient.
			var subExceptionName = typeof(SmtpFailedRecipientException).Name;
			// The foreach casts each element to SmtpFailedRecipientException.
			foreach (SmtpFailedRecipientException subEx in failedRecipientsException.InnerExceptions)
			{
				var exceptionDetail = new ExceptionText {
					Message = ExceptionBeautifyingHelper.BeautifyExceptionTypeName(subExceptionName),
					Detail = subEx.Message,
				};

				exceptionText.InnerExceptions.Add(exceptionDetail);
			}

			return exceptionText;
		}

		/// <summary>
		/// Uses an as-cast, so anything that is not a VddkApiException yields null. The generic
		/// VIX_E_FAIL error is replaced by a localized explanation, and other errors keep the
		/// exception's message.
		/// </summary>
		private static ExceptionText ComposeVddkApiExceptionText(Exception exception)
		{
			var vddkApiException = exception as VddkApiException;
			if (vddkApiException == null)
			{
				return null;
			}

			return new ExceptionText {
				Message = DiagnosticsLocalization.VddkError,
				Detail = vddkApiException.Error == VixError.VIX_E_FAIL
					? DiagnosticsLocalization.AnUnknownErrorOccurredWhileExportingVirtualMachine
					: vddkApiException.Message
			};
		}

		/// <summary>
		/// Shared by most table entries: it pairs a fixed localized headline with the exception's
		/// own message.
		/// </summary>
		private static ExceptionText ComposeGeneralExceptionText(Exception exception, string localizedExceptionDefinition)
		{
			return new ExceptionText {
				Message = localizedExceptionDefinition,
				Detail = exception.Message
			};
		}

		/// <summary>
		/// Maps three specific VDS codes to localized descriptions and returns an empty string for
		/// any other code, which ComposeVdsExceptionText treats as having no description.
		/// </summary>
		private static string GetVdsErrorDescription(uint vdsErrorCode)
		{
			string errorDescription = string.Empty;

			switch (vdsErrorCode)
			{
				case 0x8004251E:
					errorDescription = DiagnosticsLocalization.VdsCannotShrinkDescription;
					break;

				case 0x8004255A:
					errorDescription = DiagnosticsLocalization.VdsDiskRemoveableDescription;
					break;

				case 0x80042574:
					errorDescription = DiagnosticsLocalization.VdsShrinkSizeTooBigDescription;
					break;
				default:
					break;
			}

			return errorDescription;
		}

		/// <summary>
		/// The helper uses this table to pick a composer for each exception type. Dictionary
		/// collection initializers throw on a duplicate key, so adding a type twice fails when the
		/// type is initialized. VssException and ShadowCopyException share one headline, and
		/// DedupeVolumeOperationException reuses the dedupe composer.
		/// </summary>
		private static readonly Dictionary<Type, Func<Exception, ExceptionText>> ExceptionHandlers = new Dictionary<Type, Func<Exception, ExceptionText>>{
			{ typeof(DriversNotLoadedException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.DriversNotLoaded) },
			{ typeof(FileSystemIsNotSupportedException),				                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.FileSystemIsNotSupported) },
			{ typeof(DeduplicationIsNotSupportedException),				                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.DeduplicationIsNotSupported) },
			{ typeof(SingleInstanceStorageNotSupportedException),		                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.SingleInstanceStorageNotSupported) },
			{ typeof(RepositoryUnavailableException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.RepositoryIsNotAvailable) },
			{ typeof(NetworkRepositoryUnreachableException),			                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.NetworkRepositoryIsUnreachable) },
			{ typeof(ExportException),									                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.ExportError) },
			{ typeof(VirtualMachineIsOnlineException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.VmwareIsOnline) },
			{ typeof(MediaIsWriteProtectedException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.MediaIsWriteProtectedError) },
			{ typeof(HttpStageProcessingException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.ProcessingHttpRequestError) },
			{ typeof(HttpUnauthorizedRequestException),					                      ComposeHttpUnauthorizedRequestExceptionMessage },
			{ typeof(WebException),										                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.AnErrorOccursWhileAccessingTheNetwork) },
			{ typeof(DeployException),									                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.DeployToRemoteMachineHasFailed) },
			{ typeof(CoreTransferFailedException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.TransferError) },
			{ typeof(CoreVolumeTransferNetworkErrorException),			                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.VolumeTransferNetworkError) },
			{ typeof(CoreVolumeTransferFailedException),				                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.VolumeTransferFailed) },
			{ typeof(ServiceMethodCallTimedOutException),				                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.CallToRemoteServerTimedOut) },
			{ typeof(VssException),										                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.VssError) },
			{ typeof(WmiException),										                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.CallToRemoteMachineViaWmiError) },
			{ typeof(ShadowCopyException),								                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.VssError) },
			{ typeof(RecoveryPointCheckException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.CheckRecoveryPointsFailed) },
			{ typeof(PathUnreachableException),							                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.PathUnreachable) },

			{ typeof(SocketException),									                      ComposeSocketExceptionText },
			{ typeof(VdsException),										                      ComposeVdsExceptionText },
			{ typeof(KnownJobErrorException),							                      ComposeKnownJobErrorExceptionText },
			{ typeof(DedupeVolumeManagerException),						                      ComposeDedupeVolumeManagerExceptionText },
			{ typeof(DedupeVolumeOperationException),					                      ComposeDedupeVolumeManagerExceptionText },
			{ typeof(ServiceMethodCallFailedException),					                      ComposeServiceMethodCallFailedExceptionText },
			{ typeof(AgentIsOfflineException),							                      ComposeAgentIsOfflineExceptionText },
			{ typeof(VddkApiOpenFailedException),						                      ComposeVddkApiOpenFailedExceptionText },
			{ typeof(ClientServerErrorException),						                      ComposeClientServerErrorExceptionText },
			{ typeof(SmtpFailedRecipientsException),					                      ComposeSmtpFailedRecipientsExceptionText },
			{ typeof(VddkApiException),									                      ComposeVddkApiExceptionText },
			{ typeof(O3EServerInstallationException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3EServerInstallationFailed) },
			{ typeof(O3EException),										                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3EServerError) },
			{ typeof(O3ECannotOpenRepositoryException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERepositoryOpenFailed) },
			{ typeof(O3EIntegrityCheckException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERepositoryCheckFailed) },
			{ typeof(O3ERegistryServiceException),						                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERegistryServiceError) },
			{ typeof(O3EServerAuthenticationException),					                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3EServerAuthenticationError) },
			{ typeof(O3ERepositoryCoreContentExistException),			                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERepositoryCoreContentExistError) },
			{ typeof(O3ERepositoryCoreAuthenticationException),			                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERepositoryCoreAuthenticationError) },
			{ typeof(O3ERepositoryIsUsedByAnotherCoreException),		                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.O3ERepositoryIsUsedByAnotherCoreError) },
			{ typeof(CreateBmrUsbKeyException),							                      exception => ComposeGeneralExceptionText(exception, DiagnosticsLocalization.CreateBmrUsbKeyFailedError) },
		};

		/// <summary>
		/// Decides whether the helper should also render this exception's inner exceptions. The
		/// listed types qualify whenever they match, and the helper predicates below add conditions
		/// for VSS, WMI, client-server, VDDK and email exceptions. The email check sits outside the
		/// null guard and handles null itself.
		/// </summary>
		private static bool IsProcessInnerExceptionsRequired(Exception exception)
		{
			return exception != null
				&& (
						exception is DedupeVolumeManagerException
					|| exception is KnownJobErrorException
					|| exception is VdsException
					|| exception is SocketException
					|| exception is CoreVolumeTransferFailedException
					|| exception is CoreVolumeTransferNetworkErrorException
					|| exception is CoreTransferFailedException
					|| exception is DeployException
					|| exception is WebException
					|| exception is HttpStageProcessingException
					|| exception is ExportException
					|| exception is NetworkRepositoryUnreachableException
					|| exception is RepositoryUnavailableException
					|| exception is RemoteVolumeImageReplicationException
					|| ProcessInnerExceptionsOfVssException(exception)
					|| ProcessInnerExceptionsOfWmiException(exception)
					|| ProcessInnerExceptionsOfClientServerErrorException(exception)
					|| ProcessInnerExceptionsOfVddkApiOperationFailedException(exception)
				)
				|| ProcessInnerExceptionsOfEmailSendingFailedException(exception);
		}

		/// <summary>
		/// Timeouts while getting writers or taking a snapshot are excluded, so inner exceptions
		/// are not processed for those two VSS subtypes.
		/// </summary>
		private static bool ProcessInnerExceptionsOfVssException(Exception exception)
		{
			return exception is VssException
				&& !(exception is VssTimeoutGettingVssWritersException || exception is VssTimeoutTakingSnapshotException);
		}

		/// <summary>
		/// Inner exceptions are not processed when the WMI exception wraps a COMException.
		/// </summary>
		private static bool ProcessInnerExceptionsOfWmiException(Exception exception)
		{
			return exception is WmiException && !(exception.InnerException is COMException);
		}
		
		/// <summary>
		/// True only when there is no inner exception; when there is one, the composer already
		/// renders that inner tree itself.
		/// </summary>
		private static bool ProcessInnerExceptionsOfClientServerErrorException(Exception exception)
		{
			var clientServerErrorException = exception as ClientServerErrorException;
			return clientServerErrorException != null && clientServerErrorException.InnerException == null;
		}

		/// <summary>
		/// For an open failure, inner exceptions are processed unless the inner exception is a
		/// VddkApiException with error 14009, which is the case that gets the composer's dedicated
		/// text. Any other VddkApiOperationFailedException qualifies only when it has an inner
		/// exception.
		/// </summary>
		private static bool ProcessInnerExceptionsOfVddkApiOperationFailedException(Exception exception)
		{
			if (exception is VddkApiOpenFailedException && exception.InnerException != null)
			{
				var vddkApiException = exception.InnerException as VddkApiException;
				return vddkApiException == null || (int)vddkApiException.Error != 14009;
			}

			return exception is VddkApiOperationFailedException && exception.InnerException != null;
		}

		/// <summary>
		/// True only for an EmailSendingFailedException that has an inner exception; the
		/// null-conditional operator turns null input and other types into false.
		/// </summary>
		private static bool ProcessInnerExceptionsOfEmailSendingFailedException(Exception exception)
		{
			return (exception as EmailSendingFailedException)?.InnerException != null;
		}
	}
}
