/*
 * Exercises CSHTTP against a local HttpListener that each test instance starts on a free loopback
 * port. Answer first records the method, X-Test header, Content-Length and body in fields. It then
 * replies by path: a 307 to echo, a 404, a delayed reply, a Basic login check, or an echo of
 * method and body. Tests compare CSHTTP's status, text, headers and error fields with those
 * recorded values.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using csHttpLib;
using Xunit;

namespace csHttpLib.Tests
{
    // Each test starts its own HttpListener on 127.0.0.1 at a free port; it records what it saw last.
    public class CSHTTPTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// HttpListener accepts only prefixes ending in a slash, so paths such as echo are appended
        /// straight after it.
        /// </summary>
        private readonly string url = $"http://127.0.0.1:{FreePort()}/";
        /// <summary>
        /// Overwritten by every request; Answer sets them before replying, so a synchronous Send
        /// returns after they are set.
        /// </summary>
        private string method, header, contentLength;
        private byte[] body;

        public CSHTTPTests()
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // Closing the listener in Dispose makes the awaited call fail, which ends this loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // Each request gets its own task, so a delayed slow reply does not hold up the
                    // next accept.
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var received = new MemoryStream();
            request.InputStream.CopyTo(received);
            (method, header, contentLength, body) = (request.HttpMethod, request.Headers["X-Test"], request.Headers["Content-Length"], received.ToArray());
            // The echo is the method, a space and the UTF-8 body: a POST of héllo gives POST
            // héllo, and a bodyless GET gives GET and a space.
            var text = method + " " + Encoding.UTF8.GetString(body);
            switch (request.Url.AbsolutePath)
            {
                // A 307 asks the client to repeat the same method and body at echo, so the first
                // test sees POST and héllo recorded there.
                case "/redirect":
                    response.StatusCode = 307;
                    response.RedirectLocation = url + "echo";
                    break;
                case "/missing":
                    response.StatusCode = 404;
                    text = "not here";
                    break;
                case "/slow":
                    // Waits ms milliseconds, then echoes; 3000 outlasts both the 300 ms timeout
                    // and the 200 ms wait used by the tests.
                    await Task.Delay(int.Parse(request.QueryString["ms"]));
                    break;
                case "/login":
                    // Only the exact Basic header for user:secret reaches the echo; anything else,
                    // even no header, gets 401 with a challenge.
                    if (request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")))
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
                        text = "log in";
                    }
                    break;
            }
            response.AddHeader("X-Answer", "yes");
            try
            {
                response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
                response.Close();
            }
            catch (Exception)
            {
                // the client has gone: aborted or timed out
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void SendPassesMethodHeaderAndTextAndReadsTheAnswer()
        {
            var http = new CSHTTP();
            http.Open("POST", url + "redirect");
            http.SetRequestHeader("X-Test", "one");
            http.Send("héllo");
            Assert.Equal(("POST", "one", "héllo"), (method, header, Encoding.UTF8.GetString(body)));
            Assert.Equal((200, "OK", "POST héllo"), (http.Status, http.StatusText, http.ResponseText));
            Assert.Equal("yes", http.GetResponseHeader("X-Answer"));
            Assert.Contains("X-Answer: yes", http.GetAllResponseHeaders());
            Assert.Equal(url + "echo", http.ResponseUri);
            http.Dispose();
            // After Dispose the response is gone, and both header getters give an empty string
            // rather than throwing.
            Assert.Equal("", http.GetResponseHeader("X-Answer"));
            Assert.Equal("", http.GetAllResponseHeaders());
        }

        [Fact]
        public void SendVarBinarySendsTheBytesOrNothing()
        {
            var http = new CSHTTP();
            var bytes = new byte[] { 0, 255, 128, 10, 13 };
            http.Open("PUT", url + "echo");
            http.SendVarBinary(bytes);
            Assert.Equal(bytes, body);
            http.Open("POST", url + "echo");
            // With no argument an empty body is sent, which the listener sees as Content-Length 0.
            http.SendVarBinary();
            Assert.Equal("0", contentLength);
            Assert.Equal(200, http.Status);
            Assert.True(http.WaitForResponse(1000));
        }

        [Fact]
        public void AnErrorAnswerIsReadWithoutThrowing()
        {
            var http = new CSHTTP();
            http.Open("GET", url + "missing");
            http.Send();
            Assert.Equal((404, "Not Found", "not here"), (http.Status, http.StatusText, http.ResponseText));
            // A 404 comes back as a normal answer: Send does not throw and isWebError stays false.
            Assert.False(http.isWebError);
        }

        [Fact]
        public void NoAnswerThrowsAndSetsTheError()
        {
            var http = new CSHTTP();
            http.Open("GET", $"http://127.0.0.1:{FreePort()}/");
            var refused = Assert.Throws<WebException>(() => http.Send());
            Assert.True(http.isWebError);
            // ErrorCode is the WebExceptionStatus of the thrown exception as an int, and
            // ErrorMessage is its message.
            Assert.Equal(((int)refused.Status, refused.Message), (http.ErrorCode, http.ErrorMessage));
            http.TimeOut = 300;
            http.Open("GET", url + "slow?ms=3000");
            Assert.Throws<WebException>(() => http.Send());
            Assert.Equal((int)WebExceptionStatus.Timeout, http.ErrorCode);
        }

        [Fact]
        public void WaitForResponseWaitsForAnAsynchronousAnswer()
        {
            var http = new CSHTTP();
            // The third argument true makes Send return before the answer arrives, so
            // WaitForResponse decides when it is read.
            http.Open("GET", url + "slow?ms=300", true);
            http.Send();
            Assert.True(http.WaitForResponse());
            Assert.Equal((200, "GET "), (http.Status, http.ResponseText));
            http.Open("GET", url + "slow?ms=3000", true);
            http.Send();
            Assert.False(http.WaitForResponse(200));
        }

        [Fact]
        public void AbortEndsAnAsynchronousRequest()
        {
            var http = new CSHTTP();
            http.Open("GET", url + "slow?ms=3000", true);
            http.Send();
            http.Abort();
            // Abort ends the wait as a finished request, with the cancellation recorded as the
            // error.
            Assert.True(http.WaitForResponse());
            Assert.True(http.isWebError);
            Assert.Equal((int)WebExceptionStatus.RequestCanceled, http.ErrorCode);
        }

        [Fact]
        public void SetCredentialsAnswersALogin()
        {
            var http = new CSHTTP();
            http.Open("GET", url + "login");
            http.SetCredentials("user", "secret");
            http.Send();
            Assert.Equal((200, "GET "), (http.Status, http.ResponseText));
            http.Open("GET", url + "login");
            http.SetCredentials("user", "wrong");
            http.Send();
            Assert.Equal((401, "log in"), (http.Status, http.ResponseText));
        }
    }
}
