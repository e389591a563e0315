using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using HccServiceTool.Models;

namespace HccServiceTool;

/// <summary>
/// Requests HCC Device information
/// </summary>
internal class HccCommunicationService : IHccCommunicationService
{
    /// <summary>
    /// Kept open across calls so repeated TCP commands reuse one connection; replaced once it
    /// reports not connected or another address is asked for.
    /// </summary>
    private TcpClient? _client;

    /// <summary>
    /// The address that _client is connected to
    /// </summary>
    private string? _clientAddress;

    /// <inheritdoc />
    public async Task<string> RequestGenericAsync(string uri)
    {
        var data = Array.Empty<byte>();
        // The out parameter cannot be captured by the lambda directly, so a local receives the
        // body and headers after the task ends.
        HttpStatusCode res = await Task.Run(() => HttpRequestGet(uri, out data));
        int status = (int)res;
        // Only 2xx codes return data; the returned string still holds the status line and headers.
        if (status >= 200 && status <= 299)
            return Encoding.ASCII.GetString(data);

        throw new Exception($"HTTP GET returned {res}");
    }

    /// <inheritdoc />
    public async Task<byte[]> RequestGenericRawAsync(string uri)
    {
        var data = Array.Empty<byte>();
        HttpStatusCode res = await Task.Run(() => HttpRequestGet(uri, out data));
        int status = (int)res;
        if (status >= 200 && status <= 299)
            return data;

        throw new Exception($"HTTP GET returned {res}");
    }

    /// <inheritdoc />
    public async Task<HttpStatusCode> RequestGenericStatusAsync(string uri)
    {
        var data = Array.Empty<byte>();
        return await Task.Run(() => HttpRequestGet(uri, out data));
    }

    /// <inheritdoc />
    public async Task<HttpStatusCode> PostGenericAsync(string uriString, byte[] fileContent)
    {
        return await Task.Run(() => HttpRequestPost(uriString, fileContent));
    }

    /// <inheritdoc />
    public async Task<byte[]> SendTcpCommandAndReceiveResponse(string ipAddress, char cmd, byte nr)
    {
        return await Task.Run(() =>
        {
            // A new address or a lost connection replaces the client; the stream belongs to the
            // client and stays open with it.
            if (_client == null || !_client.Connected || _clientAddress != ipAddress)
            {
                _client?.Dispose();
                _client = new TcpClient(ipAddress, 12012);
                _clientAddress = ipAddress;
            }
            NetworkStream stream = _client.GetStream();
            // Only the first two bytes are sent: command character and number.
            byte[] command = new byte[8];
            command[0] = (byte)cmd;
            command[1] = nr;
            stream.Write(command, 0, 2);
            var data = new byte[1024];
            // A single read, so a response split across packets is returned only up to what
            // arrived first.
            int bytes = stream.Read(data, 0, data.Length);
            return data.Take(bytes).ToArray();
        });
    }

    /// <summary>
    /// Generic HTTP GET request
    /// </summary>
    /// <param name="uriString">URI</param>
    /// <returns>HTTP Status Code</returns>
    private HttpStatusCode HttpRequestGet(string uriString, out byte[] data)
    {
        var uri = new Uri(uriString);

        using var client = new TcpClient();
        // Connect is bounded at 5 seconds; the plain constructor used for POST has no such limit.
        if (!client.ConnectAsync(uri.Host, 80).Wait(5000))
            throw new Exception("Cannot connect to device");

        using NetworkStream networkStream =
            client
                .GetStream(); // networkstream is overriden to a closed one so we need to get the stream here
        client.SendTimeout = 5000;
        client.ReceiveTimeout = 5000;
        var resource = new StringBuilder();
        resource.AppendLine($"GET {uri.PathAndQuery} HTTP/1.1");
        // The request carries no Host header and an empty line ends it.
        resource.AppendLine(); // End of HTTP request

        byte[] byteResource = Encoding.ASCII.GetBytes(resource.ToString());
        networkStream.Write(byteResource, 0, byteResource.Length);
        networkStream.Flush();

        using var memoryStream = new System.IO.MemoryStream();
        // Reads until the device closes the connection or the 5 second receive timeout raises an
        // error.
        networkStream.CopyTo(memoryStream);
        memoryStream.Position = 0;
        data = memoryStream.ToArray();
        // Takes the text before the first carriage return, e.g. "HTTP/1.1 200 OK" yields status
        // 200.
        string? statusline = Encoding
            .ASCII
            .GetString(data)
            .Split('\r', 10, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        if (statusline is null)
            throw new Exception("Invalid response");

        string[] statusSplit = statusline.Split(' ');
        if (statusSplit.Length < 2)
            throw new Exception("Invalid response");

        if (!int.TryParse(statusSplit[1], out int status))
            throw new Exception("Invalid response");

        return (HttpStatusCode)status;
    }

    /// <summary>
    /// Generic HTTP POST request
    /// </summary>
    /// <param name="uriString">URI</param>
    /// <param name="fileContent">File content to POST</param>
    /// <returns>HTTP Status Code</returns>
    private HttpStatusCode HttpRequestPost(string uriString, byte[] fileContent)
    {
        var uri = new Uri(uriString);
        using var client = new TcpClient(uri.Host, 80);
        using NetworkStream networkStream =
            client
                .GetStream(); // networkstream is overriden to a closed one so we need to get the stream here
        // Uses 60 second timeouts instead of 5 because the device answers only after flashing.
        client.SendTimeout = 60000;
        client.ReceiveTimeout =
            60000; // flash process can take quite some time, so we need to set high timeout values

        // prepare HTTP request header
        var resource = new StringBuilder();
        // AbsolutePath drops any query string, unlike the GET request.
        resource.AppendLine($"POST {uri.AbsolutePath} HTTP/1.1");
        resource.AppendLine("Content-Length: " + fileContent.Length);
        resource.AppendLine();

        // merge header with content
        byte[] byteResource = Encoding.ASCII.GetBytes(resource.ToString());
        // Header and body go out in one write so the device receives them as one request.
        byte[] fullContent = byteResource.Concat(fileContent).ToArray();

        networkStream.Write(fullContent, 0, fullContent.Length);
        networkStream.Flush();
        using var memoryStream = new System.IO.MemoryStream();
        networkStream.CopyTo(memoryStream);
        memoryStream.Position = 0;

        byte[] responsedata = memoryStream.ToArray();
        string? statusline = Encoding
            .ASCII
            .GetString(responsedata)
            .Split('\r', 10, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        if (statusline is null)
            throw new Exception("Invalid response");

        string[] statusSplit = statusline.Split(' ');
        if (statusSplit.Length < 2)
            throw new Exception("Invalid response");

        if (!int.TryParse(statusSplit[1], out int status))
            throw new Exception("Invalid response");

        return (HttpStatusCode)status;
    }
}
