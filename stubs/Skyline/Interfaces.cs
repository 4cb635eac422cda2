// Stand-in for the Skyline trace logger, which writes to the console, and for the API-key
// authentication handler of the sign-in service, which is not rebuilt.
using System;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);
        void Log(TracePoint tracePoint, string format, params object[] args);
        void Error(string message);
        void Error(Error error);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public class TraceLogger : ITraceLogger
    {
        private readonly string _name;

        public TraceLogger(string name)
        {
            _name = name;
        }

        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name);
        }

        public void Log(TracePoint tracePoint, string format, params object[] args)
        {
            Console.WriteLine("{0} [{1}] {2}", _name, tracePoint.Name, args.Length == 0 ? format : string.Format(format, args));
        }

        public void Error(string message)
        {
            Console.WriteLine("{0} error: {1}", _name, message);
        }

        public void Error(Error error)
        {
            Error(error.ToString());
        }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    /// <summary>
    /// Plain stand-in: the sign-in service is not part of this project, so no key is checked.
    /// </summary>
    public class ApiKeyAuthHandler
    {
        public ApiKeyAuthHandler(ITraceLogger traceLogger)
        {
        }
    }
}
