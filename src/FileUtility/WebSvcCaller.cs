using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Xml;
namespace FileUtility
{
    /// <summary>
    /// Calls a web service method with an HTTP POST of form fields.
    /// </summary>
    public static class WebSvcCaller
    {
        /// <summary>
        /// Posts Pars to URL/MethodName as application/x-www-form-urlencoded, with keys and values
        /// URL-encoded, and returns the XML reply. A failure throws to the caller.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="MethodName"></param>
        /// <param name="Pars"></param>
        /// <returns></returns>
        public static XmlDocument QueryPostWebService(string URL, string MethodName, Hashtable Pars)
        {
            NameValueCollection values = new NameValueCollection();
            foreach (DictionaryEntry par in Pars)
            {
                values.Add(par.Key.ToString(), par.Value.ToString());
            }
            using (WebClient client = new WebClient())
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(client.UploadValues(URL + "/" + MethodName, values)));
                return doc;
            }
        }
    }
}
