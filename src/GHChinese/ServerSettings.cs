using System;

namespace GHChinese
{
    /// <summary>
    /// 服务器地址设置：环境变量 GHCHINESE_SERVER（如 http://127.0.0.1:8765）设置时，
    /// 替换代码中各服务器地址的协议、主机与端口，保留路径与查询
    /// </summary>
    public static class ServerSettings
    {
        public static string Resolve(string url)
        {
            string server = Environment.GetEnvironmentVariable("GHCHINESE_SERVER");
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrEmpty(url))
                return url;
            Uri original = new Uri(url);
            return server.TrimEnd('/') + original.PathAndQuery;
        }
    }
}
