/*
 * Configures a single log4net logger when the class is first used. The logger appends to
 * OutlookAddIn.log in the roaming application-data folder. MinimalLock opens the file only for
 * each write, so other processes can use the file between writes.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace CMSOfficeBridgeLibrary
{
    public static class AddInLogger
    {
        public static readonly ILog Logger = CreateLogger();

        private static ILog CreateLogger()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            var appender = new FileAppender
            {
                File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalravel", "OutlookAddIn.log"),
                AppendToFile = true,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock()
            };
            // The appender's settings take effect only after ActivateOptions, so it must run
            // before the appender is attached.
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(AddInLogger).Assembly), appender);
            return LogManager.GetLogger(typeof(AddInLogger));
        }
    }
}
