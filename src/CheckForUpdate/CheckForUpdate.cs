/*
 * Checks whether a server's update list has a higher version than the one recorded locally, and
 * swaps newly downloaded updater executables into place. DownUpdateList reads the server URL and
 * list version from a local XML file. It downloads UpdateList.xml into a Temp folder beside that
 * file through HttpGetFile, reads the server's list version and compares the two with
 * isNewVersion. Each failing stage returns its own negative code and stores a message that
 * errormessage exposes. AutoRename and EXPRAutoRename work on a given folder on their own, sharing
 * only ErrorMess with the rest.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Threading;

namespace CheckForUpdate
{
    public class CheckForUpdate
    {
        /// <summary>
        /// Returns the text set by the most recent failure in DownUpdateList, AutoRename or
        /// EXPRAutoRename; nothing clears it on success, so it can still hold an earlier call's
        /// message.
        /// </summary>
        public string errormessage
        {
            get
            {
                return ErrorMess;
            }

        }

        /// <summary>
        /// 检查自动更新程序是否需要更新
        /// 0表示版本相同
        /// 1表示来自服务器的版本比本地的高
        /// </summary>
        /// <param name="sLocalXml">本地的XML文件</param>
        /// <returns>当前自动更新程序是否为最新是返回1 否返回0</returns>
        public int DownUpdateList(string sLocalXml)
        {
            //创建存储服务器端保存的UpdateList.xml文件的目录
            //如果失败则返回-1
            try
            {
                // The Temp folder sits in the directory of sLocalXml, e.g. "C:\App\UpdateList.xml"
                // gives "C:\App\Temp\". A path with no backslash makes LastIndexOf return -1,
                // Substring throws, and the method returns -1.
                sTempList = sLocalXml.Substring(0, sLocalXml.LastIndexOf("\\")) + "\\Temp\\";
                if (!Directory.Exists(sTempList))
                    CreateDirectory(sTempList);
            }
            catch
            {
                ErrorMess = "表示创建下载后保存xml的路径[" + sTempList.Trim() + "]失败";
                return -1;
            }

            //读取本地xml并获得版本信息和服务器端的URL地址
            //如果失败则返回-2

            try
            {
                // The local XML must yield a table named Updater whose first row has Url and
                // ListVer columns; a missing table, row or column throws and maps to -2.
                dsLocalXml.ReadXml(sLocalXml);
                sLocServerUrl = dsLocalXml.Tables["Updater"].Rows[0]["Url"].ToString().Trim();
                sLocListVer = dsLocalXml.Tables["Updater"].Rows[0]["ListVer"].ToString().Trim();
            }
            catch
            {
                ErrorMess = "表示读取本地XML失败";
                return -2;
            }

            //下载服务器端的UpdateList.xml并保存到刚创建的目录中
            //如果失败则返回-3
            try
            {
                // HttpGetFile reports failure through false rather than an exception, so both the
                // false branch and the catch map to -3. The saved path built here is the same
                // string later read by ReadXml and removed by File.Delete.
                if (!HttpGetFile(sLocServerUrl + "//UpdateList.xml", sTempList + "\\UpdateList.xml"))
                {
                    ErrorMess = "表示下载UpdateList失败";
                    return -3;
                }

            }
            catch
            {
                ErrorMess = "表示下载UpdateList失败";
                return -3;
            }
            //获取刚下载的文件为DataSet对象并获得版本信息
            //如果失败则返回-4
            try
            {
                // Only ListVer is taken from the server copy; its Url is not used.
                dsServerXml.ReadXml(sTempList + "\\UpdateList.xml");
                sSrvListVer = dsServerXml.Tables["Updater"].Rows[0]["ListVer"].ToString().Trim();
            }
            catch
            {
                ErrorMess = "表示读取下载到本地的服务器端UpdateList.xml文件失败";
                return -4;
            }


            //判断返回是否为最新
            try
            {
                // isNewVersion receives the local version first and the server version second. On
                // true the downloaded UpdateList.xml stays in the Temp folder and 1 is returned.
                if (isNewVersion(sLocListVer, sSrvListVer))
                {
                    return 1;

                }
                else  //如果版本相同删除临时文件
                {
                    try
                    {
                        // Runs for equal and for lower server versions alike, since both make
                        // isNewVersion return false.
                        File.Delete(sTempList + "\\UpdateList.xml");
                    }
                    catch
                    {
                        ErrorMess = "表示删除临时文件夹失败";
                        return -5;
                    }
                    return 0;
                }
            }
            catch
            {
                ErrorMess = "表示XML的文件版本号不符 版本号规则 *.*.* (*为任意位数字)";
                return -6;
            }
            finally
            {
                // Runs for the 0, 1, -5 and -6 outcomes only; the earlier returns (-1 to -4) leave
                // the try blocks before this one is entered.
                dsLocalXml.Dispose();
                dsServerXml.Dispose();
            }

        }

        /// <summary>
        /// 下载服务器端的指定的文件到指定的目录
        /// </summary>
        /// <param name="sUrl">服务器端的指定的Url地址</param>
        /// <param name="sLocalPath">要保存到的本地的全路径</param>
        /// <returns></returns>
        private bool HttpGetFile(string sUrl, string sLocalPath)
        {
            //用于获取下载内容的WebClient对象
            WebClient client = new WebClient();

            //存放文件的大小
            long totalLength = 0;
            // Any exception in this block, including from WebRequest, GetResponse or FileStream,
            // ends in the catch and returns false.
            try
            {

                //创建WebRequest
                WebRequest webReq = WebRequest.Create(sUrl);

                //获取WebResponse
                WebResponse webRes = webReq.GetResponse();

                //获取要下载的文件的总长度
                totalLength = webRes.ContentLength;


                //创建数据流对象从WebResponse中读取下载的数据
                Stream srm = webRes.GetResponseStream();
                // The buffer is sized from ContentLength. A length of -1 makes the array
                // allocation throw, so the method returns false. A length of 0 skips the loop and
                // writes an empty file.
                StreamReader srmReader = new StreamReader(srm);

                //创建一个byte数组用于保存下载文件的内容
                byte[] bufferbyte = new byte[totalLength];

                //下载文件中buffer的总长度
                int allbyte = bufferbyte.Length;

                //已经下载的内容的长度
                /*
                 * 注： 由于WebResponse.GetResponseStream()并不能一下就获得所有的现有数据
                 * 而是在循环时不断变化的即每次下载都不是全部数据
                 * 所以用startbyte和newbyte来记数
                 */
                int startbyte = 0;

                //获取将要下载的长度
                int newbyte = 20480;

                //执行实际的读取 下载过程
                bool isReadOK;
                int OKBytes;
                // totalLength never changes inside the loop, so it ends only through a break. Once
                // allbyte reaches 0, each Read asks for zero bytes and returns 0 on all 50 tries,
                // so the loop exits with the buffer full.
                while (totalLength > 0)
                {
                    //如果剩余数据零头就用剩余数据长度
                    if (newbyte > allbyte)
                        newbyte = allbyte;

                    //由于WebResponse.GetResponseStream().Read读取网络数据时可能的最大长度20480，而实际读取的长度远远小于这个最大长度
                    //由此有时候会发生提前中断的情况，大约1M的文件，就可能断掉1次；数据量越大，断掉的机会越大；	
                    //由于无法得知究竟是因为读取数据块不完整而中断还是已经读完，所以读取时进行=0判断是不正确的。

                    isReadOK = false;
                    OKBytes = 0;
                    // Each chunk gets up to 50 attempts. An exception from Read is swallowed and
                    // counts as a failed attempt, and the first read that returns more than zero
                    // bytes ends the retries.
                    for (int times = 0; times < 50; times++)
                    {
                        //在每次读取时，计算已经读取的字节数
                        try
                        {
                            // Each read asks for all remaining bytes, written at startbyte. With
                            // totalLength 50000 and a first read of 20000 bytes, startbyte becomes
                            // 20000 and allbyte 30000.
                            OKBytes = srm.Read(bufferbyte, startbyte, allbyte);
                            if (OKBytes > 0)
                            {
                                isReadOK = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (!isReadOK)
                    {
                        //没有读取成功就中断循环
                        break;

                    }

                    if (OKBytes == 0)
                    {
                        break;
                    }
                    // startbyte plus allbyte always equals totalLength, so allbyte > 0 after the
                    // loop means the download stopped short.
                    startbyte += OKBytes;

                    allbyte -= OKBytes;
                }
                //没有下载完整时startbyte以后的字节都为0，不写入文件，返回失败
                if (allbyte > 0)
                    return false;

                //使用文件流将下载的文件写入到指定的路径

                FileStream fileStream = new FileStream(sLocalPath, FileMode.Create, FileAccess.Write);

                // FileMode.Create overwrites an existing file at sLocalPath, and the whole buffer
                // is written in one call.
                fileStream.Write(bufferbyte, 0, bufferbyte.Length);

                //至此文件的下载已经完成

                //后续工作即关闭各个对象

                srm.Close();
                srmReader.Close();
                fileStream.Close();

                //返回

                return true;
            }
            catch
            {

                return false;
            }
        }

        /// <summary>
        /// 判断是否是最新的版本
        /// </summary>
        /// <param name="currentVer">当前版本</param>
        /// <param name="newVer">新版本</param>
        /// <returns>true表示是最新版本，false表示不是最新版本</returns>
        private bool isNewVersion(string currentVer, string newVer)
        {
            // An empty local or server version counts as newer, so DownUpdateList returns 1
            // without comparing parts.
            if (currentVer.Trim().Length == 0)
                return true;
            else if (newVer.Trim().Length == 0)
                return true;
            else
            {
                // Splits on spaces and dots into at most 5 parts. "1.2.3.4.5.6" leaves "5.6" as
                // the last part, which fails ToInt32, lands in the catch and counts as newer.
                char[] separators = " .".ToCharArray();
                bool isNewVer = false;

                //如果获得的版本号不是X.X.X的形式就抛出异常
                try
                {
                    string[] sCurrentVer = currentVer.Split(separators, 5);
                    string[] sNewVer = newVer.Split(separators, 5);

                    //比较新旧版本的每一个版本号与自己的
                    for (int i = 0; i < (sNewVer.Length < sCurrentVer.Length ? sNewVer.Length : sCurrentVer.Length); i++)
                    {
                        // An empty part, as in "1..2", decides the result at once: empty on the
                        // local side means newer, empty on the server side means not newer.
                        if (sCurrentVer[i].Trim().Length == 0)
                        {
                            isNewVer = true;
                            break;
                        }
                        if (sNewVer[i].Trim().Length == 0)
                        {
                            isNewVer = false;
                            break;
                        }
                        // Parts are compared left to right up to the shorter list. "1.2.3" against
                        // "1.10.0" ties on 1, then 10 > 2 gives true. "1.2" against "1.2.0" ties
                        // on both shared parts and gives false.
                        int iNewVer = System.Convert.ToInt32(sNewVer[i]);
                        int iCurrentVer = System.Convert.ToInt32(sCurrentVer[i]);

                        //如果相同则进行下一个版本号
                        if (iNewVer == iCurrentVer)
                        {
                            continue;
                        }

                        //否则如果服务器的版本比本地的高
                        //则返回true 否则返回false
                        else
                        {
                            isNewVer = iNewVer > iCurrentVer;
                            break;
                        }
                    }
                }
                catch
                {
                    // A non-numeric or out-of-range part makes Convert.ToInt32 throw, and the
                    // version is then treated as newer.
                    isNewVer = true;
                }

                return isNewVer;
            }
        }

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="path">从根开始的全路径</param>
        private void CreateDirectory(string path)
        {
            // File.Exists returns false for a directory path, so the usual call from
            // DownUpdateList always reaches the loop.
            if (!File.Exists(path))
            {

                //获取目标文件及其地址

                string[] instPath = path.Split('\\');

                string strPath = string.Empty;

                //创建起始目录

                for (int i = 0; i < instPath.Length - 1; i++)
                {
                    strPath = strPath + instPath[i].Trim() + "\\";
                    if (!Directory.Exists(strPath))
                        Directory.CreateDirectory(strPath);
                }
            }
        }

        /// <summary>
        /// 将自动更新程序重命名
        /// 1：新的
        /// -1：未下载
        /// -2：老的重命名
        /// -3：删老的
        /// -4：新的重命名
        /// </summary>
        /// <param name="strpath">文件位置</param>
        /// <returns></returns>
        public int AutoRename(string strpath)
        {
            // Nothing is renamed unless AutoUpdateNew.exe is present, and the return codes follow
            // step order: -2, then -4, then -3.
            if (File.Exists(strpath + "\\AutoUpdateNew.exe"))
            {
                try
                {
                    // A leftover AutoUpdateOld.exe is removed first because File.Move throws when
                    // the destination already exists. A missing AutoUpdate.exe also makes the move
                    // throw and returns -2.
                    if (File.Exists(strpath + "\\AutoUpdateOld.exe"))
                        File.Delete(strpath + "\\AutoUpdateOld.exe");
                    File.Move(strpath + "\\AutoUpdate.exe", strpath + "\\AutoUpdateOld.exe");
                    Thread.Sleep(1000);
                }
                catch
                {
                    ErrorMess = "将老的自动更新程序重命名为AutoUpdateOld.exe失败";
                    return -2;
                }
                try
                {
                    // If this move fails, AutoUpdate.exe has already become AutoUpdateOld.exe, so
                    // the folder is left without an AutoUpdate.exe.
                    File.Move(strpath + "\\AutoUpdateNew.exe", strpath + "\\AutoUpdate.exe");
                    Thread.Sleep(1000);
                }
                catch
                {
                    ErrorMess = "将新的自动更新程序重命名为AutoUpdate.exe失败";
                    return -4;
                }
                try
                {
                    // The old copy is deleted only after the new file holds the AutoUpdate.exe
                    // name.
                    File.Delete(strpath + "\\AutoUpdateOld.exe");
                }
                catch
                {
                    ErrorMess = "删除老自动更新程序文件失败";
                    return -3;
                }
                return 1;
            }
            else
            {
                ErrorMess = "没有AutoUpdateNew.exe";
                return -1;
            }
        }

        /// <summary>
        /// 将检测程序重命名
        /// 1：新的
        /// -1：未下载
        /// -2：老的重命名
        /// -3：删老的
        /// -4：新的重命名
        /// </summary>
        /// <param name="strpath">文件位置</param>
        /// <returns></returns>
        public int EXPRAutoRename(string strpath)
        {
            // Performs the same three-step swap as AutoRename with the EXPRAutoUpdate file names,
            // and returns the same codes for the matching steps.
            if (File.Exists(strpath + "\\EXPRAutoUpdateNew.exe"))
            {
                try
                {
                    if (File.Exists(strpath + "\\EXPRAutoUpdateOld.exe"))
                        File.Delete(strpath + "\\EXPRAutoUpdateOld.exe");
                    File.Move(strpath + "\\EXPRAutoUpdate.exe", strpath + "\\EXPRAutoUpdateOld.exe");
                    Thread.Sleep(1000);
                }
                catch
                {
                    ErrorMess = "将老的自动更新程序重命名为EXPRAutoUpdateOld.exe失败";
                    return -2;
                }
                try
                {
                    File.Move(strpath + "\\EXPRAutoUpdateNew.exe", strpath + "\\EXPRAutoUpdate.exe");
                    Thread.Sleep(1000);
                }
                catch
                {
                    ErrorMess = "将新的自动更新程序重命名为EXPRAutoUpdate.exe失败";
                    return -4;
                }
                try
                {
                    File.Delete(strpath + "\\EXPRAutoUpdateOld.exe");
                }
                catch
                {
                    ErrorMess = "删除老自动更新程序文件失败";
                    return -3;
                }
                return 1;
            }
            else
            {
                ErrorMess = "没有EXPRAutoUpdateNew.exe";
                return -1;
            }
        }

        //本地的Xml文件的DataSet
        private DataSet dsLocalXml = new DataSet("AutoUpdater");
        //服务器端的Xml文件的DataSet
        private DataSet dsServerXml = new DataSet("AutoUpdater");

        //本地记录的服务器端Url
        private string sLocServerUrl = "";

        //本地的ListVer
        private string sLocListVer = "";

        //可下载的ListVer
        private string sSrvListVer = "";

        //存放临时下载的xml文件的目录
        private string sTempList = "";

        //存放错误信息的变量
        private string ErrorMess = "";
    }
}
