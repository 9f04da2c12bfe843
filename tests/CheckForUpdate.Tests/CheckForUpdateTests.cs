/*
 * xUnit tests that run CheckForUpdate against a throwaway local HTTP server. Each test instance
 * gets its own temporary directory and a listener on a free loopback port. A background thread
 * answers requests according to the served and cut fields, which Down sets before calling
 * DownUpdateList. Dispose closes the listener, which ends the Serve loop, and then deletes the
 * directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CheckForUpdate.Tests
{
    public class CheckForUpdateTests : IDisposable
    {
        //每个测试一个新的临时目录，路径像调用者一样用\拼接
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string localXml;
        //DownUpdateList下载后保存的路径
        private readonly string tempXml;

        //测试用的更新服务器，只提供served这一个UpdateList.xml，为null时返回404
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        private string served;
        //为true时多报一个字节的长度，发完内容后断开连接
        private bool cut;

        public CheckForUpdateTests()
        {
            string client = Path.Combine(dir, "Client");
            localXml = client + "\\UpdateList.xml";
            // Where the tests expect DownUpdateList to save the server copy, with separators
            // exactly as written here.
            tempXml = client + "\\Temp\\\\UpdateList.xml";

            // Binding to port 0 lets the OS pick a free port, which is released and then given to
            // the HttpListener.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(dir, true);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives and throws once the listener is
                    // closed; the catch turns that into thread exit.
                    HttpListenerContext context = listener.GetContext();
                    // Only paths ending in /UpdateList.xml get content; any other path, or a null
                    // served, gets 404.
                    if (served != null && context.Request.Url.AbsolutePath.EndsWith("/UpdateList.xml"))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(served);
                        // With cut set, the header promises one byte more than is sent, for
                        // example 80 bytes announced as 81, so after Abort the client sees a
                        // truncated body.
                        context.Response.ContentLength64 = data.Length + (cut ? 1 : 0);
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        if (cut)
                            context.Response.Abort();
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch
            {
                //监听已停止
            }
        }

        private static string Xml(string sUrl, string sListVer)
        {
            return "<AutoUpdater><Updater><Url>" + sUrl + "</Url><ListVer>" + sListVer + "</ListVer></Updater></AutoUpdater>";
        }

        //写本地的UpdateList.xml，服务器端提供sServed，返回DownUpdateList的结果
        private int Down(string sLocalVer, string sServed)
        {
            File.WriteAllText(localXml, Xml(url, sLocalVer));
            served = sServed;
            // A new instance on each call, so errormessage never carries over from an earlier
            // call.
            return new CheckForUpdate().DownUpdateList(localXml);
        }

        [Fact]
        public void DownUpdateList_NewerThenSame()
        {
            // Server 1.0.1 over local 1.0.0 should return 1 and save the server XML; equal
            // versions return 0 and leave no file.
            Assert.Equal(1, Down("1.0.0", Xml(url, "1.0.1")));
            Assert.Equal(Xml(url, "1.0.1"), File.ReadAllText(tempXml));

            Assert.Equal(0, Down("1.0.1", Xml(url, "1.0.1")));
            Assert.False(File.Exists(tempXml));
        }

        /// <summary>
        /// 1.10.0 against 1.9.5 gives 0, so parts compare as numbers, not text; an empty local
        /// version or a non-numeric server part counts as an update.
        /// </summary>
        [Theory]
        [InlineData("1.10.0", "1.9.5", 0)]
        [InlineData("", "1.0.0", 1)]
        [InlineData("1.0.0", "1.0.x", 1)]
        public void DownUpdateList_VersionRules(string sLocalVer, string sServerVer, int expected)
        {
            Assert.Equal(expected, Down(sLocalVer, Xml(url, sServerVer)));
        }

        [Fact]
        public void DownUpdateList_Errors()
        {
            CheckForUpdate check = new CheckForUpdate();
            // The local XML has not been written yet, so this should give -2 with a message.
            Assert.Equal(-2, check.DownUpdateList(localXml));
            Assert.NotEqual("", check.errormessage);

            // Expected codes are -3 for a 404 or a truncated download, -4 for server XML without
            // ListVer, and -1 for a bare relative name.
            Assert.Equal(-3, Down("1.0.0", null));
            cut = true;
            Assert.Equal(-3, Down("1.0.0", Xml(url, "1.0.1")));
            cut = false;
            Assert.Equal(-4, Down("1.0.0", "<AutoUpdater><Updater><Url>" + url + "</Url></Updater></AutoUpdater>"));
            Assert.Equal(-1, new CheckForUpdate().DownUpdateList("UpdateList.xml"));
        }

        [Fact]
        public void AutoRename_ReplacesAutoUpdate()
        {
            string app = Path.Combine(dir, "App");
            File.WriteAllBytes(app + "\\AutoUpdate.exe", new byte[] { 1 });
            File.WriteAllBytes(app + "\\AutoUpdateNew.exe", new byte[] { 2 });
            File.WriteAllBytes(app + "\\AutoUpdateOld.exe", new byte[] { 0 });
            // New should replace AutoUpdate.exe, and both New and Old should be gone.
            Assert.Equal(1, new CheckForUpdate().AutoRename(app));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(app + "\\AutoUpdate.exe"));
            Assert.False(File.Exists(app + "\\AutoUpdateNew.exe"));
            Assert.False(File.Exists(app + "\\AutoUpdateOld.exe"));

            CheckForUpdate check = new CheckForUpdate();
            // A second call finds no AutoUpdateNew.exe and returns -1.
            Assert.Equal(-1, check.AutoRename(app));
            Assert.Equal("没有AutoUpdateNew.exe", check.errormessage);

            File.Delete(app + "\\AutoUpdate.exe");
            File.WriteAllBytes(app + "\\AutoUpdateNew.exe", new byte[] { 3 });
            Assert.Equal(-2, new CheckForUpdate().AutoRename(app));
        }

        [Fact]
        public void EXPRAutoRename_ReplacesEXPRAutoUpdate()
        {
            string app = Path.Combine(dir, "App");
            File.WriteAllBytes(app + "\\EXPRAutoUpdate.exe", new byte[] { 1 });
            File.WriteAllBytes(app + "\\EXPRAutoUpdateNew.exe", new byte[] { 2 });
            File.WriteAllBytes(app + "\\EXPRAutoUpdateOld.exe", new byte[] { 0 });
            Assert.Equal(1, new CheckForUpdate().EXPRAutoRename(app));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(app + "\\EXPRAutoUpdate.exe"));
            Assert.False(File.Exists(app + "\\EXPRAutoUpdateNew.exe"));
            Assert.False(File.Exists(app + "\\EXPRAutoUpdateOld.exe"));
        }
    }
}
