using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvraNex.Core;

/// <summary>
/// The installed version, in the form NativeRelease.Compare takes: major.minor.build of the
/// program's assembly, and its revision as the build number.
/// </summary>
public static class Updates
{
    static readonly Version Installed = typeof(Updates).Assembly.GetName().Version ?? new(0, 0, 0, 0);
    public static string Current => $"{Installed.Major}.{Installed.Minor}.{Math.Max(0, Installed.Build)}";
    public static int CurrentNumber => Math.Max(0, Installed.Revision);
}

public static class NativeUpdateClient
{
    /// <summary>
    /// Null means LANNETEC has published no release for this platform and architecture.
    /// </summary>
    public static async Task<NativeRelease?> Check(string platform, string architecture, CancellationToken token, HttpMessageHandler? handler)
    {
        using var http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, handler is null) { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.GetAsync($"{CastingEnvironment.UpdateBase}{platform}-{architecture}/latest.json", HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"The update check failed ({(int)response.StatusCode}).", null, response.StatusCode);
        if (response.Content.Headers.ContentLength > 64 * 1024) throw new InvalidDataException("The update response is too large.");
        return NativeRelease.Read(await response.Content.ReadAsByteArrayAsync(token), platform, architecture);
    }
}
