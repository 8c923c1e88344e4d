/*
 * Domain suffixes of common ad and tracking networks, rejected by the core when ad blocking is on.
 */
namespace GalraVio.Core.Tunnel;

public static class AdBlockList
{
    public static readonly string[] Domains =
    [
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "adservice.google.com",
        "adnxs.com", "adsrvr.org", "criteo.com", "taboola.com", "outbrain.com", "moatads.com",
        "amazon-adsystem.com", "ads.yahoo.com", "adfox.ru", "an.yandex.ru",
    ];
}
