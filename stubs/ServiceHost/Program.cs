// Stand-in for the Skyline service host: composes the services named on the command line from the
// assemblies beside it with MEF, runs them until Ctrl+C or the shutdown event, then disposes them.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                shutdownEvent.Set();
            };
            var services = Compose(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory), args, shutdownEvent);
            shutdownEvent.WaitOne();
            foreach (var service in services)
            {
                service.Dispose();
            }
            Console.WriteLine("Stopped");
        }

        /// <summary>
        /// Starts the services of the catalog whose Option is among the options.
        /// </summary>
        public static List<ManagedServiceBase> Compose(ComposablePartCatalog catalog, string[] options, ManualResetEvent shutdownEvent)
        {
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);
            var services = new List<ManagedServiceBase>();
            foreach (var export in container.GetExports<ManagedServiceBase, IDictionary<string, object>>())
            {
                if (options.Contains((string)export.Metadata["Option"]))
                {
                    services.Add(export.Value);
                    Console.WriteLine("{0} started", export.Metadata["ServiceName"]);
                }
            }
            return services;
        }
    }
}
