/*
 * Appends timestamped log entries to dated text files under a per-type folder. Public methods
 * format the text, either an exception's details or a list of messages, and hand it to a private
 * WriteLog, which picks the folder from the LogType and the month, names the file by day, and
 * appends through FilesOperation.SaveFile. Every stage swallows its own exceptions, so logging
 * never throws to the caller and a failed write is silently lost.
 */
using System;
using System.Collections.Generic;
using System.Text;



namespace BarcodeScanning.Common
{
    /// <summary>
    /// 日志类型
    /// </summary>
    public class Log
    {
        /// <summary>
        /// 日志类型
        /// </summary>
        public enum LogType
        {

            /// <summary>
            /// 系统日志
            /// </summary>
            System = 0,
            /// <summary>
            /// 错误日志
            /// </summary>
            Error = 10,
            /// <summary>
            /// Sql错误日志
            /// </summary>
            SqlError = 20
        }

        /// <summary>
        /// (单例实例)
        /// </summary>
        private static Log _instance = new Log();

        /// <summary>
        /// 单例对象
        /// </summary>
        /// <returns></returns>
        public static Log GetIns()
        {
            // Shared instance created once at type load, rooted at the application base directory.
            return _instance;
        }

        /// <summary>
        /// 单例对象
        /// </summary>
        /// <returns></returns>
        public static Log GetIns(string strLogPath)
        {
            // Builds a fresh Log on every call rather than caching, so each call with a custom
            // root yields a separate instance.
            return new Log(strLogPath);
        }


        /// <summary>
        /// 构造器
        /// </summary>
        public Log()
            : this(AppDomain.CurrentDomain.BaseDirectory)
        {
        }

        private object lockHelper = new object();
        /// <summary>
        /// Folder names are appended straight onto this value, so a root passed to the constructor
        /// must end with a backslash.
        /// </summary>
        private string LogPath = AppDomain.CurrentDomain.BaseDirectory;//默认当前路径

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="strLogPath"></param>
        public Log(string strLogPath)
        {
            this.LogPath = strLogPath;
          
        }

        /// <summary>
        /// 写日志
        /// </summary> 
        /// <param name="LogStr">日志描述</param>
        /// <param name="LogType">日志类型 System-系统 Error--错误 SqlError--Sql错误</param>
        private void WriteLog(string LogStr, LogType logType)
        {
            try
            {

                string LogFolder = LogPath;
                // For a LogType outside the three cases the entry goes straight under the root's
                // month folder, without any Log subfolder.
                switch (logType)
                {
                    case LogType.System:
                        LogFolder += @"Log\System\"; 
                        break;
                    case LogType.Error:
                        LogFolder += @"Log\Error\"; 
                        break;
                    case LogType.SqlError:
                        LogFolder += @"Log\SqlError\";
                        break;
                    default:
                        break;
                }

                // A folder per month and a file per day: an Error entry lands in
                // root\Log\Error\<yyyyMM>\<yyyy-MM-dd>.log, and later entries on the same day
                // append to that file.
                LogFolder = LogFolder + DateTime.Now.ToString("yyyyMM") + @"\";
                string LogFileName = DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                //用文件流保存操作日志信数据
                FilesOperation fileOpera = new FilesOperation();
                fileOpera.SaveFile(LogFolder, LogFileName, LogStr);
            }
            catch {  }
        }

        /// <summary>
        /// 写日志
        /// </summary> 
        /// <param name="LogStr">日志描述</param>
        /// <param name="LogType">日志类型 System-系统 Error--错误 SqlError--Sql错误</param>
        /// <param name="LogFileName">日志文件名</param>
        private void WriteLog(string LogStr, LogType logType, string LogFileName)
        {
            try
            {

                string LogFolder = LogPath;
                switch (logType)
                {
                    case LogType.System:
                        LogFolder += @"Log\System\";
                        break;
                    case LogType.Error:
                        LogFolder += @"Log\Error\";
                        break;
                    case LogType.SqlError:
                        LogFolder += @"Log\SqlError\";
                        break;
                    default:
                        break;
                }

                LogFolder = LogFolder + DateTime.Now.ToString("yyyyMM") + @"\";
                // The caller's name prefixes the date, so LogFileName Scan gives
                // Scan_<yyyy-MM-dd>.log in the same month folder.
                LogFileName = LogFileName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                //用文件流保存操作日志信数据
                FilesOperation fileOpera = new FilesOperation();
                fileOpera.SaveFile(LogFolder, LogFileName, LogStr);
            }
            catch { }
        }


        /// <summary>
        /// 记录异常消息到日志
        /// </summary>
        /// <param name="ex"></param>
        public void WriteErrorLog(Exception ex, LogType logType)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                // Millisecond is not zero-padded, so 5 ms prints as :5 after the seconds, and one
                // timestamp is reused for every line of the entry.
                string strTime = @"[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + @"] ";
                StringBuilder sbMsg = new StringBuilder();
                sbMsg.AppendLine("----------------------------------");
                // The innermost exception's message and stack come first; the outer exception's
                // message, source and stack follow, so wrapped errors show both the root cause and
                // where it surfaced.
                sbMsg.AppendFormat("{0} Error Msg：{1}", strTime, ex.GetBaseException().Message);
                sbMsg.AppendLine();
                sbMsg.AppendFormat("{0} Stack：{1}", strTime, ex.GetBaseException().StackTrace);
                sbMsg.AppendLine();

                // Records the log type in the entry text as well as in the folder choice.
                sbMsg.AppendFormat("{0} Ect：{1}", strTime, logType);
                sbMsg.AppendLine();

                sbMsg.AppendFormat("{0} {1}", strTime, ex.Message);
                sbMsg.AppendLine();
                sbMsg.AppendFormat("{0} {1}", strTime, ex.Source);
                sbMsg.AppendLine();
                sbMsg.AppendFormat("{0} {1}", strTime, ex.StackTrace);
                sbMsg.AppendLine();

                sbMsg.AppendLine("----------------------------------");


                WriteLog(sbMsg.ToString(), logType);
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// 记录运行过程消息到日志
        /// </summary>
        /// <param name="arrMsg"></param>
        public void WriteReadmeLog(System.Collections.ArrayList arrMsg, LogType logType)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                string strTime = @"[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + @"] ";
                StringBuilder sbMsg = new StringBuilder();
                sbMsg.AppendLine("----------------------------------");
                // One line per item, each prefixed with the same timestamp; a null item prints as
                // empty text after the timestamp, and a null list throws inside the try, so
                // nothing is written.
                foreach (object obj in arrMsg)
                {
                    sbMsg.AppendFormat("{0} {1}", strTime, obj);
                    sbMsg.AppendLine();
                }
                sbMsg.AppendLine("----------------------------------");
                WriteLog(sbMsg.ToString(), logType);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same block format as the two-argument overload, but writes to a file named after
        /// LogFileName instead of just the date.
        /// </summary>
        public void WriteReadmeLog(System.Collections.ArrayList arrMsg, LogType logType, string LogFileName)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                string strTime = @"[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + @"] ";
                StringBuilder sbMsg = new StringBuilder();

                sbMsg.AppendLine("----------------------------------");
                foreach (object obj in arrMsg)
                {
                    sbMsg.AppendFormat("{0} {1}", strTime, obj);
                    sbMsg.AppendLine();
                }
                sbMsg.AppendLine("----------------------------------");
                WriteLog(sbMsg.ToString(), logType, LogFileName);
            }
            catch (Exception)
            {
            }
        }



    }


   



}
