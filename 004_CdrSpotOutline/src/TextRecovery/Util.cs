/*
 * Holds fixed configuration values and a small append-only text logger that writes to two files in
 * a per-product data folder. Diag builds both log paths from Config.DataRoot, creating the folder
 * on each access, and appends timestamped lines under one shared lock.
 */
using System;
using System.IO;
using System.Text;

namespace CdrSpotOutline.TextRecovery
{
    internal static class Config
    {
        public const string Product = "TextWorkbench";
        public const string WindowTitle = "文字工作台";
        public const string VirtualHost = "bridge.local";
        public const string PayloadResource = "BridgeCdr.Payload";
        public const int MinMajor = 21;
        public const string LogFileName = "panel.log";
        public const string MatchLogFileName = "match.log";
        public const bool DevTools = false;

        public const double AdoptThreshold = 0.78;
        public const double SeparationThreshold = 0.62;
        public const double SeparationLead = 0.20;
        public const double AutoReviewThreshold = 0.9;

        public const int UnitPoints = 14;
        public const int CurveShape = 3;
        public const int TextShape = 6;
        public const int GroupShape = 7;
        public const int UniformFill = 1;
        public const int PngFilter = 802;
        public static readonly int[][] Tagging = new int[][]
        {
            new[] { 0, 1 },
            new[] { 1028, 136 },
            new[] { 2052, 134 },
            new[] { 1041, 128 },
            new[] { 1042, 129 },
        };

        public const int RgbImageType = 4;
        public const int NoLanguage = 0;
        public const int DefaultCharSet = 1;

        public static readonly int[] PathShapes = new[] { 1, 2, 3, 4, 26 };

        public static string DataRoot
        {
            get { return System.IO.Path.Combine(Settings.DataDirectory, Config.Product); }
        }
    }

    internal static class Diag
    {
        /// <summary>
        /// One lock serves both log files, so a panel write and a match write also wait on each
        /// other, not just writes to the same file.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// CreateDirectory runs on every access and does nothing if the folder already exists, so
        /// each write ensures the folder is present.
        /// </summary>
        public static string Dir { get { var d = Config.DataRoot; Directory.CreateDirectory(d); return d; } }
        public static string PanelPath { get { return Path.Combine(Dir, Config.LogFileName); } }
        public static string MatchPath { get { return Path.Combine(Dir, Config.MatchLogFileName); } }

        public static void Log(string message) { Write(PanelPath, message); }
        public static void Match(string message) { Write(MatchPath, message); }

        static void Write(string path, string message)
        {
            // Only IOException and UnauthorizedAccessException are caught, so a failed write drops
            // that line silently; any other exception still reaches the caller.
            try
            {
                lock (Gate)
                {
                    // Each entry is a local timestamp to the millisecond, two spaces, then the
                    // message; a message containing line breaks spans several lines.
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
