// Stand-in for the relay server (the "Sellarel server"): the console start.
// dotnet run --project stubs/Relay -- [--tcp-port N] [--udp-port N] [--key FILE] [--motd TEXT]
using System;
using System.IO;
using System.Threading;
using PrisaVo.Shared;
using PrisaVo.Shared.Crypto;

namespace Relay
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int tcpPort = Protocol.DefaultTcpPort, udpPort = Protocol.DefaultUdpPort;
            string keyFile = "relay.key", motd = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--tcp-port": tcpPort = int.Parse(args[i + 1]); break;
                    case "--udp-port": udpPort = int.Parse(args[i + 1]); break;
                    case "--key": keyFile = args[i + 1]; break;
                    case "--motd": motd = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }

            if (!File.Exists(keyFile)) File.WriteAllText(keyFile, CryptoUtil.ToHex(X25519.GeneratePrivateKey()));
            byte[] privateKey = CryptoUtil.FromHex(File.ReadAllText(keyFile).Trim());

            using var relay = new RelayServer(privateKey, tcpPort, udpPort, motd) { Log = Console.WriteLine };
            relay.Start();
            Console.WriteLine($"Relay listening on 127.0.0.1: TCP {relay.TcpPort}, UDP {relay.UdpPort}");
            Console.WriteLine("Server public key: " + CryptoUtil.ToHex(relay.PublicKey));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("notice ")) relay.Notice(line.Substring(7));
            }
            // Started in the background, its input ends at once: keep serving until stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
