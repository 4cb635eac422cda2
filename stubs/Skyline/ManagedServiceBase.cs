// Stand-in for the Skyline managed service base: joins a service to the in-process bus and hands
// it its configuration, read from <ServiceName>.json in place of the configuration manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.MessageBus
{
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string InstanceName { get; set; }
        public MessageSubscriberBuilder InstanceSubscriberBuilder { get; set; }
        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new List<string>();
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly MessageSubscriber _workSubscriber;

        /// <summary>
        /// Makes the service's logger and its connection to the bus. The host keeps the shutdown
        /// event; the stand-in has no use for it.
        /// </summary>
        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            TraceLogger = new TraceLogger(builder.Name);
            MessageService = new MessageService(new MessageSubscriber(builder.InstanceSubscriberBuilder.Name, TraceLogger));
            _workSubscriber = new MessageSubscriber(builder.WorkSubscriberBuilder.Name, TraceLogger);
        }

        public ITraceLogger TraceLogger { get; }

        public MessageService MessageService { get; }

        public static string GetUniqueInstanceName()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string GetFullName(string name, string suffix)
        {
            return string.IsNullOrEmpty(suffix) ? name : name + "." + suffix;
        }

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            _workSubscriber.RegisterMessageNameCallback(messageType.Name, callback);
        }

        /// <summary>
        /// Configures the service, then starts receiving messages.
        /// </summary>
        protected void Initialize()
        {
            var sections = new List<SectionKeyValues>();
            if (!_builder.NoConfigurationRequest)
            {
                var folder = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ConfigurationFolder);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.GetDirectoryName(GetType().Assembly.Location);
                }
                var file = JObject.Parse(File.ReadAllText(Path.Combine(folder, _builder.Name + ".json")));
                foreach (var name in _builder.ConfigurationSections)
                {
                    if (file[name] is JObject section)
                    {
                        sections.Add(new SectionKeyValues(name, section.Properties().ToDictionary(p => p.Name, p => (string)p.Value)));
                    }
                }
            }

            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                throw new SkylineException(error);
            }
            MessageService.Subscriber.Start();
            _workSubscriber.Start();
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            return null;
        }

        protected void PublishResponse(ResponseMessage response)
        {
            MessageService.Publish(response);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            MessageService.Subscriber.Dispose();
            _workSubscriber.Dispose();
        }
    }
}
