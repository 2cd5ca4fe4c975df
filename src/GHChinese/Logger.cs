/*
 * Appends timestamped, level-tagged lines to a UTF-8 log file in the per-user roaming
 * application-data folder, and can delete that file. The static constructor builds the path and
 * creates the folder once, before any member is used. LogError, LogInfo and LogWarning only add a
 * prefix and hand the text to Log. Log holds one shared lock so concurrent callers in the process
 * don't interleave their appends. Write and delete failures are swallowed, so logging never throws
 * to its callers.
 */
using System;
using System.IO;
using System.Text;

namespace GHChinese
{
    /// <summary>
    /// 调试日志记录器，用于记录版本检测和更新过程中的详细信息
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// 日志文件所在目录
        /// </summary>
        private static readonly string LogDirectory;
        
        /// <summary>
        /// 日志文件完整路径
        /// </summary>
        internal static readonly string LogFilePath;
        
        /// <summary>
        /// 线程安全锁对象
        /// </summary>
        private static readonly object LockObject = new object();
        
        /// <summary>
        /// 静态构造函数，初始化日志路径和目录
        /// </summary>
        static Logger()
        {
            // Three nested subfolders under the roaming folder. If CreateDirectory below throws,
            // the exception escapes the static constructor, and every later use of the class fails
            // with a TypeInitializationException.
            LogDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
                "Grasshopper", "Libraries", "GHChinese");
            
            // Only the file name is fixed here; the file itself is created lazily by the first
            // append.
            LogFilePath = Path.Combine(LogDirectory, "update_check.log");
            
            // 确保目录存在
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }
        }
        
        /// <summary>
        /// 记录日志信息（线程安全）
        /// </summary>
        /// <param name="message">日志消息内容</param>
        public static void Log(string message)
        {
            try
            {
                // ClearLog takes the same lock object, so a delete cannot run in the middle of an
                // append.
                lock (LockObject)
                {
                    // 添加时间戳并格式化
                    string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                    
                    // 追加到文件末尾（线程安全）
                    File.AppendAllText(LogFilePath, logEntry, Encoding.UTF8);
                }
            }
            catch
            {
                // 日志写入失败时静默忽略，避免影响主程序功能
            }
        }
        
        /// <summary>
        /// 记录错误级别的日志
        /// </summary>
        /// <param name="message">错误描述</param>
        /// <param name="ex">异常对象，可选</param>
        public static void LogError(string message, Exception ex = null)
        {
            // Only the exception's Message is kept; its type and stack trace are dropped. Example:
            // message "download" with an exception whose Message is "timeout" becomes "download -
            // 异常: timeout", then gets the ERROR prefix from the line below.
            string errorMessage = ex != null ? 
                $"{message} - 异常: {ex.Message}" : message;
            
            Log($"ERROR: {errorMessage}");
        }
        
        /// <summary>
        /// 记录信息级别的日志
        /// </summary>
        /// <param name="message">信息内容</param>
        public static void LogInfo(string message)
        {
            // Every level goes through Log, so each line shares one format: bracketed local time,
            // then the level prefix, then the text.
            Log($"INFO: {message}");
        }
        
        /// <summary>
        /// 记录警告级别的日志
        /// </summary>
        /// <param name="message">警告内容</param>
        public static void LogWarning(string message)
        {
            Log($"WARNING: {message}");
        }
        
        /// <summary>
        /// 清除日志文件
        /// </summary>
        public static void ClearLog()
        {
            try
            {
                lock (LockObject)
                {
                    // Deleting rather than truncating means the next Log call recreates the file
                    // through AppendAllText.
                    if (File.Exists(LogFilePath))
                    {
                        File.Delete(LogFilePath);
                    }
                }
            }
            catch
            {
                // 清理失败时静默忽略
            }
        }
    }
}
