using System.Diagnostics;
using System.IO;
namespace FileUtility
{
    /// <summary>
    /// Shows transfer progress through the notifier ProgressApp.exe beside the service.
    /// </summary>
    public static class ProcessSTA
    {
        public static string ServicePath;//这是当前执行文件的实际路径
        /// <summary>
        /// Starts ProgressApp.exe with the rate, the message and the file name as its three
        /// arguments, and does not wait for it.
        /// </summary>
        /// <param name="rate"></param>
        /// <param name="message"></param>
        /// <param name="fileName"></param>
        public static void ProStartApp(float rate, string message, string fileName)
        {
            try
            {
                Process.Start(Path.Combine(ServicePath, "ProgressApp.exe"), "\"" + rate + "\" \"" + message + "\" \"" + fileName + "\"");
            }
            catch
            {
                // A notifier that can't be started does not stop the transfer.
            }
        }
    }
}
