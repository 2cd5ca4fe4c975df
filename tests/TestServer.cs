/*
 * Copies the stub server's data files into a fresh temp folder, picks a free loopback port, and
 * starts one StubServer for the whole test process. The static constructor runs once, on first
 * access to the class. Start then points GHCHINESE_SERVER at the server, and domain unload or
 * process exit stops it and deletes the copy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GHChineseServer;

namespace GHChinese.Tests
{
    /// <summary>
    /// 每个测试进程启动一个进程内替身服务器（空闲端口，数据为 data 目录的临时副本），并把 GHCHINESE_SERVER 指向它
    /// </summary>
    public static class TestServer
    {
        public static StubServer Server { get; }
        public static string DataDir { get; }
        public static string Url => Server.BaseUrl;

        static TestServer()
        {
            // 替身服务器的 data 目录随项目引用复制到测试输出目录（GHChineseServer.exe 旁）
            string exeDir = Path.GetDirectoryName(new Uri(typeof(StubServer).Assembly.CodeBase).LocalPath);
            // The GUID in the name keeps separate test processes from sharing one data copy.
            DataDir = Path.Combine(Path.GetTempPath(), "GHChineseServer_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            foreach (var file in Directory.GetFiles(Path.Combine(exeDir, "data")))
                File.Copy(file, Path.Combine(DataDir, Path.GetFileName(file)));

            // Binding port 0 makes the OS assign a free port, which is read and released so
            // StubServer can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new StubServer(DataDir, port);
            Server.Start();
            Start();
            EventHandler cleanup = (s, e) =>
            {
                Server.Stop();
                // Delete errors are swallowed so that cleanup during unload or exit cannot throw.
                try { Directory.Delete(DataDir, true); } catch { }
            };
            // xunit 在单独的 AppDomain 中运行测试，结束时触发 DomainUnload 而非 ProcessExit
            AppDomain.CurrentDomain.DomainUnload += cleanup;
            AppDomain.CurrentDomain.ProcessExit += cleanup;
        }

        /// <summary>确保服务器已启动，并（重新）把 GHCHINESE_SERVER 设为它的地址</summary>
        public static StubServer Start()
        {
            // Setting the variable on every call lets a test restore it after changing it.
            Environment.SetEnvironmentVariable("GHCHINESE_SERVER", Server.BaseUrl);
            return Server;
        }
    }
}
