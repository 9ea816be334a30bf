using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
namespace FileUtility
{
    /// <summary>
    /// Reads the after-download handlers from FileServices.xml. They are the children of the
    /// UpDownServices element whose Value is "AutoRun", each with a value "assembly;type".
    /// </summary>
    public static class ReflectorDll
    {
        public static string ServicePath;//这是当前执行文件的实际路径
        /// <summary>
        /// 取得下载后要执行的模型，没有时返回null
        /// </summary>
        /// <returns></returns>
        public static string[] GetAutoRuns()
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(Path.Combine(ServicePath, "FileServices.xml"));
            List<string> autoRuns = new List<string>();
            foreach (XmlElement element in xmlDocument.SelectNodes("UpDownServices/*[@Value='AutoRun']/*"))
            {
                autoRuns.Add(element.GetAttribute("value"));
            }
            return autoRuns.Count == 0 ? null : autoRuns.ToArray();
        }
        /// <summary>
        /// 按整个分隔串拆分字符串
        /// </summary>
        /// <param name="strContent"></param>
        /// <param name="strSplit"></param>
        /// <returns></returns>
        public static string[] SplitString(string strContent, string strSplit)
        {
            return strContent.Split(new string[] { strSplit }, StringSplitOptions.None);
        }
    }
}
