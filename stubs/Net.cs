// 替身共用的网络小工具（mihomo 与 Xray 两个替身都编进来）：带超时的连接、定长读取、双向转发。
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    internal static class Net
    {
        public static long Down, Up; // 转发给客户端 / 发往上游的字节数

        public static NetworkStream Dial(string host, int port, int timeoutMs)
        {
            var c = new TcpClient();
            IAsyncResult r = c.BeginConnect(host, port, null, null);
            if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) { c.Close(); throw new IOException("connect timeout: " + host + ":" + port); }
            c.EndConnect(r);
            c.ReceiveTimeout = timeoutMs;
            return c.GetStream();
        }

        public static byte[] ReadN(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = s.Read(b, got, n - got)) <= 0) throw new IOException("connection closed");
            return b;
        }

        // 双向转发直到任一方关闭，然后关掉两边
        public static void Relay(Stream client, Stream upstream)
        {
            upstream.ReadTimeout = Timeout.Infinite;
            var up = new Thread(delegate() { Pump(client, upstream, false); upstream.Close(); client.Close(); }) { IsBackground = true };
            up.Start();
            Pump(upstream, client, true);
            upstream.Close();
            client.Close();
        }

        private static void Pump(Stream from, Stream to, bool down)
        {
            byte[] buf = new byte[32768];
            int n;
            try
            {
                while ((n = from.Read(buf, 0, buf.Length)) > 0)
                {
                    to.Write(buf, 0, n);
                    if (down) Interlocked.Add(ref Down, n); else Interlocked.Add(ref Up, n);
                }
            }
            catch { }
        }
    }
}
