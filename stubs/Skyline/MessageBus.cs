// Stand-in for the Skyline message bus client: an in-process bus. One static routing table stands
// in for the broker; message bodies travel as JSON, as they would on the wire.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageHeader
    {
        public string MessageName { get; set; }
        public string ApiKey { get; set; }
        public string CorrelationId { get; set; }
    }

    public abstract class Message
    {
        [JsonIgnore]
        public MessageHeader Header { get; set; } = new MessageHeader();
    }

    public abstract class RequestMessage : Message { }

    public abstract class RoutedMessage : Message { }

    public abstract class BroadcastMessage : Message { }

    public abstract class ResponseMessage : Message
    {
        protected ResponseMessage(GenericMessage request, Error error = null)
        {
            Header.ApiKey = request.Header.ApiKey;
            Header.CorrelationId = request.Header.CorrelationId;
            Error = error;
        }

        [JsonIgnore]
        public Error Error { get; }
    }

    /// <summary>
    /// A message as it travels on the bus: its header, its JSON body and, for responses, an error.
    /// </summary>
    public class GenericMessage
    {
        public GenericMessage(Message message)
        {
            Header = new MessageHeader
            {
                MessageName = message.GetType().Name,
                ApiKey = message.Header.ApiKey,
                CorrelationId = message.Header.CorrelationId
            };
            Body = JsonConvert.SerializeObject(message);
            Error = (message as ResponseMessage)?.Error;
        }

        public MessageHeader Header { get; }
        public string Body { get; }
        public Error Error { get; }
        public bool HasError => Error != null;

        /// <summary>
        /// Reads the body as a message of type T, with this message's header.
        /// </summary>
        public T To<T>() where T : Message
        {
            var message = (T)FormatterServices.GetUninitializedObject(typeof(T));
            JsonConvert.PopulateObject(Body, message);
            message.Header = Header;
            return message;
        }
    }

    public class Error
    {
        public Error(string code, params object[] args)
        {
            Code = code;
            Args = args;
        }

        public string Code { get; }
        public object[] Args { get; }

        public override string ToString() => Args.Length == 0 ? Code : Code + ": " + string.Join(", ", Args);
    }

    public class SkylineException : Exception
    {
        public SkylineException(Error error) : base(error.ToString())
        {
            Error = error;
        }

        public Error Error { get; }
    }

    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public int NumberOfAmqpConsumers { get; set; }
        public Func<ITraceLogger, Auth.ApiKeyAuthHandler> CreateAuthHandler { get; set; }
    }

    /// <summary>
    /// A queue on the bus: runs the callbacks of the messages it registered, one at a time in
    /// arrival order, on its own thread.
    /// </summary>
    public class MessageSubscriber : IDisposable
    {
        internal static readonly List<MessageSubscriber> Subscribers = new List<MessageSubscriber>();
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly ITraceLogger _traceLogger;

        public MessageSubscriber(string name, ITraceLogger traceLogger)
        {
            Name = name;
            _traceLogger = traceLogger;
            lock (Subscribers)
            {
                Subscribers.Add(this);
            }
        }

        public string Name { get; }

        public void RegisterMessageNameCallback(string messageName, Action<GenericMessage> callback)
        {
            lock (Subscribers)
            {
                _callbacks[messageName] = callback;
            }
        }

        internal void Deliver(GenericMessage message)
        {
            if (_callbacks.TryGetValue(message.Header.MessageName, out var callback))
            {
                _queue.Add(() => callback(message));
            }
        }

        public void Start()
        {
            new Thread(() =>
            {
                foreach (var work in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        _traceLogger.Error(Name + ": message callback failed: " + ex);
                    }
                }
            }) { IsBackground = true, Name = Name }.Start();
        }

        public void Dispose()
        {
            lock (Subscribers)
            {
                Subscribers.Remove(this);
            }
            _queue.CompleteAdding();
        }
    }

    /// <summary>
    /// A service's connection to the bus.
    /// </summary>
    public class MessageService
    {
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> PendingRequests =
            new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        public MessageService(MessageSubscriber subscriber)
        {
            Subscriber = subscriber;
        }

        /// <summary>
        /// The instance subscriber, which receives what is routed to this instance.
        /// </summary>
        public MessageSubscriber Subscriber { get; }

        /// <summary>
        /// Publishes a message: a response goes to the request that waits for it, any other
        /// message to each subscriber that registered its name.
        /// </summary>
        public void Publish(Message message)
        {
            var generic = new GenericMessage(message);
            if (message is ResponseMessage)
            {
                if (PendingRequests.TryRemove(generic.Header.CorrelationId ?? string.Empty, out var pending))
                {
                    pending.SetResult(generic);
                }
                return;
            }
            lock (MessageSubscriber.Subscribers)
            {
                foreach (var subscriber in MessageSubscriber.Subscribers)
                {
                    subscriber.Deliver(generic);
                }
            }
        }

        /// <summary>
        /// Publishes a routed message; the flag is part of the framework's signature, and the
        /// in-process bus delivers every message alike.
        /// </summary>
        public void PublishRoutedMessage(RoutedMessage message, bool mandatory)
        {
            Publish(message);
        }

        /// <summary>
        /// Publishes a request and waits for its response; null when none came in time.
        /// </summary>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeoutMs)
        {
            message.Header.CorrelationId = Guid.NewGuid().ToString();
            var pending = new TaskCompletionSource<GenericMessage>();
            PendingRequests[message.Header.CorrelationId] = pending;
            Publish(message);
            if (pending.Task.Wait(timeoutMs))
            {
                return pending.Task.Result;
            }
            PendingRequests.TryRemove(message.Header.CorrelationId, out _);
            return null;
        }
    }
}
