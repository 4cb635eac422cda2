// Stand-in for the file-ingestion service's messages, as the file fetcher and the file-ingestion
// stand-in use them.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.CommonMessageBusDefinitions;

namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    public class FileGetServerPathRequest : RequestMessage
    {
        public FileGetServerPathRequest(string id)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    public class FileGetServerPathResponse : ResponseMessage
    {
        public FileGetServerPathResponse(GenericMessage request, string path, Error error = null) : base(request, error)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class FileReceiveRequest : RequestMessage
    {
        public FileReceiveRequest(string id, int packetSize)
        {
            Id = id;
            PacketSize = packetSize;
        }

        public string Id { get; set; }
        public int PacketSize { get; set; }
    }

    public class FileReceiveResponse : ResponseMessage
    {
        public FileReceiveResponse(GenericMessage request, string receiveId) : base(request)
        {
            ReceiveId = receiveId;
        }

        public string ReceiveId { get; set; }
    }

    public class FileReceivePacketRoutedMessage : RoutedMessage
    {
        public string Id { get; set; }
        public string ReceiveId { get; set; }
        public int PacketNumber { get; set; }
        public byte[] Body { get; set; }
        public bool SendAcknowledgment { get; set; }
    }

    public class FileReceivePacketAcknowledgmentRoutedMessage : RoutedMessage
    {
        public FileReceivePacketAcknowledgmentRoutedMessage(FileReceivePacketRoutedMessage packet, string receiveId, bool hasError)
        {
            ReceiveId = receiveId;
            PacketNumber = packet.PacketNumber;
            HasError = hasError;
        }

        public string ReceiveId { get; set; }
        public int PacketNumber { get; set; }
        public bool HasError { get; set; }
    }

    public class FileReceiveCompleteRoutedMessage : RoutedMessage
    {
        public string Id { get; set; }
        public bool HasError { get; set; }
    }

    public class FileMetadata
    {
        public string Id { get; set; }
    }

    public class FileDeletedBroadcast : BroadcastMessage
    {
        public FileMetadata Metadata { get; set; }
    }

    /// <summary>
    /// A query of the stored files. The stand-in filters on the id alone; the other filters are
    /// taken as the file fetcher passes them (null) and not kept.
    /// </summary>
    public class FileQueryAvailableFilesRequest : RequestMessage
    {
        public FileQueryAvailableFilesRequest(StringQueryEntry id, StringQueryEntry operationId, StringQueryEntry creator,
            object fileSize, object packetIndex, object creationTimeStampUtc, object extraProperties, int limit, int start)
        {
            Id = id;
        }

        public StringQueryEntry Id { get; set; }
    }

    public class FileQueryAvailableFilesResponse : ResponseMessage
    {
        public FileQueryAvailableFilesResponse(GenericMessage request, int totalCount) : base(request)
        {
            TotalCount = totalCount;
        }

        public int TotalCount { get; set; }
    }

    public static class FileIngestionMessageConversions
    {
        public static FileGetServerPathResponse ToFileGetServerPathResponse(this GenericMessage message) => message.To<FileGetServerPathResponse>();
        public static FileReceiveResponse ToFileReceiveResponse(this GenericMessage message) => message.To<FileReceiveResponse>();
        public static FileReceivePacketRoutedMessage ToFileReceivePacketRoutedMessage(this GenericMessage message) => message.To<FileReceivePacketRoutedMessage>();
        public static FileReceiveCompleteRoutedMessage ToFileReceiveCompleteRoutedMessage(this GenericMessage message) => message.To<FileReceiveCompleteRoutedMessage>();
        public static FileDeletedBroadcast ToFileDeletedBroadcast(this GenericMessage message) => message.To<FileDeletedBroadcast>();
        public static FileQueryAvailableFilesResponse ToFileQueryAvailableFilesResponse(this GenericMessage message) => message.To<FileQueryAvailableFilesResponse>();
    }
}
