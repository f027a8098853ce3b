using Microsoft.AspNetCore.Http;
using SyleMex_webservice.Common;
using Xunit;

namespace HiNC.Tests;

/// <summary>The request guards that keep other sites' pages from driving the web service.</summary>
public class RequestGuardTests
{
    private static HttpRequest Request(string method, string path, params (string Name, string Value)[] headers)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = method;
        context.Request.Path = path;
        context.Request.Host = new HostString("127.0.0.1:5000");
        foreach (var (name, value) in headers) context.Request.Headers[name] = value;
        return context.Request;
    }

    [Fact]
    public void CrossSiteEvidence_RefusesOtherSitesButLetsOwnPagesAndNavigationThrough()
    {
        Assert.Null(CrossSiteRequestGuard.CrossSiteEvidence(Request("POST", "/api/Project/new", ("Sec-Fetch-Site", "same-origin"))));
        Assert.Equal("Sec-Fetch-Site: cross-site",
            CrossSiteRequestGuard.CrossSiteEvidence(Request("POST", "/api/Project/new", ("Sec-Fetch-Site", "cross-site"))));
        // A user opening a page from elsewhere is a navigation, not a call of the API.
        Assert.Null(CrossSiteRequestGuard.CrossSiteEvidence(Request("GET", "/index.html",
            ("Sec-Fetch-Site", "cross-site"), ("Sec-Fetch-Mode", "navigate"), ("Sec-Fetch-Dest", "document"))));
        Assert.NotNull(CrossSiteRequestGuard.CrossSiteEvidence(Request("GET", "/api/host/notices",
            ("Sec-Fetch-Site", "cross-site"), ("Sec-Fetch-Mode", "navigate"), ("Sec-Fetch-Dest", "document"))));
        // Without Sec-Fetch-Site the Origin decides.
        Assert.Null(CrossSiteRequestGuard.CrossSiteEvidence(Request("POST", "/api/x", ("Origin", "http://127.0.0.1:5000"))));
        Assert.Equal("Origin: http://evil.example",
            CrossSiteRequestGuard.CrossSiteEvidence(Request("POST", "/api/x", ("Origin", "http://evil.example"))));
    }
}
