/*
 * Maps the plugin's LogLevels setting to the log4net Level that is applied to the root logger.
 */
using log4net.Core;



namespace ELROTOR.KD.MeasureDataTransfer
{
    public enum LogLevels
    {
        Debug,
        Info,
        Error
    }

    public static class LogLevelInfo
    {
        public static Level GetLogLevel(LogLevels level)
        {
            switch (level)
            {
                case LogLevels.Info:
                    return log4net.Core.Level.Info;
                case LogLevels.Error:
                    return log4net.Core.Level.Error;
                // Debug and any value outside the enum, such as a cast integer, fall through to
                // Debug.
                case LogLevels.Debug:
                default:
                    return log4net.Core.Level.Debug;
            }
        }
    }
}
