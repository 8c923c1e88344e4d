/*
 * Builds one VLESS access link over xhttp with TLS in which only host, port and the
 * percent-encoded remark after the '#' vary, while every query parameter stays fixed.
 */
namespace GalraVio.Tests;

/// <summary>Access links shared by the tests.</summary>
internal static class Links
{
    public const string Uuid = "0b5e7c2a-1d3f-4a6b-9c8d-7e6f5a4b3c2d";

    public static string For(string host, int port = 443, string remark = "%F0%9F%87%A9%F0%9F%87%AA%20Frankfurt") =>
        $"vless://{Uuid}@{host}:{port}?type=xhttp&security=tls&sni=edge.example&fp=chrome&host=cdn.example" +
        $"&path=%2Fxh&mode=packet-up&alpn=h2,http/1.1&pcs=AB12&vcn=edge.example" +
        $"&extra=%7B%22xPaddingBytes%22%3A%22100-1000%22%7D#{remark}";
}
