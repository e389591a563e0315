/*
 * Runs HccCommunicationService against Device on the loopback address, starting the device before
 * each call. Afterwards each test awaits the device task, which yields the bytes the service sent
 * and ensures the listener has stopped before the port is used again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HccServiceTool.Tests;

/// <summary>
/// These tests listen on ports 80 and 12012, so they never run at once.
/// </summary>
[Collection("Device")]
public class HccCommunicationServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so a TCP connection kept by the service is only
    /// shared within one test.
    /// </summary>
    private readonly HccCommunicationService _service = new();

    [Fact]
    public async Task RequestGenericAsyncSendsGetAndReturnsReplyOrThrows()
    {
        const string reply = "HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\npong";
        Task<byte[]> device = Device.ServeHttpAsync(reply);
        string text = await _service.RequestGenericAsync("http://127.0.0.1/system/set?language=1");
        Assert.Equal(reply, text);
        // The request line carries just the path and query; replacing CR LF makes the check pass
        // with either line ending.
        Assert.Equal("GET /system/set?language=1 HTTP/1.1\n\n", Encoding.ASCII.GetString(await device).Replace("\r\n", "\n"));

        device = Device.ServeHttpAsync("HTTP/1.1 404 Not Found\r\n\r\n");
        // A non-2xx status throws, and the message names the HttpStatusCode member.
        var notFound = await Assert.ThrowsAsync<Exception>(() => _service.RequestGenericAsync("http://127.0.0.1/ping"));
        Assert.Equal("HTTP GET returned NotFound", notFound.Message);
        await device;

        // A reply with no status line gives "Invalid response".
        device = Device.ServeHttpAsync("garbage");
        var invalid = await Assert.ThrowsAsync<Exception>(() => _service.RequestGenericAsync("http://127.0.0.1/ping"));
        Assert.Equal("Invalid response", invalid.Message);
        await device;
    }

    [Fact]
    public async Task RequestGenericRawAsyncKeepsBinaryBodyAndStatusRequestDoesNotThrow()
    {
        // The body bytes are not valid ASCII, so an exact match shows the raw call does no text
        // decoding.
        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n").Concat(new byte[] { 0, 0x0d, 0xff, 0x80, 0x0a }).ToArray();
        // ServeAsync is used directly, as ServeHttpAsync encodes a string as ASCII and could not
        // carry 0xff or 0x80.
        Task<byte[]> device = Device.ServeAsync(80, reply, Device.HttpRequestComplete);
        Assert.Equal(reply, await _service.RequestGenericRawAsync("http://127.0.0.1/file/flash2pc/a.bin"));
        await device;

        device = Device.ServeHttpAsync("HTTP/1.1 404 Not Found\r\n\r\n");
        // The status request returns the 404 instead of throwing.
        Assert.Equal(HttpStatusCode.NotFound, await _service.RequestGenericStatusAsync("http://127.0.0.1/ping"));
        await device;
    }

    [Fact]
    public async Task PostGenericAsyncSendsOneRequestWithBody()
    {
        Task<byte[]> device = Device.ServeHttpAsync("HTTP/1.1 201 Created\r\n\r\n");
        HttpStatusCode status = await _service.PostGenericAsync("http://127.0.0.1/firmware/update/settings.set?x=1", Encoding.ASCII.GetBytes("A=1\r\n"));
        Assert.Equal(HttpStatusCode.Created, status);
        string request = Encoding.ASCII.GetString(await device).Replace("\r\n", "\n");
        // The expected request line has the path without the query; Content-Length 5 counts
        // "A=1\r\n", and the device waits for those 5 body bytes.
        Assert.Equal("POST /firmware/update/settings.set HTTP/1.1\nContent-Length: 5\n\nA=1\n", request);
    }

    [Fact]
    public async Task SendTcpCommandKeepsOneConnectionToPort12012PerAddress()
    {
        byte[] reply = { 1, 2, 3 };
        // Each command is two bytes, a character and a number. The device accepts a single
        // connection and serves two exchanges, so the second call succeeds only if that connection
        // is reused.
        Task<byte[]> device = Device.ServeAsync(12012, reply, d => d.Length >= 2, 2);
        Assert.Equal(reply, await _service.SendTcpCommandAndReceiveResponse("127.0.0.1", 'B', 17));
        Assert.Equal(reply, await _service.SendTcpCommandAndReceiveResponse("127.0.0.1", 'B', 18));
        Assert.Equal(new byte[] { (byte)'B', 17, (byte)'B', 18 }, await device);

        // Another device gets its own connection, not the kept one: nothing listens on 127.0.0.2.
        await Assert.ThrowsAnyAsync<SocketException>(() => _service.SendTcpCommandAndReceiveResponse("127.0.0.2", 'B', 19));
    }
}
