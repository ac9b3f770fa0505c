/*
 * Appends timestamped lines to a daily text file in a log folder beside the assembly. Debug, Info
 * and Error each name the calling method and pass level 1, 2 or 3 to Write. The LogLevel app
 * setting filters them: 0 turns logging off, and otherwise only levels at or above the setting are
 * written. For example, LogLevel 2 keeps Info and Error but drops Debug. Every exception raised
 * while writing is swallowed, so logging never stops the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Reflection;

namespace PolicyRegister
{
    /// <summary>
    /// ログ機能
    /// </summary>
    public class Log
    {
        // アプリケーションログディレクトリ
        private static readonly string LogDirectory
            = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log");

        // ログレベル
        private static readonly int LogLevel
            = int.Parse(ConfigurationManager.AppSettings["LogLevel"] ?? "0");

        /// <summary>
        /// [1]デバッグログ出力
        /// </summary>
        /// <param name="message">出力するメッセージ</param>
        public static void Debug(string message)
        {
            // Frame 1 is the method that called Debug, so a call from Config.Load is logged as
            // Config.Load(). The stack walk runs even when the level filter then drops the line.
            var stackFrame = new StackFrame(1);
            string className = stackFrame.GetMethod().DeclaringType.Name;
            string functionName = stackFrame.GetMethod().Name + "()";
            Write(1, "D", className + "." + functionName, message);
        }

        /// <summary>
        /// [2]情報ログ出力
        /// </summary>
        /// <param name="message">出力するメッセージ</param>
        public static void Info(string message)
        {
            var stackFrame = new StackFrame(1);
            string className = stackFrame.GetMethod().DeclaringType.Name;
            string functionName = stackFrame.GetMethod().Name + "()";
            Write(2, "I", className + "." + functionName, message);
        }

        /// <summary>
        /// [3]エラーログ出力
        /// </summary>
        /// <param name="message">出力するメッセージ</param>
        public static void Error(string message)
        {
            // Same caller lookup as Debug, tagged E at level 3.
            var stackFrame = new StackFrame(1);
            string className = stackFrame.GetMethod().DeclaringType.Name;
            string functionName = stackFrame.GetMethod().Name + "()";
            Write(3, "E", className + "." + functionName, message);
        }

        /// <summary>
        /// アプリケーションログ（テキストファイル）出力
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="type">ログ文字列</param>
        /// <param name="functionName">出力を行った関数</param>
        /// <param name="text">メッセージ</param>
        private static void Write(int level, string type, string functionName, string text)
        {
            // Covers directory creation and the file append too, so a missing or locked log folder
            // never reaches the caller.
            try
            {
                // ログレベルが0、または出力レベルが設定ログレベル未満であれば処理しない
                if (LogLevel == 0 || LogLevel > level) return;

                // ログ出力ディレクトリを確認
                if (!Directory.Exists(Log.LogDirectory))
                {
                    // Created on the first write that passes the level filter.
                    Directory.CreateDirectory(Log.LogDirectory);
                }

                string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
                // yyyyMMdd_result.log gives one file per local day. Later runs on the same day
                // append to it.
                string fileName = DateTime.Now.ToString("yyyyMMdd") + "_result.log";
                // Line layout is timestamp, type letter, Class.Method() and message, ended with
                // CRLF.
                string lineText = now + " " + type + " " + functionName + " " + text + "\r\n";
                // On this framework UTF-8 adds a BOM when it creates the file.
                File.AppendAllText(Log.LogDirectory + @"\" + fileName, lineText, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                // 握りつぶし
            }
        }
    }
}
