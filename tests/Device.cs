using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HccServiceTool.Tests;

/// <summary>
/// Plays the device: accepts one connection on 127.0.0.1, then, as many times as asked, reads a
/// request and answers with the given bytes, and closes, as the service reads until the device
/// closes. Returns the requests, one after the other.
/// </summary>
internal static class Device
{
    public static Task<byte[]> ServeAsync(int port, byte[] reply, Func<byte[], bool> requestComplete, int exchanges = 1)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return Task.Run(async () =>
        {
            try
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                // A second connection is refused.
                listener.Stop();
                NetworkStream stream = client.GetStream();
                var requests = new MemoryStream();
                var buffer = new byte[4096];
                for (int i = 0; i < exchanges; i++)
                {
                    var request = new MemoryStream();
                    while (!requestComplete(request.ToArray()))
                    {
                        int read = await stream.ReadAsync(buffer);
                        if (read == 0)
                            break;
                        request.Write(buffer, 0, read);
                    }

                    await stream.WriteAsync(reply);
                    requests.Write(request.ToArray());
                }

                return requests.ToArray();
            }
            finally
            {
                listener.Stop();
            }
        });
    }

    /// <summary>
    /// Serves one HTTP request on port 80 and returns it.
    /// </summary>
    public static Task<byte[]> ServeHttpAsync(string reply) => ServeAsync(80, Encoding.ASCII.GetBytes(reply), HttpRequestComplete);

    /// <summary>
    /// The header ends with a blank line, LF LF on Linux or CR LF CR LF on Windows, and
    /// Content-Length bytes of body follow it.
    /// </summary>
    public static bool HttpRequestComplete(byte[] data)
    {
        string text = Encoding.ASCII.GetString(data);
        Match end = Regex.Match(text, "\r?\n\r?\n");
        if (!end.Success)
            return false;

        Match length = Regex.Match(text[..end.Index], @"Content-Length: (\d+)");
        int bodyLength = length.Success ? int.Parse(length.Groups[1].Value) : 0;
        return data.Length >= end.Index + end.Length + bodyLength;
    }
}
