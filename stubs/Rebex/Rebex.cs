// Stand-in for the Rebex HTTP client (namespaces Rebex and Rebex.Net), with only the members that
// csHttpLib calls. It is not Rebex: the real HTTP work is handed on to .NET's own HttpWebRequest.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Rebex
{
    public static class Licensing
    {
        // Only stored: the stand-in checks no key.
        public static string Key { get; set; }
    }
}

namespace Rebex.Net
{
    [Flags]
    public enum TlsVersion
    {
        TLS10 = 1,
        TLS11 = 2,
        TLS12 = 4
    }

    public class HttpRequestSettings
    {
        // .NET's HttpWebRequest has no per-request knob for the TLS versions or for redirect downgrades,
        // so these two are only stored.
        public TlsVersion SslAllowedVersions { get; set; }

        public bool SslAcceptAllCertificates { get; set; }

        public bool AllowRedirectDowngrade { get; set; }
    }

    public class HttpRequestCreator : IWebRequestCreate
    {
        public HttpRequestSettings Settings { get; } = new HttpRequestSettings();

        public void Register()
        {
            WebRequest.RegisterPrefix("http://", this);
            WebRequest.RegisterPrefix("https://", this);
        }

        public HttpRequest Create(string url)
        {
            return new HttpRequest(new Uri(url), Settings);
        }

        WebRequest IWebRequestCreate.Create(Uri uri)
        {
            return new HttpRequest(uri, Settings);
        }
    }

    public class HttpRequest : WebRequest
    {
        private readonly HttpWebRequest inner;
        private MemoryStream body;
        private readonly CancellationTokenSource abort = new CancellationTokenSource();

        internal HttpRequest(Uri uri, HttpRequestSettings settings)
        {
            // CreateHttp looks up the scheme alone, so it takes .NET's own creator, not the one registered above.
            inner = WebRequest.CreateHttp(uri);
            if (settings.SslAcceptAllCertificates)
            {
                inner.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            }
        }

        public override string Method { get => inner.Method; set => inner.Method = value; }

        public override WebHeaderCollection Headers => inner.Headers;

        public override int Timeout { get => inner.Timeout; set => inner.Timeout = value; }

        public override long ContentLength { get => inner.ContentLength; set => inner.ContentLength = value; }

        public override ICredentials Credentials { get => inner.Credentials; set => inner.Credentials = value; }

        // The caller may set ContentLength after it has taken this stream, so the body is kept until the response is asked for.
        public override Stream GetRequestStream()
        {
            return body = new MemoryStream();
        }

        public override WebResponse GetResponse()
        {
            try
            {
                if (body != null)
                {
                    using (var stream = inner.GetRequestStream())
                    {
                        stream.Write(body.ToArray());
                    }
                }
                // .NET's request takes no notice of an Abort() that comes before it is sent, so Abort() ends this wait.
                var answer = inner.GetResponseAsync();
                Task.WaitAny(new Task[] { answer }, abort.Token);
                return new HttpResponse((HttpWebResponse)answer.GetAwaiter().GetResult());
            }
            catch (OperationCanceledException)
            {
                inner.Abort();
                throw new WebException("The request was aborted.", WebExceptionStatus.RequestCanceled);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse answer)
            {
                throw new WebException(ex.Message, ex, ex.Status, new HttpResponse(answer));
            }
        }

        public override Task<WebResponse> GetResponseAsync()
        {
            return Task.Run(GetResponse);
        }

        public override void Abort()
        {
            abort.Cancel();
        }
    }

    public class HttpResponse : WebResponse
    {
        private readonly HttpWebResponse inner;

        internal HttpResponse(HttpWebResponse inner)
        {
            this.inner = inner;
        }

        public override WebHeaderCollection Headers => inner.Headers;

        public HttpStatusCode StatusCode => inner.StatusCode;

        public string StatusDescription => inner.StatusDescription;

        public override Uri ResponseUri => inner.ResponseUri;

        public override Stream GetResponseStream()
        {
            return inner.GetResponseStream();
        }

        public override void Close()
        {
            inner.Close();
        }
    }
}
