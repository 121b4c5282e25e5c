// Stand-in for the outside servers the proxy talks to: starts UpstreamServer from the command line.
using System;

namespace Stubs.Upstream
{
    public static class Program
    {
        /// <summary>
        /// Runs the stub until Enter is pressed or the process is ended.
        /// Options: --port, --client-id, --client-secret, --username, --password, --redirect-uri, --lifetime (seconds).
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new UpstreamServer();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": server.Port = int.Parse(value); break;
                    case "--client-id": server.ClientId = value; break;
                    case "--client-secret": server.ClientSecret = value; break;
                    case "--username": server.Username = value; break;
                    case "--password": server.Password = value; break;
                    case "--redirect-uri": server.RedirectUri = value; break;
                    case "--lifetime": server.Lifetime = TimeSpan.FromSeconds(double.Parse(value)); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            server.Start();
            Console.WriteLine("Stub upstream listening on " + server.BaseUrl);
            if (Console.In.ReadLine() == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            server.Stop();
        }
    }
}
