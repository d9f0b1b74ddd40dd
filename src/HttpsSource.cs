using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace ObmeMex;

/// <summary>
/// Reads update files from the address that the UpdateAddress setting names.
/// </summary>
internal sealed class HttpsSource : IUpdateSource
{
    public Stream Open(string relativeUrl)
    {
        Uri address = new(ConfigurationManager.AppSettings["UpdateAddress"] ?? throw new ConfigurationErrorsException("Adresa actualizărilor lipsește din configurare."));
        using WebClient client = new();
        return client.OpenRead(new Uri(address, relativeUrl));
    }
}
