using System.Net;
using System.Threading.Tasks;

namespace HccServiceTool;

/// <summary>
/// Communication with an HCC device: HTTP on port 80 and binary commands on TCP port 12012
/// </summary>
internal interface IHccCommunicationService
{
    /// <summary>
    /// Generic HTTP GET request
    /// </summary>
    /// <param name="uri">URI</param>
    /// <returns>Whole response as text, status line and headers included</returns>
    /// <exception cref="System.Exception">Status is not 2xx, or the response is invalid</exception>
    Task<string> RequestGenericAsync(string uri);

    /// <summary>
    /// Generic HTTP GET request returning the raw response
    /// </summary>
    /// <param name="uri">URI</param>
    /// <returns>Whole response as bytes, status line and headers included</returns>
    /// <exception cref="System.Exception">Status is not 2xx, or the response is invalid</exception>
    Task<byte[]> RequestGenericRawAsync(string uri);

    /// <summary>
    /// Generic HTTP GET request returning only the status
    /// </summary>
    /// <param name="uri">URI</param>
    /// <returns>HTTP Status Code</returns>
    Task<HttpStatusCode> RequestGenericStatusAsync(string uri);

    /// <summary>
    /// Generic HTTP POST request
    /// </summary>
    /// <param name="uriString">URI</param>
    /// <param name="fileContent">File content to POST</param>
    /// <returns>HTTP Status Code</returns>
    Task<HttpStatusCode> PostGenericAsync(string uriString, byte[] fileContent);

    /// <summary>
    /// Sends a command character and number to TCP port 12012 and reads the response
    /// </summary>
    /// <param name="ipAddress">IP address of the device</param>
    /// <param name="cmd">Command character</param>
    /// <param name="nr">Command number</param>
    /// <returns>Response bytes</returns>
    Task<byte[]> SendTcpCommandAndReceiveResponse(string ipAddress, char cmd, byte nr);
}
