// Part of the stand-ins (stubs/): a small HttpListener loop shared by the Tally and Elvolia stand-ins.
using System.Net;
using System.Text;

namespace GarleRia.Stubs;

/// <summary>Serves one HttpListener on 127.0.0.1 and hands every request to a handler.</summary>
public abstract class StubHttp
{
    private HttpListener? _listener;

    /// <summary>The port served on.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1 at the given port.</summary>
    public void Start(int port)
    {
        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await HandleAsync(ctx); }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"{GetType().Name}: {ex}");
                        try { await WriteAsync(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
                    }
                });
            }
        });
    }

    /// <summary>Stops listening.</summary>
    public void Stop() => _listener?.Close();

    /// <summary>Answers one request.</summary>
    protected abstract Task HandleAsync(HttpListenerContext ctx);

    /// <summary>The request body as bytes.</summary>
    protected static async Task<byte[]> ReadBytesAsync(HttpListenerContext ctx)
    {
        using var ms = new MemoryStream();
        await ctx.Request.InputStream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>Writes a whole answer and closes it.</summary>
    protected static async Task WriteAsync(HttpListenerContext ctx, int status, string contentType, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }
}
