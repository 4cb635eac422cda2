// Stand-in for the file-ingestion service, a server of its own that is not part of this project:
// it serves the files kept in the folder that its configuration names, a file's name being its id.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.FileIngestion
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-" + Name)]
    public class FileIngestionStandInService : ManagedServiceBase
    {
        public const string Name = "FileIngestion";
        public const string FileNotFound = "FileIngestion.FileNotFound";
        private string _folder;

        [ImportingConstructor]
        public FileIngestionStandInService([Import] ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder(Name)
            {
                InstanceSubscriberBuilder = new MessageSubscriberBuilder(GetFullName(Name, GetUniqueInstanceName())),
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name),
                ConfigurationSections = { Name }
            }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(FileGetServerPathRequest), HandleGetServerPath);
            RegisterWorkSubscriberCallback(typeof(FileReceiveRequest), HandleReceive);
            RegisterWorkSubscriberCallback(typeof(FileQueryAvailableFilesRequest), HandleQuery);
            Initialize();
        }

        /// <summary>
        /// Takes the folder of stored files, relative to the local application data folder unless
        /// it is a full path.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var folder = ConfigurationManagerService.GetValue(ConfigurationManagerService.GetSection(sections, Name), "StorageFolder", Name);
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Directory.CreateDirectory(_folder);
            TraceLogger.Log(TraceLogger.MakeTracePoint(Name), "Serving files from " + _folder);
            return null;
        }

        private string StoredFile(string id)
        {
            var path = Path.Combine(_folder, id ?? string.Empty);
            return Path.GetFileName(path) == id && File.Exists(path) ? path : null;
        }

        private void HandleGetServerPath(GenericMessage message)
        {
            var id = message.To<FileGetServerPathRequest>().Id;
            var path = StoredFile(id);
            PublishResponse(new FileGetServerPathResponse(message, path, path == null ? new Error(FileNotFound, id) : null));
        }

        /// <summary>
        /// Answers with a receive id, then sends the file in packets and a complete message.
        /// </summary>
        private void HandleReceive(GenericMessage message)
        {
            var request = message.To<FileReceiveRequest>();
            var receiveId = Guid.NewGuid().ToString("N");
            PublishResponse(new FileReceiveResponse(message, receiveId));

            var path = StoredFile(request.Id);
            if (path != null)
            {
                using (var stream = File.OpenRead(path))
                {
                    var buffer = new byte[request.PacketSize];
                    int count;
                    int packetNumber = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        MessageService.PublishRoutedMessage(new FileReceivePacketRoutedMessage
                        {
                            Id = request.Id,
                            ReceiveId = receiveId,
                            PacketNumber = packetNumber++,
                            Body = buffer.Take(count).ToArray()
                        }, true);
                    }
                    while (count == buffer.Length);
                }
            }
            MessageService.PublishRoutedMessage(new FileReceiveCompleteRoutedMessage { Id = request.Id, HasError = path == null }, true);
        }

        private void HandleQuery(GenericMessage message)
        {
            var id = message.To<FileQueryAvailableFilesRequest>().Id?.Value;
            PublishResponse(new FileQueryAvailableFilesResponse(message, StoredFile(id) == null ? 0 : 1));
        }
    }
}
