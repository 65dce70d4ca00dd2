/*
 * Runs a self-updater for another program whose settings sit in UpdateList.xml beside the
 * executable: update base URL, Version, MainProcess name and a Files/File list with Name and Ver
 * attributes. The form's constructor starts a worker thread that runs DoUpdate. DoUpdate downloads
 * the server's UpdateList.xml into a temp folder and compares Version texts. If they differ, it
 * collects the server entries that are not in the local list, downloads them into temp, stops the
 * main program, copies the files and the new XML over the installed ones, and restarts it.
 * Progress and closing reach the form through BeginInvoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Threading;

namespace baiduDown.AutoUpdate
{
    public partial class frmUpdate : Form
    {
        public SkinSharp.SkinH_Net sn;
        public frmUpdate()
        {
            sn = new SkinSharp.SkinH_Net();
            sn.Attach();
            InitializeComponent();
            CreateHandle();//先建窗口句柄，DoUpdate才能经Invoke回到界面线程
            // The thread is not a background thread, so it keeps the process alive until DoUpdate
            // returns, while Application.Run pumps messages for the form.
            Thread th = new Thread(new ThreadStart(DoUpdate));
            th.Start();
        }
        /// <summary>
        /// 执行更新
        /// </summary>
        public void DoUpdate()
        {
            // IsNeedUpdate also returns false when the server list could not be fetched, so a
            // failed check closes the form the same way as an up-to-date version.
            if (!IsNeedUpdate())//没有新版本Dispose
            {
                DisposeFrm();
            }
            else//有新版本
            {
                // GetSerFiles reads the temp copy that IsNeedUpdate downloaded, so these calls
                // depend on running after that check. Entries have the form name|digits, for
                // example a.dll|12.
                List<string> listLocalFiles = GetLocalFiles();//获取本地文件
                List<string> listSerFiles = GetSerFiles();//获取服务器端文件
                List<string> listDownFiles = GetDownFiles(listLocalFiles, listSerFiles);//对比，筛选需要下载的文件
                DownloadFiles(listDownFiles);
                // The main program is stopped only after every download has finished, so it keeps
                // running during the download and no longer holds its files when CopyFile
                // overwrites them.
                KillMainApp();
                CopyFile(listDownFiles);

                RunMainApp();
            }
        }
        /// <summary>
        /// 根据本地文件和服务器文件列表，获取要下载的文件列表
        /// </summary>
        /// <param name="LocalFilesList">本地文件列表</param>
        /// <param name="SerFilesList">服务器文件列表</param>
        /// <returns>要下载的文件列表</returns>
        public List<string> GetDownFiles(List<string> LocalFilesList, List<string> SerFilesList)
        {
            // Matching is on the whole name|version string. With local [a.dll|10, b.exe|12] and
            // server [a.dll|11, b.exe|12, c.dll|10], the result is [a.dll|11, c.dll|10]. Removing
            // an item shifts later items down, so i is decremented to re-check the same index. The
            // caller's server list is trimmed in place and returned.
            for (int i = 0; i < SerFilesList.Count; i++)
            {
                if (LocalFilesList.Contains(SerFilesList[i]))
                {
                    SerFilesList.Remove(SerFilesList[i]);
                    i--;
                }
            }
            return SerFilesList;
        }

        //是否有新版本
        public bool IsNeedUpdate()
        {
            string xmlPath = Application.StartupPath + "\\UpdateList.xml";
            //实例化XmlDocument类对象
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(xmlPath);
            // UpdateUrl is joined by plain concatenation, so it must end with a separator.
            // DownloadFiles reuses the same base for every file name. Indexing [0] requires each
            // node to exist.
            string UpdaterUrl = xmldoc.SelectNodes("//AutoUpdater/UpdateUrl")[0].InnerText + "UpdateList.xml";
            if (!DownAutoUpdateFile(UpdaterUrl))
                return false;

            // Versions are compared as exact strings, not numbers, so any difference counts as an
            // update, including a lower server version.
            string localVersion = xmldoc.SelectNodes("//AutoUpdater/Version")[0].InnerText;//本地XML中AutoUpdater的v版本号
            XmlDocument xmlTempDoc = new XmlDocument();
            // With the resolver cleared, loading the downloaded list does not fetch external
            // resources it references.
            xmlTempDoc.XmlResolver = null;
            xmlTempDoc.Load(Application.StartupPath + "\\temp\\UpdateList.xml");
            string serverVersion = xmlTempDoc.SelectNodes("//AutoUpdater/Version")[0].InnerText;//服务器AutoUpdater版本号
            if (!localVersion.Equals(serverVersion))
                return true;
            else
                return false;
        }
        /// <summary>
        /// 下载自动更新的xml文件
        /// </summary>
        public bool DownAutoUpdateFile(string UpdaterUrl)
        {
            // The temp folder must exist before DownloadFile and DownloadFiles write into it.
            if (!Directory.Exists(Application.StartupPath + "\\temp"))
                Directory.CreateDirectory(Application.StartupPath + "\\temp");

            try
            {
                // A first request checks that the server reports a positive length. ContentLength
                // is -1 when unknown and 0 for an empty body, and both fall through to return
                // false.
                WebRequest webreq = WebRequest.Create(UpdaterUrl);
                using (WebResponse webres = webreq.GetResponse())
                if (webres.ContentLength > 0)
                {
                    try
                    {
                        // The list is fetched a second time, by WebClient, straight into temp; any
                        // failure here returns false without a message.
                        WebClient client = new WebClient();
                        client.DownloadFile(UpdaterUrl, Application.StartupPath + "\\temp\\UpdateList.xml");
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch (WebException ex)
            {
                // Only a WebException from the first request is reported to the user; the method
                // still returns false.
                MessageBox.Show("连接更新服务器失败！\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }
        /// <summary>
        /// 关闭主进程
        /// </summary>
        public void KillMainApp()
        {
            string xmlPath = Application.StartupPath + "\\UpdateList.xml";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(xmlPath);
            // MainProcess is compared with ProcessName, which has no .exe extension; RunMainApp
            // adds the extension when restarting.
            string mainProcess = xmldoc.SelectNodes("//AutoUpdater/MainProcess")[0].InnerText;
            Process[] pro = Process.GetProcesses();
            foreach (Process p in pro)
            {
                // Matching ignores case. Only the first matching process is killed, because the
                // method returns after it.
                if (p.ProcessName.ToLower() == mainProcess.ToLower())
                {
                    for (int i = 0; i < p.Threads.Count; i++)
                    {
                        if (p.Threads[i] != null) p.Threads[i].Dispose();
                    }
                    p.Kill();
                    // Waiting for exit ensures the process has ended before CopyFile replaces its
                    // files.
                    p.WaitForExit();
                    return;
                }
            }
        }
        /// <summary>
        /// Dispose模窗口
        /// </summary>
        public delegate void DisposeFrmHandle();
        /// <summary>
        /// On the worker thread, InvokeRequired is true, so the method posts itself to the UI
        /// thread and returns at once. On the UI thread it disposes the form, which ends
        /// Application.Run.
        /// </summary>
        public void DisposeFrm()
        {
            if (this.InvokeRequired)
            {
                DisposeFrmHandle handle = new DisposeFrmHandle(DisposeFrm);
                this.BeginInvoke(handle);
            }
            else
            {
                this.Dispose();
            }
        }
        /// <summary>
        /// 重新运行主进程
        /// </summary>
        private void RunMainApp()
        {
            string xmlPath = Application.StartupPath + "\\UpdateList.xml";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(xmlPath);
            string mainProcess = xmldoc.SelectNodes("//AutoUpdater/MainProcess")[0].InnerText;
            //重启主程序
            ProcessStartInfo info = new ProcessStartInfo();
            // The same MainProcess text that KillMainApp matched is started with .exe appended,
            // and then the form is closed.
            info.FileName = mainProcess + ".exe";
            Process.Start(info);
            DisposeFrm();
        }
        /// <summary>
        /// 将文件Copy到主文件夹
        /// </summary>
        /// <param name="list"></param>
        public void CopyFile(List<string> list)
        {
            foreach (string fileAndVersion in list)
            {
                // The part before '|' is a path relative to both temp and StartupPath. Each file
                // overwrites the installed one and is then removed from temp.
                string fileName = fileAndVersion.Split('|')[0];
                File.Copy(Application.StartupPath + "\\temp\\" + fileName, Application.StartupPath + "\\" + fileName, true);
                File.Delete(Application.StartupPath + "\\temp\\" + fileName);
            }
            //复制xml文件
            File.Copy(Application.StartupPath + "\\temp\\UpdateList.xml", Application.StartupPath + "\\UpdateList.xml", true);
            File.Delete(Application.StartupPath + "\\temp\\UpdateList.xml");
        }

        /// <summary>
        /// 此委托方法处理 主下载条
        /// </summary>
        /// <param name="mvalue">值</param>
        /// <param name="mcount">最大值</param>
        public delegate void MainDownUIDelegateHandle(int mvalue, int mcount);
        /// <summary>
        /// An mcount of 0 leaves Maximum unchanged. DownloadFiles passes a real maximum only
        /// together with value 0, so Value is set inside the old range and then Maximum changes. A
        /// value outside the range throws inside the try and is ignored.
        /// </summary>
        public void SetMainDownUIValue(int mvalue, int mcount)
        {
            if (this.InvokeRequired)
            {
                //获得委托对象
                MainDownUIDelegateHandle mdh = new MainDownUIDelegateHandle(SetMainDownUIValue);
                //通过主窗体的BeginInvoke方法调用此方法
                this.BeginInvoke(mdh, new object[] { mvalue, mcount });
            }
            else//不需要则自行处理
            {
                lock (mainDown)
                {
                    try
                    {
                        //给进度条赋值
                        mainDown.Value = mvalue;
                        if (mcount != 0) mainDown.Maximum = mcount;
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// 此委托方法处理 次下载条
        /// </summary>
        /// <param name="mvalue">值</param>
        /// <param name="mcount">最大值</param>
        public delegate void SingleDownUIDelegateHandle(int mvalue, int mcount);
        /// <summary>
        /// Works like SetMainDownUIValue, but for the current-file bar, whose maximum is the
        /// current file's ContentLength.
        /// </summary>
        public void SetSingleDownUIValue(int mvalue, int mcount)
        {
            if (this.InvokeRequired)
            {
                //获得委托对象
                SingleDownUIDelegateHandle sdh = new SingleDownUIDelegateHandle(SetSingleDownUIValue);
                //通过主窗体的BeginInvoke方法调用此方法
                this.BeginInvoke(sdh, new object[] { mvalue, mcount });
            }
            else//不需要则自行处理
            {
                lock (singleDown)
                {
                    try
                    {
                        //给进度条赋值
                        singleDown.Value = mvalue;
                        if (mcount != 0) singleDown.Maximum = mcount;
                    }
                    catch (Exception) { }
                }
            }

        }
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="files">需要下载的文件</param>
        private void DownloadFiles(List<string> files)
        {
            string desPath;//本地文件名
            long recvCount = 0;
            // The overall bar counts files: its maximum is the number of entries, and it advances
            // by one per saved file.
            SetMainDownUIValue(0, files.Count);
            string desDir = Application.StartupPath + "\\temp";
            string localXmlPath = Application.StartupPath + "\\UpdateList.xml";
            XmlDocument localXmlDoc = new XmlDocument();
            localXmlDoc.Load(localXmlPath);
            string serverUpdaterUrl = localXmlDoc.SelectNodes("//AutoUpdater/UpdateUrl")[0].InnerText;
            foreach (string fileAndVersion in files)
            {
                //获取文件路径
                string fileName = fileAndVersion.Split('|')[0];
                //创建文件请求
                WebRequest wreq = WebRequest.Create(serverUpdaterUrl + fileName);
                // A null Proxy sends the request directly, without a proxy.
                wreq.Proxy = null;
                WebResponse wres = wreq.GetResponse();
                recvCount = wres.ContentLength;

                desPath = desDir + "\\" + fileName;
                SetSingleDownUIValue(0, (int)recvCount);

                try
                {
                    Stream stream = wres.GetResponseStream();
                    // The whole file is held in memory, in a buffer sized from the reported
                    // length.
                    byte[] buffer = new byte[recvCount];
                    int nCount = buffer.Length;//记录剩余量
                    int offset = 0;
                    // recvCount does not change in the loop, so the loop ends when Read returns 0.
                    // For a 10000-byte file read as 4096, 4096 and 1808 bytes, offset reaches
                    // 10000 and nCount reaches 0. The next Read, asked for 0 bytes, returns 0 and
                    // the loop breaks.
                    while (recvCount > 0)
                    {
                        int nReceived = stream.Read(buffer, offset, nCount);
                        if (nReceived == 0)
                        {
                            break;
                        }
                        offset += nReceived;
                        nCount -= nReceived;//剩余量
                        SetSingleDownUIValue(offset, 0);
                    }

                    // FileMode.Create overwrites any leftover temp file with the same name.
                    FileStream fs = new FileStream(desPath, FileMode.Create, FileAccess.Write);
                    fs.Write(buffer, 0, buffer.Length);
                    stream.Close();
                    fs.Close();
                    // IndexOf gives the position of the first equal entry, so completing the third
                    // entry sets the overall bar to 3.
                    SetMainDownUIValue(files.IndexOf(fileAndVersion) + 1, 0);
                }
                catch (Exception e)
                {
                    // The exception leaves DoUpdate before KillMainApp, so a failed download
                    // neither stops the main program nor touches installed files.
                    throw e;
                }
            }
            // Both bars end full. With an empty list, no request is made and the overall bar keeps
            // its default maximum and is filled.
            SetSingleDownUIValue(singleDown.Maximum, 0);
            SetMainDownUIValue(mainDown.Maximum, 0);
        }

        /// <summary>
        /// 读取本地需要更新的文件
        /// </summary>
        public List<string> GetLocalFiles()
        {
            List<string> list = new List<string>();
            string xmlPath = Application.StartupPath + "\\UpdateList.xml";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(xmlPath);
            //获取更新文件节点
            XmlNodeList xnl = xmldoc.SelectNodes("//AutoUpdater/Files/File");

            for (int i = 0; i < xnl.Count; i++)
            {
                string fileName = xnl[i].Attributes["Name"].Value.Trim();
                // Dots are removed from the version, so Ver="1.2.3" becomes 123 and the entry
                // reads a.dll|123.
                string fileVersion = xnl[i].Attributes["Ver"].Value.Trim().Replace(".", "");
                list.Add(fileName + "|" + fileVersion);
            }
            return list;
        }

        /// <summary>
        ///读取服务器端需要更新的文件
        /// </summary>
        public List<string> GetSerFiles()
        {
            List<string> list = new List<string>();
            string xmlPath = Application.StartupPath + "\\temp\\UpdateList.xml";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.Load(xmlPath);
            //获取更新文件节点
            XmlNodeList xnl = xmldoc.SelectNodes("//AutoUpdater/Files/File");
            for (int i = 0; i < xnl.Count; i++)
            {
                string fileName = xnl[i].Attributes["Name"].Value.Trim();
                string fileVersion = xnl[i].Attributes["Ver"].Value.Trim().Replace(".", "");
                // Both separators are split on, and only a segment that is exactly ".." drops the
                // entry: lib/../x.dll is skipped, while lib/x..dll is kept.
                if (Array.IndexOf(fileName.Split('/', '\\'), "..") < 0)//不接受指向程序目录以外的文件
                    list.Add(fileName + "|" + fileVersion);
            }
            return list;
        }
        /// <summary>
        /// Unlike GetDownFiles, this compares versions as integers. LocalHt maps a file name to its
        /// dot-free version. For example, local 12 and server 13 lists the file, local 13 and
        /// server 12 leaves it out, and a name missing from LocalHt is always listed. Only names
        /// are returned, without versions.
        /// </summary>
        public List<string> GetSerUpdateFiles(Hashtable LocalHt)
        {
            List<string> list = new List<string>();

            string localXmlPath = Application.StartupPath + "\\UpdateList.xml";
            XmlDocument localXmlDoc = new XmlDocument();
            localXmlDoc.Load(localXmlPath);
            // The server list is loaded straight from the update URL into the same XmlDocument,
            // which replaces the local content.
            string serverXmlPath = localXmlDoc.SelectNodes("//AutoUpdater/UpdateUrl")[0].InnerText + "\\UpdateList.xml";
            localXmlDoc.Load(serverXmlPath);
            //获取更新文件节点
            XmlNodeList xnl = localXmlDoc.SelectNodes("//AutoUpdater/Files/File");
            for (int i = 0; i < xnl.Count; i++)
            {
                string fileName = xnl[i].Attributes["Name"].Value.Trim();
                string fileVersion = xnl[i].Attributes["Ver"].Value.Trim().Replace(".", "");
                if (LocalHt.Contains(fileName))
                {
                    int sLocalVer = int.Parse(LocalHt[fileName].ToString());
                    int sSerVer = int.Parse(fileVersion);
                    if (sSerVer > sLocalVer)
                        list.Add(fileName);
                }
                else
                    list.Add(fileName);
            }
            return list;
        }

    }
}
