// Stand-in for an RFXCom RFXtrx transceiver reached over TCP, as 026's RFXComWrapper reaches it
// (no such device is to be had here). It listens on a loopback port, takes the wrapper's reset and
// get-status commands, and sends it the frames a user appends to an inject file, one frame a line
// in hex. It sends no status answer: the wrapper decodes none and waits for none.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RFXCom
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono RFXCom.exe <port> [inject file, default rfxcom-inject.txt]");
                return 1;
            }
            string injectFile = Path.GetFullPath(args.Length > 1 ? args[1] : "rfxcom-inject.txt");
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}, frames from {1}", args[0], injectFile);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Connected: {0}", client.Client.RemoteEndPoint);
                    Serve(client.GetStream(), injectFile);
                    Console.WriteLine("Disconnected");
                }
            }
        }

        /// <summary>
        /// Reads the wrapper's commands on a thread of its own; once the get-status command has come
        /// (the wrapper sends it when its reset has passed), sends the injected frames.
        /// </summary>
        static void Serve(NetworkStream stream, string injectFile)
        {
            bool statusAsked = false, open = true;
            var reader = new Thread(() =>
            {
                try
                {
                    int length;
                    while ((length = stream.ReadByte()) >= 0)
                    {
                        var frame = new byte[length];
                        for (int i = 0; i < length; i++)
                            frame[i] = (byte)stream.ReadByte();
                        // Interface command frame: type 0x00, command at byte 4 (byte 3 here).
                        if (length >= 4 && frame[0] == 0x00 && frame[3] == 0x00)
                            Console.WriteLine("Reset received");
                        else if (length >= 4 && frame[0] == 0x00 && frame[3] == 0x02)
                        {
                            Console.WriteLine("Get status received");
                            statusAsked = true;
                        }
                        else
                            Console.WriteLine("Received {0:X2} {1}", length, BitConverter.ToString(frame).Replace('-', ' '));
                    }
                }
                catch (IOException) { }
                open = false;
            }) { IsBackground = true };
            reader.Start();

            while (open)
            {
                Thread.Sleep(100);
                if (!statusAsked || !File.Exists(injectFile))
                    continue;
                string[] lines = File.ReadAllLines(injectFile);
                File.Delete(injectFile);
                foreach (string line in lines)
                {
                    string hex = line.Replace(" ", "").Trim();
                    if (hex.Length == 0 || hex.StartsWith("#"))
                        continue;
                    var frame = new byte[hex.Length / 2];
                    for (int i = 0; i < frame.Length; i++)
                        frame[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                    try
                    {
                        stream.Write(frame, 0, frame.Length);
                        Console.WriteLine("Sent {0}", BitConverter.ToString(frame).Replace('-', ' '));
                    }
                    catch (IOException)
                    {
                        open = false;
                    }
                }
            }
        }
    }
}
