/*
 * Thin wrappers that pass each call, arguments unchanged, straight to System.IO.File, plus the
 * message-type enum for log calls. The caller owns and must dispose the FileStreams that are
 * returned.
 */
using System.IO;
using System.Text;

namespace AutoMate.Utilities.v11
{
    /// <summary>File helpers over System.IO.File.</summary>
    public static class FileUtilities
    {
        public static string ReadAllText(string path) => File.ReadAllText(path);

        public static string ReadAllText(string path, Encoding encoding) => File.ReadAllText(path, encoding);

        public static FileStream OpenRead(string path) => File.OpenRead(path);

        public static FileStream Open(string path, FileMode mode) => File.Open(path, mode);

        public static FileStream Create(string path) => File.Create(path);

        public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
    }

    /// <summary>Message type of log calls.</summary>
    public enum AutoMateLogMsgType
    {
        /// <summary>
        /// Information is 0 and the others follow in declaration order, so any stored or cast
        /// numeric value depends on this order.
        /// </summary>
        Information = 0,
        Warning,
        Error,
        Critical,
        Start,
        Success,
        Outline
    }
}
