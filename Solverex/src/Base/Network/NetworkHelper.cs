/*
 * Small network helpers: a blocking file download, loopback port discovery and a listing of local
 * IPv4 addresses.
 */
using System.Net;
using System.Net.Sockets;

namespace Solverex.Base.Network;

public static class NetworkHelper
{
    public static void DownloadFile(string url, string output)
    {
        using (var httpClient = new HttpClient())
        {
            using (var task = httpClient.GetStreamAsync(url))
            {
                using (var fileStream = new FileStream(output, FileMode.Create))
                {
                    // Result blocks until the response stream is available; a failed request
                    // surfaces here as an AggregateException, after the output file has already
                    // been created or truncated.
                    task.Result.CopyTo(fileStream);
                }
            }
        }
    }

    public static int FindAvailablePort()
    {
        // Binding port 0 makes the operating system pick a free port; Stop releases it again, so
        // nothing reserves it for the caller afterwards.
        var tcpListener = new TcpListener(IPAddress.Loopback, 0);
        tcpListener.Start();

        var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;

        tcpListener.Stop();

        return port;
    }

    public static int FindNextFreeTcpPort()
    {
        var tcpListener = new TcpListener(IPAddress.Loopback, 0);
        tcpListener.Start();

        var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;

        tcpListener.Stop();

        return port;
    }

    public static IEnumerable<string> GetLocalIPAddresses()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());

        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                yield return ip.ToString();
            }
        }
    }
}
