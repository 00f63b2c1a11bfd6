using System;
using System.IO;

using Custom.GarraTo.Enums;

namespace Custom.GarraTo.Log
{
    public static class AppLog
    {
        /// <summary>
        /// Gets or sets the logging level.
        /// </summary>
        /// <value>
        /// The logging level.
        /// </value>
        public static LogLevelEnum LogLevel { get; set; } = LogLevelEnum.None;
        /// <summary>
        /// Gets or sets the log path.
        /// </summary>
        /// <value>
        /// The log path.
        /// </value>
        public static String LogPath { get; set; }

        /// <summary>
        /// Runs once, before first use, so LogPath has a default even if no caller sets it.
        /// </summary>
        static AppLog()
        {
            // The file name is joined with a forward slash, which Windows paths also accept.
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/GarraTo.txt";
        }
        /// <summary>
        /// Logs the message on file.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogMessageOnFile(String message)
        {
            DirectoryInfo info = null;

            // With the default level None, nothing is stamped or written, so logging stays off
            // until LogLevel is set.
            if (LogLevel != LogLevelEnum.None)
            {
                message = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] : " + message;            
            }
            
            if (LogLevel != LogLevelEnum.None)
            {
                try
                {
                    if (info == null)
                    {
                        info = new DirectoryInfo(LogPath);
                    }

                    // LogPath itself is created as a folder, while the text is written to LogPath
                    // plus ".log" beside it.
                    if (!info.Exists)
                    {
                        info.Create();
                    }                    

                    using (StreamWriter writer = new StreamWriter(LogPath + ".log", true))
                    {
                        writer.WriteLine(message);
                        writer.Close();
                    }
                }
                catch (IOException)
                {
                    //ignore io exception if any
                }
                catch (Exception)
                {
                    //ignore generic if any error;
                }
            }
        }

        /// <summary>
        /// Logs the message on file.
        /// </summary>
        /// <param name="exc">The exc.</param>
        public static void LogMessageOnFile(Exception exc)
        {
            // Passing a null exception throws here, outside the try block in the overload it
            // calls.
            LogMessageOnFile("EXCEPTION : " + exc.ToString());
        }
    }
}
