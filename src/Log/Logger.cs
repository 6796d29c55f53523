/*
 * Appends timestamped lines to daily log files, one file per logger name: Error for the base
 * class, DB and Service for the subclasses. Each write reads the LogPath setting again, builds a
 * path of the form name_yyyyMMdd.log, creates the folder if needed and appends the line.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace BelleRia.Log
{
    public interface ILogger
    {
        void LogMessage(string message);
        void LogException(string message, Exception ex);
        void LogDebugTime(string message);
    }

    /// <summary>
    /// 日志：每类日志按天写入日志目录（配置 LogPath，默认为应用目录下的 Log）中自己的文件，多线程共用
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Static, so every Logger instance and subclass in the process writes one line at a time.
        /// </summary>
        private static readonly object fileLock = new object();
        private readonly string name;

        public Logger() : this("Error") { }

        protected Logger(string name)
        {
            this.name = name;
        }

        public void LogMessage(string message)
        {
            Write("[Message] " + message);
        }

        public void LogException(string message, Exception ex)
        {
            Write("[Exception] " + message + "\r\n" + ex);
        }

        public void LogDebugTime(string message)
        {
            Write("[Debug] " + message);
        }

        private void Write(string line)
        {
            string folder = ConfigurationSettings.AppSettings["LogPath"];
            if (string.IsNullOrEmpty(folder))
            {
                // AppDomainAppPath is null outside a hosted web application; the domain's base
                // directory is used instead.
                folder = Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "Log");
            }
            string file = Path.Combine(folder, name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Only IOException is swallowed, so a failed write does not reach the caller. Other
            // exceptions, such as UnauthorizedAccessException, still propagate.
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + "\r\n");
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// 数据库操作日志
    /// </summary>
    public class DBLogger : Logger
    {
        public DBLogger() : base("DB") { }
    }

    /// <summary>
    /// 服务（连接路由等）日志
    /// </summary>
    public class ServiceLogger : Logger
    {
        public ServiceLogger() : base("Service") { }
    }
}
