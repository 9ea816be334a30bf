/*
 * Runs as a Windows service whose worker thread polls a FileInfo table, sleeping three seconds
 * between passes, and moves files in both directions. The constructor reads FileServices.xml
 * beside the loaded module for a database path and a web service URL, and those two values are
 * handed to the FileUtility helpers before database or web calls. Each pass resumes pending
 * downloads into DownLoaderStorage with HTTP range requests, uploads pending files to the web
 * service in 1024-byte Base64 chunks from the length the server reports, and deletes local copies
 * of finished uploads. Mergeing marks a row as taken and IfTransferd marks it done, and after a
 * download the configured AfterTansfer hooks run by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
namespace ClientService
{
    public class ClientService : ServiceBase
    {
        /// <summary>
        /// Bytes per read in DownFile and per chunk in GoOnUpFile, so each UploadFile call carries
        /// at most 1024 bytes, or 1368 Base64 characters.
        /// </summary>
        private const int DefaultOffset = 1024;//默认偏移量
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// components stays null in this class, so disposing only does the base work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name set here is the same one ProjectInstaller registers and starts.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "CyrotoTransferClientService";
        }

        /// <summary>
        /// Folder of the loaded module, with no trailing separator. The config file,
        /// DownLoaderStorage and the hook assemblies are all found relative to it.
        /// </summary>
        private string ServicePath;//这是当前执行文件的实际路径
        private Thread ServiceThread;//服务线程
        /// <summary>
        /// Set from the SQLString config entry. It stays null if the file is missing or unreadable
        /// or has no such entry, and null is then what the helpers receive.
        /// </summary>
        private string SqlconnectionString;//访问sql或者access数据库的字串
        /// <summary>
        /// Endpoint for both web methods used here, Uploadlen and UploadFile. It stays null under
        /// the same conditions as the connection string.
        /// </summary>
        private string WebServiceUrl;//访问webservice的Url
        public ClientService()
        {
            // Takes the full path of the first loaded module and cuts it at the last separator, so
            // a module at C:\Svc\Client.exe gives C:\Svc.
            ServicePath = this.GetType().Assembly.GetLoadedModules()[0].FullyQualifiedName;
            ServicePath = ServicePath.Substring(0, ServicePath.LastIndexOf(Path.DirectorySeparatorChar));
            // The config is read only here, once per process and before OnStart, so later edits to
            // FileServices.xml take effect only after a restart.
            InitializeComponent();
            //得到读取配置文件的对象
            InitalContextInfo();
        }
        protected override void OnStart(string[] args)
        {
            // The polling runs on its own thread so OnStart returns to the service control manager
            // at once. StartMonitor loops until the thread is aborted.
            ServiceThread = new Thread(new ThreadStart(StartMonitor));
            ServiceThread.Start();
        }
        protected override void OnStop()
        {
            try
            {
                // Any exception from ending the worker is swallowed, and base.OnStop runs on both
                // paths.
                ServiceThread.Abort();
                base.OnStop();
            }
            catch
            {
                base.OnStop();
            }
        }
        #region 加载配置文件内容
        /// <summary>
        /// 加载配置文件
        /// </summary>
        private void InitalContextInfo()
        {
            XmlDocument xmlDocument;
            // Every failure, from a missing file to malformed XML, is swallowed and leaves unset
            // any setting not yet read, and the service still constructs.
            try
            {
                xmlDocument = new XmlDocument();
                xmlDocument.Load(Path.Combine(ServicePath, "FileServices.xml"));
                XmlNodeList nodeList, childNodeList;
                XmlElement element, childElement;
                string strGet, childKey;//获取的值
                // Only element children of the UpDownServices root are scanned, and only those
                // whose Value attribute is ClientConfig are read. Inside them, each child's key
                // attribute picks the setting and its value attribute supplies it. Other keys are
                // ignored.
                nodeList = xmlDocument.SelectNodes("UpDownServices/*");
                foreach (XmlNode xmlNode in nodeList)
                {
                    // Only element children are selected, so a comment or text node is passed over.
                    element = (XmlElement)xmlNode;
                    strGet = element.GetAttribute("Value");
                    if (strGet == "ClientConfig")
                    {
                        childNodeList = element.SelectNodes("*");
                        foreach (XmlNode itemChildNode in childNodeList)
                        {
                            childElement = (XmlElement)itemChildNode;
                            childKey = childElement.GetAttribute("key");
                            // If a key appears more than once, the last one read wins.
                            if (childKey == "SQLString")
                            {
                                // The value is taken relative to ServicePath, so db\files.mdb with
                                // ServicePath C:\Svc gives Data Source=C:\Svc\db\files.mdb. A
                                // rooted value is used as it stands, because Path.Combine then
                                // drops ServicePath.
                                SqlconnectionString = @"Data Source=" + Path.Combine(ServicePath, childElement.GetAttribute("value"));
                            }
                            if (childKey == "WebServiceUrl")
                            {
                                WebServiceUrl = childElement.GetAttribute("value");
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #endregion
        #region 加载默认值

        /// <summary>
        /// Points the FileUtility helpers at this service's folder and database. It then returns to
        /// pending every upload left marked as taken but not transferred, such as one interrupted
        /// when the process last stopped, so the upload stage selects it again. Errors are
        /// swallowed.
        /// </summary>
        private void InitalOriginalData()
        {
            try
            {
                FileUtility.ProcessSTA.ServicePath = ServicePath;
                FileUtility.DataBaseService.connectionString = SqlconnectionString;
                string effectRow = "Update FileInfo set Mergeing=0 where Mergeing=1 and IfTransferd=0 and TransferType='Up'";
                FileUtility.DataBaseService.ExecuteSql(effectRow);
            }
            catch
            {
            }
        }

        #endregion
        /// <summary>
        /// 程序的具体内容
        /// 算法：首先找到要下载的文件
        /// 其次从数据库中找到上传的没有完成的文件进行处理
        /// 最后找到上传完成的文件，删除
        /// 
        /// </summary>
        private void StartMonitor()
        {
            int SleepTime = 1000 * 3;//暂停3秒
            try
            {
                // Runs once before the loop, and a failure still lets polling start.
                InitalOriginalData();
            }
            catch
            {
            }
            // Each pass has three stages, download, upload and cleanup, each in its own try, so a
            // failure in one still lets the others run in the same pass.
            while (true)
            {
                #region 下面做程序的具体处理
                try
                {
                    #region 下载
                    // Set again before each stage, as every method here does, so the helper uses
                    // this service's database.
                    FileUtility.DataBaseService.connectionString = SqlconnectionString;
                    // Pending downloads are those neither transferred nor taken. A null result
                    // skips the stage for this pass.
                    DataSet SqldataSet = FileUtility.DataBaseService.Query("select * from FileInfo where IfTransferd=0 and Mergeing=0 and TransferType='Down'");
                    if (SqldataSet != null)
                    {
                        foreach (DataRow row in SqldataSet.Tables[0].Rows)
                        {
                            DateTime fileBegindownCreate = DateTime.Now;
                            string Guid = row["Id"].ToString();
                            string FileName = row["FileName"].ToString();
                            // A FileSize or Totaloffset that does not parse throws, and the
                            // stage's catch then drops the remaining rows until the next pass.
                            long FileSize = long.Parse(row["FileSize"].ToString());
                            int Totaloffset = int.Parse(row["Totaloffset"].ToString());

                            // Created on demand, so a deleted storage folder is rebuilt at the
                            // next row.
                            if (!System.IO.Directory.Exists(Path.Combine(ServicePath, "DownLoaderStorage")))
                            {
                                System.IO.Directory.CreateDirectory(Path.Combine(ServicePath, "DownLoaderStorage"));
                            }
                            string strPath = Path.Combine(ServicePath, "DownLoaderStorage", FileName);
                            string filepathurl = row["FilePath"].ToString();
                            string requestUser = row["RuquestUser"].ToString();
                            // When there is no local copy under FileName yet, DownFile is called
                            // with the row's URL. An empty FilePath skips the row, which stays
                            // pending.
                            if (!File.Exists(strPath))
                            {
                                try
                                {
                                    if (string.IsNullOrEmpty(filepathurl))
                                        continue;
                                    DownFile(filepathurl);
                                }
                                catch
                                {
                                    // The next pass tries this row again.
                                }
                            }
                            else
                            {
                                FileInfo file = new FileInfo(strPath);
                                // The download counts as complete once the local file holds at
                                // least FileSize bytes, for example FileSize 5000 with a 5000-byte
                                // file.
                                if (FileSize <= file.Length)
                                {
                                    // Setting Mergeing=1 takes the row out of the pending download
                                    // query. DoDataBaseBO then sets IfTransferd=1 and runs the
                                    // AfterTansfer hooks with false as the direction.
                                    FileUtility.DataBaseService.ExecuteSql(" update FileInfo set Mergeing=1 where id='" + EscapeSqlValue(Guid) + "'");
                                    DoDataBaseBO(strPath, Guid, false, requestUser);

                                    #region 计算时间
                                    DateTime fileBegindownEnd = DateTime.Now;
                                    // The span starts when this row began to be handled in this
                                    // pass. Zero parts are left out, so 1 hour, 0 minutes and 5
                                    // seconds gives 1小时5秒, and a span under one second gives an
                                    // empty string.
                                    TimeSpan TS = fileBegindownEnd - fileBegindownCreate;
                                    int day = TS.Days;
                                    int h = TS.Hours;
                                    int m = TS.Minutes;
                                    int s = TS.Seconds;
                                    string dsp = "";
                                    if (day > 0)
                                    {
                                        dsp += day + "天";
                                    }
                                    if (h > 0)
                                    {
                                        dsp += h + "小时";
                                    }
                                    if (m > 0)
                                    {
                                        dsp += m + "分钟";
                                    }
                                    if (s > 0)
                                    {
                                        dsp += s + "秒";
                                    }
                                    #endregion
                                    // A first argument of 1 is the full mark on the same 0-to-1
                                    // scale as the rates DownFile reports.
                                    FileUtility.ProcessSTA.ProStartApp(1, "全部下载完成:\r\n共用时：" + dsp, FileName);
                                }
                                else
                                {
                                    // The local copy is short of FileSize, so DownFile resumes it
                                    // from its current length. An empty FilePath skips the row.
                                    try
                                    {
                                        if (string.IsNullOrEmpty(filepathurl))
                                            continue;
                                        DownFile(filepathurl);
                                    }
                                    catch
                                    {
                                        // The next pass tries this row again.
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }
                catch
                {
                    // The loop goes on, and the next pass tries again.
                }
                //上传
                try
                {
                    FileUtility.DataBaseService.connectionString = SqlconnectionString;
                    // Pending uploads. For each one, the server is asked through Uploadlen how
                    // many bytes it already holds under that file name, and the upload resumes
                    // there.
                    DataSet SqldataSet = FileUtility.DataBaseService.Query("select * from FileInfo where IfTransferd=0 and Mergeing=0 and TransferType='Up'");

                    foreach (DataRow row in SqldataSet.Tables[0].Rows)
                    {
                        string Guid = row["Id"].ToString();
                        string FilePath = row["FilePath"].ToString();
                        string FileName = row["FileName"].ToString();
                        long startoffset = 0;
                        Hashtable paramHash = new Hashtable();
                        paramHash["FileName"] = FileName;
                        System.Xml.XmlDocument resultDoc = FileUtility.WebSvcCaller.QueryPostWebService(WebServiceUrl, "Uploadlen", paramHash);
                        // A reply that is not a whole number leaves startoffset at 0, so the
                        // upload restarts from the first byte.
                        long.TryParse(resultDoc.DocumentElement.InnerText, out startoffset);
                        long FileSize = long.Parse(row["FileSize"].ToString());
                        // GoOnUpFile only forwards FileSize. The length it uploads against is read
                        // from the file on disk.
                        GoOnUpFile(FilePath, (int)FileSize, Guid, startoffset);
                    }
                }
                catch
                {
                    // The loop goes on, and the next pass tries again.
                }
                try
                {
                    FileUtility.DataBaseService.connectionString = SqlconnectionString;

                    // Rows both transferred and taken are finished uploads, because GoOnUpFile
                    // leaves Mergeing at 1 on success. A failed delete is ignored, and since the
                    // row still matches, the delete is tried again on every pass.
                    DataSet SqldataSet = FileUtility.DataBaseService.Query("select * from FileInfo where IfTransferd=1 and Mergeing=1 and TransferType='Up'");
                    foreach (DataRow row in SqldataSet.Tables[0].Rows)
                    {
                        string FilePath = row["FilePath"].ToString();
                        try
                        {
                            File.Delete(FilePath);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {
                }
                #endregion

                // The three seconds count from the end of one pass, so a long transfer delays the
                // next poll and passes never overlap.
                Thread.Sleep(SleepTime);
            }

        }
        #region 文件分离功能
        /// <summary>
        /// 下载文件(支持续传)
        /// </summary>
        /// <param name="StrFileName"></param>
        /// <param name="StrUrl"></param>
        public virtual void DownFile(string StrFileName, string StrUrl)
        {
            // Appends to StrFileName from StrUrl, resuming after the bytes already on disk. An
            // existing file is opened at its end and the request asks only for the rest, while a
            // missing file is created empty.
            long iBeginBytes = 0;
            FileStream fsWrite;
            DateTime fileBegdownCreate = DateTime.Now; //始未时间
            if (File.Exists(StrFileName))
            {
                fsWrite = new FileStream(StrFileName, FileMode.Open, FileAccess.ReadWrite);
                iBeginBytes = fsWrite.Length;//已下载字节数，即文件长度
                // A stream just opened sits at position 0, so seeking Length from Current lands at
                // the end, where new bytes are appended.
                fsWrite.Seek(iBeginBytes, SeekOrigin.Current);   //判断已下载的字节后开始下载
            }
            else
            {
                fsWrite = new System.IO.FileStream(StrFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            }
            // Bytes already on disk before this call. The value is kept fixed so that rate and
            // speed can tell the old bytes from the new ones.
            long iStartBytes = iBeginBytes;
            WebResponse wp = null;
            try
            {
                System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(StrUrl);
                // Sends a Range header from that offset to the end, so 40960 asks for bytes 40960
                // onward. A new file sends no Range and gets the whole body.
                if (iBeginBytes > 0)
                    webReq.AddRange(iBeginBytes);                             //从已接受文件后继续下载
                System.IO.Stream sreader = webReq.GetResponse().GetResponseStream();

                wp = webReq.GetResponse();
                // ContentLength covers only this response's body, so on a resumed request it is
                // the remaining bytes, not the file size.
                float contentLength = wp.ContentLength;
                // This first call passes the body length in bytes rather than a 0-to-1 fraction.
                FileUtility.ProcessSTA.ProStartApp(contentLength, "开始下载", StrFileName);
                byte[] btArray = new byte[DefaultOffset];                                   //1K缓存
                int intSize = 0;
                while ((intSize = sreader.Read(btArray, 0, btArray.Length)) > 0)        //如果未到文件结尾,继续下载
                {
                    fsWrite.Write(btArray, 0, intSize);                                   //写入文件
                    iBeginBytes += intSize;
                    // Fraction between 0 and 1 for ProStartApp, over the bytes already on disk plus
                    // this body. For example, 512000 / 1024000 gives 0.5.
                    float rate = iBeginBytes / (iStartBytes + contentLength);//计算百分比
                    System.DateTime fileBegdownEnd = DateTime.Now;//结束时间
                    System.TimeSpan TS = fileBegdownEnd - fileBegdownCreate;//计算时间
                    double seconds = TS.TotalSeconds;
                    if (seconds > 0)
                    {
                        // Only bytes received in this call count, over the time since the call
                        // began, converted to KB per second. For example, 204800 bytes in 4
                        // seconds gives 50.
                        double speed = (iBeginBytes - iStartBytes) / seconds;//速度
                        speed = speed / 1024;

                        FileUtility.ProcessSTA.ProStartApp(rate, "正在下载:\r\n当前传输速度:" + speed.ToString(".##") + "K/秒", StrFileName);
                    }
                }
                // The success path closes the file first, then the response stream and the
                // response.
                fsWrite.Close();
                fsWrite.Dispose();
                sreader.Close();
                sreader.Dispose();
                wp.Close();
            }
            catch
            {
                // On any failure the partial file is closed and kept, so the next pass resumes
                // from its length. The response is closed too, so its connection is freed.
                fsWrite.Close();
                fsWrite.Dispose();
                if (wp != null)
                    wp.Close();
            }
        }
        /// <summary>
        /// 自动保存到根目录的方法重载
        /// </summary>
        /// <param name="StrUrl">文件url</param>
        public virtual void DownFile(string StrUrl)
        {
            // Creates DownLoaderStorage if needed and names the local file after the text
            // following the URL's last slash. A URL ending in /files/report.zip is saved as
            // DownLoaderStorage\report.zip, the path StartMonitor checks when the row's FileName
            // is report.zip.
            if (!System.IO.Directory.Exists(Path.Combine(ServicePath, "DownLoaderStorage")))
            {
                System.IO.Directory.CreateDirectory(Path.Combine(ServicePath, "DownLoaderStorage"));
            }
            // Both paths are made absolute and normalized first, so the prefix check compares
            // resolved forms.
            string storagePath = Path.GetFullPath(Path.Combine(ServicePath, "DownLoaderStorage"));
            string StrFileName = Path.GetFullPath(Path.Combine(storagePath, StrUrl.Substring(StrUrl.LastIndexOf(@"/") + 1)));
            // Names that resolve outside the storage folder, such as ".." segments or rooted
            // paths, are skipped. The trailing separator stops a sibling like "DownLoaderStorage2"
            // from matching the prefix.
            if (!StrFileName.StartsWith(storagePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;

            DownFile(StrFileName, StrUrl);
        }
        /// <summary>
        /// 再进行文件分离
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="FileSize"></param>
        /// <param name="Fileid"></param>
        /// <param name="startoffset"></param>
        private void GoOnUpFile(string FilePath, int FileSize, string Fileid, long startoffset)
        {
            #region 分离耗时计算
            // Start time for the total shown when the upload finishes. fileName is what both web
            // methods receive to identify the upload.
            DateTime fileBegindownCreate = DateTime.Now;
            string fileName = Path.GetFileName(FilePath);
            #endregion
            string strsql;

            try
            {
                #region 分离成多个文件
                // Marks the row taken and sets Totaloffset to the server's length. ProDataBaseInfo
                // then adds each accepted chunk, so Totaloffset follows the bytes the server has
                // accepted.
                strsql = "Update FileInfo set Mergeing=1,Totaloffset=" + startoffset + " where id='" + EscapeSqlValue(Fileid) + "'";
                FileUtility.DataBaseService.connectionString = SqlconnectionString;
                FileUtility.DataBaseService.ExecuteSql(strsql);
                bool accepted = false;
                FileInfo FileDetails = new FileInfo(FilePath);
                // Length throws if the file is gone, and the outermost catch then puts the row
                // back to pending.
                long fileLength = FileDetails.Length;
                try
                {
                    //以只读方式打开文件
                    System.IO.FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                    //从偏移量开始定位
                    fs.Seek(startoffset, SeekOrigin.Current);
                    // One chunk per iteration, and the last one may be short.
                    byte[] ByteArray = new byte[DefaultOffset];
                    int ReadByte = 0;

                    //循环读取文件内容
                    try
                    {
                        FileUtility.ProcessSTA.ProStartApp(fileLength, "开始上传", fileName);

                        while ((ReadByte = fs.Read(ByteArray, 0, ByteArray.Length)) > 0)
                        {
                            System.DateTime begin = DateTime.Now;
                            #region 调用webservice

                            // Copies only the bytes read, so a short last chunk of 300 out of 1024
                            // goes out as 300 bytes, or 400 Base64 characters.
                            MemoryStream mo = new MemoryStream();
                            mo.Write(ByteArray, 0, ReadByte);
                            byte[] outBytes = mo.ToArray();
                            string encode = System.Convert.ToBase64String(outBytes);
                            Hashtable paramHash = new Hashtable();
                            paramHash["Postdata"] = encode;       
                            paramHash["fileName"] = fileName;
                            // The reply's text is parsed as true or false, and anything that is
                            // not a boolean counts as a rejection.
                            System.Xml.XmlDocument resultDoc = FileUtility.WebSvcCaller.QueryPostWebService(WebServiceUrl, "UploadFile", paramHash);
                            bool.TryParse(resultDoc.DocumentElement.InnerText, out accepted);
                            #endregion

                            if (accepted)
                            {
                                ProDataBaseInfo(ReadByte, Fileid);
                                // Fraction of the file read so far. After 3 chunks of a 4096-byte
                                // file, 3072 / 4096 gives 0.75.
                                float rate = (float)fs.Position / fs.Length;
                                #region 计算速度
                                System.DateTime end = DateTime.Now;
                                System.TimeSpan TS = end - begin;
                                double seconds = TS.TotalSeconds;
                                if (seconds > 0)
                                {
                                    // KB per second over this one round trip, computed from the
                                    // full buffer size.
                                    double speed = ByteArray.Length / seconds;
                                    speed = speed / 1024;
                                    FileUtility.ProcessSTA.ProStartApp(rate, "正在上传:\r\n当前传输速度:" + speed.ToString(".##") + "K/秒", fileName);
                                }
                                mo.Close();
                                mo.Dispose();
                                #endregion
                            }
                            else
                            {
                                // The server rejected the chunk, so its current length is fetched
                                // again and a nested call resumes from that offset, and finishes the
                                // upload in place of this call.
                                long Uploadlen = 0;
                                paramHash = new Hashtable();
                                paramHash["FileName"] = fileName;
                                resultDoc = FileUtility.WebSvcCaller.QueryPostWebService(WebServiceUrl, "Uploadlen", paramHash);                               
                                long.TryParse(resultDoc.DocumentElement.InnerText,out Uploadlen);
                                // This call's stream stays open until the nested call finishes,
                                // and the finally closes it as this call returns.
                                GoOnUpFile(FilePath, FileSize, Fileid, Uploadlen);
                                return;
                            }

                        }
                    }
                    catch
                    {
                        fs.Close();
                        fs.Dispose();
                        // Reports 0 with a retry notice before the exception is rethrown to the
                        // catch that resets the row.
                        FileUtility.ProcessSTA.ProStartApp(0, "上传出现异常,正在初始化后重新上传", fileName);
                        // After an exception the catch below returns the row to pending, and the
                        // next pass resumes from the length the server holds.
                        throw;
                    }
                    finally
                    {
                        fs.Close();
                        fs.Dispose();
                    }

                }
                catch
                {
                    // If the file cannot be opened or a chunk fails, Mergeing returns to 0 and the
                    // row stays untransferred, so a later pass selects it again.
                    strsql = "Update FileInfo set Mergeing=0 where id='" + EscapeSqlValue(Fileid) + "'";
                    FileUtility.DataBaseService.connectionString = SqlconnectionString;
                    FileUtility.DataBaseService.ExecuteSql(strsql);
                    return;
                }
                #endregion
                // Reached only when every chunk was accepted. DoDataBaseBO sets IfTransferd=1 and,
                // with true as the direction, runs no hooks. Mergeing stays 1, which lets the
                // cleanup stage delete the local file.
                DoDataBaseBO(FilePath, Fileid, true, "");
                #region 计算时间
                DateTime fileBegindownEnd = DateTime.Now;
                // Measures the whole upload from the top of this method and formats it as
                // StartMonitor does, leaving out zero parts.
                TimeSpan TS1 = fileBegindownEnd - fileBegindownCreate;
                int day = TS1.Days;
                int h = TS1.Hours;
                int m = TS1.Minutes;
                int s = TS1.Seconds;
                string dsp = "";
                if (day > 0)
                {
                    dsp += day + "天";
                }
                if (h > 0)
                {
                    dsp += h + "小时";
                }
                if (m > 0)
                {
                    dsp += m + "分钟";
                }
                if (s > 0)
                {
                    dsp += s + "秒";
                }
                #endregion

                FileUtility.ProcessSTA.ProStartApp(1, "全部上传完成:\r\n共用时：" + dsp, fileName);
            }
            catch
            {
                // Any other failure in this method, such as in the first update, also returns the
                // row to pending.
                strsql = "Update FileInfo set Mergeing=0 where id='" + EscapeSqlValue(Fileid) + "'";
                FileUtility.DataBaseService.connectionString = SqlconnectionString;
                FileUtility.DataBaseService.ExecuteSql(strsql);
            }
        }
        /// <summary>
        /// 更新分离记录
        /// </summary>
        /// <param name="ReadByte"></param>
        /// <param name="FileId"></param>
        private void ProDataBaseInfo(int ReadByte, string FileId)
        {
            // The addition happens in SQL on the stored value, so Totaloffset 2048 with a
            // 1024-byte chunk becomes 3072.
            string strsql = "Update FileInfo set Totaloffset=Totaloffset+" + ReadByte + " where id='" + EscapeSqlValue(FileId) + "'";
            FileUtility.DataBaseService.connectionString = SqlconnectionString;
            FileUtility.DataBaseService.ExecuteSql(strsql);
        }
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays one quoted SQL literal, for example
            // it's becomes it''s. Null comes back as null.
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 断点后下载后执行模型
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="Guid"></param>
        /// <param name="IsUpOrDown"></param>
        private void DoDataBaseBO(string strFile, string Guid,bool IsUpOrDown,string RequestUser)
        {
            // Marks the row transferred. For downloads only, it then runs each hook from
            // ReflectorDll.GetAutoRuns: it loads the hook's assembly, creates an instance of the
            // named type and calls its AfterTansfer method with the requesting user, the local
            // file path and false. Every error is swallowed, so a failing hook also skips the
            // hooks after it.
            try
            {
                #region 更新数据库
                FileUtility.DataBaseService.connectionString = SqlconnectionString;
                FileUtility.DataBaseService.ExecuteSql(" update FileInfo set IfTransferd=1 where id='" + EscapeSqlValue(Guid) + "'");
                #endregion

                #region 调用模型

                if (IsUpOrDown==false)
                {
                    FileUtility.ReflectorDll.ServicePath = ServicePath;
                    string[] arrayMethod = FileUtility.ReflectorDll.GetAutoRuns();
                    if (arrayMethod == null)
                        return;
                    for (int i = 0; i < arrayMethod.Length; i++)
                    {
                        // Each entry is split on ';' into an assembly file relative to ServicePath
                        // and a type name, such as Hooks.dll;Hooks.AfterDownload. Entries with
                        // fewer than two parts are skipped.
                        string[] arrayOne = FileUtility.ReflectorDll.SplitString(arrayMethod[i],";");
                        if (arrayOne.Length < 2)
                            continue;
                        string strAssembly = arrayOne[0].Trim();
                        string strTypeName = arrayOne[1].Trim();
                        Assembly asm = Assembly.LoadFrom(Path.Combine(ServicePath, strAssembly));
                        
                        #region 使用
                        // An unknown type name gives null here, which throws on the next line and,
                        // through the catch, ends the loop.
                        Type Ts = asm.GetType(strTypeName);
                        //创建实例
                        System.Object obj = asm.CreateInstance(Ts.FullName);
                        //创建方法info
                        System.Reflection.MethodInfo miIntro = Ts.GetMethod(@"AfterTansfer");
                        //调用方法
                        miIntro.Invoke(obj, new object[]{RequestUser,strFile,IsUpOrDown});
                        #endregion
                        
                    }
                }
                #endregion
            }
            catch
            {
            }
        }
        /// <summary>
        /// 取得文件列表的大小
        /// </summary>
        /// <param name="strFileZ"></param>
        /// <returns></returns>
        private long GetSizes(string[] strFileZ)
        {
            // Sums the lengths by opening each file in turn. A missing file throws out of the
            // method, and an empty array gives 0.
            long strSize = 0;
            foreach (string strFile in strFileZ)
            {
                System.IO.FileStream fsRead = new FileStream(strFile, FileMode.Open);
                strSize += fsRead.Length;
                fsRead.Close();
            }
            return strSize;
        }
        #endregion
    }
}
