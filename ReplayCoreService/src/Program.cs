/*
 * Builds the host's settings from App.config and the command-line options, then creates the Core's
 * host, sets up certificate validation through the IoC container, starts the host and blocks until
 * Ctrl+C. ReadConfiguration throws ArgumentException for a bad option or address, and Main turns
 * that into a usage message and exit code 2. A stop by Ctrl+C leaves the using blocks, which
 * disposes the host and the event, and Main then returns 0.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Hosting;

namespace Replay.Core.Service
{
    /// <summary>
    /// The start of the Core: reads its settings, starts the services and serves them until Ctrl+C.
    /// Usage: Replay.Core.Service.exe [--base-address URL] [--data-folder PATH]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServiceHostConfiguration configuration;
            try
            {
                configuration = ReadConfiguration(args);
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine("Usage: Replay.Core.Service.exe [--base-address URL] [--data-folder PATH]");
                // Only ArgumentException is handled here; any other exception from reading the
                // settings escapes Main.
                return 2;
            }

            var logger = LoggerFactory.Instance.GetCurrentClassLogger();
            using (var stopped = new ManualResetEventSlim())
            using (var core = CoreHost.Create(configuration))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling keeps Ctrl+C from ending the process at once, so Wait returns and
                    // the host is disposed in order.
                    e.Cancel = true;
                    stopped.Set();
                };

                Replay.Common.Ioc.Container.Current.Resolve<Core.Contracts.CertificateValidation.ICertificateValidationService>().SetupCertificateValidation();
                core.Start();
                logger.Info("The Core is running at {0}; Ctrl+C stops it.", core.ServiceBaseUri);
                stopped.Wait();
                logger.Info("Stopping the Core.");
            }

            logger.Info("The Core has stopped.");
            return 0;
        }

        /// <summary>
        /// The settings of App.config, overridden by the arguments given.
        /// </summary>
        public static ServiceHostConfiguration ReadConfiguration(string[] args)
        {
            var configuration = new ServiceHostConfiguration
            {
                ServiceBaseAddress = ConfigurationManager.AppSettings["ServiceBaseAddress"],
                DataFolder = ConfigurationManager.AppSettings["DataFolder"]
            };

            for (var index = 0; index < args.Length; index++)
            {
                // Every option takes a value, so an option in last place fails. The value itself
                // is not checked, so '--data-folder --base-address' sets the folder to the text
                // '--base-address'.
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException("The option '" + args[index] + "' needs a value.");
                }

                switch (args[index])
                {
                    case "--base-address":
                        configuration.ServiceBaseAddress = args[++index];
                        break;
                    case "--data-folder":
                        configuration.DataFolder = args[++index];
                        break;
                    default:
                        throw new ArgumentException("Unknown option '" + args[index] + "'.");
                }
            }

            Uri baseAddress;
            if (!Uri.TryCreate(configuration.ServiceBaseAddress, UriKind.Absolute, out baseAddress) || baseAddress.Scheme != Uri.UriSchemeHttp)
            {
                throw new ArgumentException("The base address '" + configuration.ServiceBaseAddress + "' is not an http address.");
            }

            // An empty or missing folder becomes 'data'. Relative paths resolve against the
            // current directory, so 'store' run from C:\svc gives C:\svc\store.
            configuration.DataFolder = Path.GetFullPath(string.IsNullOrEmpty(configuration.DataFolder) ? "data" : configuration.DataFolder);
            return configuration;
        }
    }
}
