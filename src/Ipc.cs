using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vallalin
{
    /// <summary>
    /// Связь со уже запущенным Дозором этого пользователя: он слушает локальный порт, записанный
    /// в папке настроек, а второй запуск передаёт ему строку-команду и завершается.
    /// </summary>
    internal static class Ipc
    {
        private static TcpListener listener;

        private static string PortFile { get { return Path.Combine(Settings.Dir, "ipc.port"); } }

        /// <summary>Передаёт сообщение запущенному Дозору, если он есть.</summary>
        public static void Send(string msg)
        {
            TrySend(msg);
        }

        /// <summary>true — запущенный Дозор принял сообщение; пустое сообщение только проверяет, что он есть.</summary>
        public static bool TrySend(string msg)
        {
            try
            {
                int port = int.Parse(File.ReadAllText(PortFile).Trim());
                using (TcpClient c = new TcpClient())
                {
                    if (!c.ConnectAsync(IPAddress.Loopback, port).Wait(2000)) return false;
                    byte[] b = Encoding.UTF8.GetBytes(msg + "\n");
                    c.GetStream().Write(b, 0, b.Length);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>Начинает слушать; каждое сообщение уходит в handler (в фоновом потоке).</summary>
        public static void Listen(Action<string> handler)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(PortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            new Thread(delegate()
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); }
                    catch { return; }
                    try
                    {
                        using (c)
                        using (StreamReader r = new StreamReader(c.GetStream(), Encoding.UTF8))
                        {
                            c.ReceiveTimeout = 2000;
                            string msg = r.ReadLine();
                            if (!string.IsNullOrEmpty(msg)) handler(msg);
                        }
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
