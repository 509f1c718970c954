// Stand-in for SOLRAZO.Platform.Logging, the maker's logging library, which no registry serves.
// Only what the project calls: Logger.Instance with Debug, Info, Warn, Error and Fatal. It hands on to
// log4net and writes to <program name>.log in the program's folder.
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;
using System.IO;
using System.Reflection;

namespace SOLRAZO.Platform.Logging
{
    public class Logger
    {
        private static readonly Lazy<Logger> _instance = new Lazy<Logger>(() => new Logger());

        private readonly ILog _log;

        public static Logger Instance
        {
            get { return _instance.Value; }
        }

        private Logger()
        {
            string name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log"),
                AppendToFile = true,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), appender);
            _log = LogManager.GetLogger(Assembly.GetExecutingAssembly(), name);
        }

        public void Debug(string message)
        {
            _log.Debug(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Info(string message, string caller)
        {
            _log.Info("[" + caller + "] " + message);
        }

        public void Warn(string message)
        {
            _log.Warn(message);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }

        public void Error(string message, string caller)
        {
            _log.Error("[" + caller + "] " + message);
        }

        public void Fatal(string message)
        {
            _log.Fatal(message);
        }
    }
}
