/*
 * Talks to one restore server over an unsecured named pipe whose address
 * RestoreServerInstance.GetAddress derives from the server id. The constructor builds the channel
 * at once, each call goes through Call, and Dispose must follow to release the channel and its
 * factory. Call translates only fault contracts; CommunicationException and TimeoutException pass
 * through unchanged. StartRestoreServer relies on this when it polls IsMapiLoaded until the server
 * answers.
 */
using System;
using System.ServiceModel;
using MailboxRestore.Contracts.Exceptions;
using MailboxRestore.Contracts.Restore;
using MailboxRestore.Contracts.Settings;

namespace MailboxRestore.Implementation.Restore
{
    /// <summary>
    /// A connection to the restore server of one session (its named pipe endpoint): reads the MAPI profiles and
    /// the global address book through it. A MAPI error of the server comes back as <see cref="MapiException"/>
    /// with its code, any other error as <see cref="MRException"/>.
    /// </summary>
    public sealed class RestoreService : IDisposable
    {
        private readonly ChannelFactory<IRestoreServer> _channelFactory;
        private readonly IRestoreServer _channel;

        public RestoreService(IMrSettings settings, string restoreServerId)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // SendTimeout caps each call at the configured call timeout. Message size and reader
            // quotas are raised to their maximum so large profile or address book replies are not
            // rejected.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                SendTimeout = settings.RestoreServerCallTimeout,
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            };
            _channelFactory = new ChannelFactory<IRestoreServer>(binding, new EndpointAddress(RestoreServerInstance.GetAddress(restoreServerId)));
            _channel = _channelFactory.CreateChannel();
        }

        public bool IsMapiLoaded()
        {
            return Call(() => _channel.IsMapiLoaded());
        }

        public MapiProfile[] GetMapiProfiles()
        {
            // A null reply becomes an empty array, so callers can enumerate without a null check.
            return Call(() => _channel.GetMapiProfiles()) ?? new MapiProfile[0];
        }

        public AddressBookMailbox[] GetMailboxesFromAddressBook(MapiProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            return Call(() => _channel.GetMailboxesFromAddressBook(profile)) ?? new AddressBookMailbox[0];
        }

        public void Dispose()
        {
            var channel = (ICommunicationObject)_channel;
            try
            {
                // A faulted channel cannot be closed, only aborted.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }

                _channelFactory.Close();
            }
            catch (CommunicationException)
            {
                // If a graceful close fails, both the channel and the factory are aborted so
                // neither stays open; other exception types propagate.
                channel.Abort();
                _channelFactory.Abort();
            }
            catch (TimeoutException)
            {
                channel.Abort();
                _channelFactory.Abort();
            }
        }

        private static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (FaultException<FaultExceptionDetails> fault)
            {
                // Prefers the localized message when the fault carries one. A non-zero ErrorCode
                // selects MapiException; zero selects MRException wrapping the fault.
                string message = string.IsNullOrEmpty(fault.Detail.LocalizedExceptionMessage) ? fault.Detail.Message : fault.Detail.LocalizedExceptionMessage;
                if (fault.Detail.ErrorCode != 0)
                {
                    throw new MapiException(message, fault.Detail.ErrorCode);
                }

                throw new MRException(message, fault);
            }
        }
    }
}
