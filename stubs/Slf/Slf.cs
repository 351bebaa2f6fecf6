// Stand-in for the Simple Logging Facade (Slf) and its NLog facade (SLF.NLogFacade), which no
// package registry serves. Only the members this program calls; every message goes on to NLog.
using System;

namespace Slf
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
    }

    public static class LoggerService
    {
        public static Resolvers.SimpleFactoryResolver FactoryResolver { get; set; }

        /// <summary>
        /// Before a resolver is set, loggers still write to NLog, so static loggers taken early
        /// are never null.
        /// </summary>
        public static ILogger GetLogger(string name = "Logger.Name")
        {
            var resolver = FactoryResolver ?? new Resolvers.SimpleFactoryResolver(new SLF.NLogFacade.NLogLoggerFactory());
            return resolver.GetLogger(name);
        }
    }
}

namespace Slf.Resolvers
{
    public class SimpleFactoryResolver
    {
        private readonly SLF.NLogFacade.NLogLoggerFactory factory;

        public SimpleFactoryResolver(SLF.NLogFacade.NLogLoggerFactory factory)
        {
            this.factory = factory;
        }

        internal ILogger GetLogger(string name)
        {
            return factory.GetLogger(name);
        }
    }
}

namespace SLF.NLogFacade
{
    public class NLogLoggerFactory
    {
        internal Slf.ILogger GetLogger(string name)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(name));
        }
    }

    internal class NLogLogger : Slf.ILogger
    {
        private readonly NLog.Logger logger;

        public NLogLogger(NLog.Logger logger)
        {
            this.logger = logger;
        }

        public void Debug(string format, params object[] args) { write(NLog.LogLevel.Debug, null, format, args); }
        public void Info(string format, params object[] args) { write(NLog.LogLevel.Info, null, format, args); }
        public void Warn(string format, params object[] args) { write(NLog.LogLevel.Warn, null, format, args); }
        public void Error(string format, params object[] args) { write(NLog.LogLevel.Error, null, format, args); }
        public void Error(Exception exception, string format, params object[] args) { write(NLog.LogLevel.Error, exception, format, args); }

        private void write(NLog.LogLevel level, Exception exception, string format, object[] args)
        {
            // A message without arguments is logged as it stands, braces included.
            if (args == null || args.Length == 0)
                logger.Log(level, exception, "{0}", format);
            else
                logger.Log(level, exception, format, args);
        }
    }
}
