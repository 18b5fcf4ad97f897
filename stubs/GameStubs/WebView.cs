/*
 * Stand-in for the game's web view (Vuplex): the game's page is served on 127.0.0.1, scripts the
 * game runs are handed to the page in order when it polls, and what the page posts with
 * window.vuplex.postMessage reaches HandleMessageEmitted on the frame thread, from where it goes
 * on to the game.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Vuplex.WebView.Internal;

namespace Vuplex.WebView
{
    public class BaseWebView
    {
        private readonly PageServer _server;

        public BaseWebView(PageServer server) => _server = server;

        /// <summary>The game's handler for every message the page posts.</summary>
        public event Action<string>? MessageEmitted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) => MessageEmitted?.Invoke(serializedMessage);

        public void ExecuteJavaScript(string javaScript, Action<string>? callback)
        {
            _server.Send(javaScript);
            callback?.Invoke("");
        }

        /// <summary>Called once a frame: every message posted since the last frame, in order.</summary>
        public void DeliverMessages()
        {
            while (_server.TryTakeMessage(out var message)) HandleMessageEmitted(message);
        }
    }

    public sealed class CanvasWebViewPrefab
    {
        public CanvasWebViewPrefab(BaseWebView webView) => WebView = webView;

        public BaseWebView WebView { get; }
    }
}

namespace Vuplex.WebView.Internal
{
    /// <summary>
    /// GET / answers the page, GET /poll the scripts waiting for it (a JSON array), and POST
    /// /message queues what the page posted. Loading the page anew drops scripts meant for the old one.
    /// </summary>
    public sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _page;
        private readonly ConcurrentQueue<string> _scripts = new();
        private readonly ConcurrentQueue<string> _messages = new();

        public PageServer(int port, string page)
        {
            _page = page;
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        public void Send(string script) => _scripts.Enqueue(script);

        public bool TryTakeMessage(out string message) => _messages.TryDequeue(out message!);

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                try { Answer(context); }
                catch (Exception ex) when (ex is HttpListenerException or IOException) { }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = "", type = "text/plain";
            switch (request.HttpMethod, request.Url!.AbsolutePath)
            {
                case ("GET", "/"):
                    _scripts.Clear();
                    (body, type) = (_page, "text/html; charset=utf-8");
                    break;
                case ("GET", "/poll"):
                    var scripts = new List<string>();
                    while (_scripts.TryDequeue(out var script)) scripts.Add(script);
                    (body, type) = (JsonSerializer.Serialize(scripts), "application/json");
                    break;
                case ("POST", "/message"):
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) _messages.Enqueue(reader.ReadToEnd());
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
