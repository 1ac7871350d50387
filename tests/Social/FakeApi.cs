/*
 * Fake HTTP handler that records each request and answers from a route table keyed by "METHOD
 * path". Client builds a real ApiClient whose own unauthorized handler sits in front of this fake.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Tests;

/// <summary>HTTP stand-in for the app's ApiClient: routes "METHOD path" to replies and records every call.</summary>
sealed class FakeApi : HttpMessageHandler
{
    /// <summary>
    /// Each entry holds the key, the raw query (with its "?"), the body text, and the Authorization
    /// header's parameter.
    /// </summary>
    public readonly List<(string Key, string Query, string Body, string? Auth)> Calls = new();
    readonly Dictionary<string, Func<string, HttpResponseMessage>> _routes = new();

    /// <summary>
    /// Registering a key again replaces its reply, which lets a test change an answer partway
    /// through.
    /// </summary>
    public FakeApi On(string key, Func<string, HttpResponseMessage> reply) { _routes[key] = reply; return this; }
    public FakeApi Json(string key, object? body, HttpStatusCode code = HttpStatusCode.OK) =>
        On(key, _ => new HttpResponseMessage(code) { Content = JsonContent.Create(body) });
    public FakeApi Code(string key, HttpStatusCode code, string text = "") =>
        On(key, _ => new HttpResponseMessage(code) { Content = new StringContent(text) });

    public (string Key, string Query, string Body, string? Auth) Last(string key) => Calls.Last(c => c.Key == key);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        var body = r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct);
        var path = r.RequestUri!.AbsolutePath["/api/".Length..];
        var key = r.Method.Method + " " + path;
        Calls.Add((key, r.RequestUri.Query, body, r.Headers.Authorization?.Parameter));
        // A request with no matching route gets 404 with no content.
        return _routes.TryGetValue(key, out var f) ? f(body) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    /// <summary>An ApiClient whose two HTTP clients keep its own 401 handler but talk to this fake.</summary>
    public ApiClient Client(string? token = "t0")
    {
        var api = new ApiClient();
        var handler = typeof(ApiClient).GetNestedType("UnauthorizedHandler", BindingFlags.NonPublic)!;
        foreach (var name in new[] { "_http", "_httpFast" })
        {
            // Each of the two HttpClients gets its own unauthorized handler, with this fake as its
            // inner handler.
            var h = (DelegatingHandler)Activator.CreateInstance(handler, api)!;
            h.InnerHandler = this;
            typeof(ApiClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(api, new HttpClient(h) { BaseAddress = new Uri("http://fake/api/") });
        }
        // A null token leaves the client signed out.
        if (token != null) api.SetTokenAsync(token).GetAwaiter().GetResult();
        return api;
    }
}
