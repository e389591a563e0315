/*
 * Implements the device communication interface without any network access. Each call sleeps for
 * one second on a thread-pool thread and then returns a fixed result: text GET returns "DUMMY",
 * status and POST calls return OK, and raw GET and TCP calls return an empty byte array.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace HccServiceTool;

/// <summary>
/// DUMMY Requests HCC Device information
/// </summary>
internal class HccDummyCommunicationService : IHccCommunicationService
{
    /// <inheritdoc />
    public async Task<string> RequestGenericAsync(string uri)
    {
        // Task.Run keeps the one-second sleep off the caller's thread, so an awaiting UI stays
        // responsive during the delay.
        await Task.Run(() => { Thread.Sleep(1000); });
        return "DUMMY";
    }

    /// <inheritdoc />
    public async Task<HttpStatusCode> RequestGenericStatusAsync(string uri)
    {
        return await Task.Run(() =>
        {
            Thread.Sleep(1000);
            return HttpStatusCode.OK;
        });
    }

    /// <inheritdoc />
    public async Task<HttpStatusCode> PostGenericAsync(string uriString, byte[] fileContent)
    {
        return await Task.Run(() =>
        {
            Thread.Sleep(1000);
            return HttpStatusCode.OK;
        });
    }

    /// <inheritdoc />
    public async Task<byte[]> SendTcpCommandAndReceiveResponse(string ipAddress, char cmd, byte nr)
    {
        return await Task.Run(() =>
        {
            Thread.Sleep(1000);
            return new byte[0];
        });
    }

    /// <inheritdoc />
    public async Task<byte[]> RequestGenericRawAsync(string uri)
    {
        await Task.Run(() => { Thread.Sleep(1000); });
        return new byte[0];
    }
}
