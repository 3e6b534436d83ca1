/*
 * Wraps a Rebex HTTP request in an object that holds the request and its last result as state. The
 * constructor configures a shared HttpRequestCreator, Open builds a request from it,
 * SetRequestHeader and SetCredentials adjust that request, and Send or SendVarBinary write the
 * body and fetch the response. Results go into public properties (Status, StatusText,
 * ResponseText, ResponseUri) rather than return values, and because the request is null until Open
 * runs, Open must come before every other request call. An error status from the server is
 * recorded without throwing, while transport and other failures set isWebError or isError, fill
 * ErrorCode and ErrorMessage, and are rethrown. With Async set, Send returns at once and
 * WaitForResponse polls a volatile flag that a background task sets.
 */
using System;
using System.Net;
using System.Text;
using Rebex;
using Rebex.Net;
using System.Threading.Tasks;
using System.IO;
using System.Net.Security;

namespace csHttpLib
{
    public class CSHTTP : IDisposable
    {




        public string Version { get; protected set; } = "1.4.240104.4";

        public string Author { get; protected set; } = "Alex Example";


        /// <summary>
        /// Set when an exception other than WebException occurs, and cleared at the start of each
        /// send, like isWebError.
        /// </summary>
        public bool isError { get; protected set; } = false;

        /// <summary>
        /// Set only when a WebException carries no server response, such as a failed connection or
        /// a timeout.
        /// </summary>
        public bool isWebError { get; protected set; } = false;

        /// <summary>
        /// Holds the WebExceptionStatus value as an int for web failures, or the exception's
        /// HResult otherwise; a new send does not reset it.
        /// </summary>
        public int ErrorCode { get; protected set; } = 0;

        /// <summary>
        /// Stays 0 until a response, or an error response with a status, arrives.
        /// </summary>
        public int Status { get; protected set; } = 0;

        public string ErrorMessage { get; protected set; } = "";

        public string ResponseText { get; protected set; } = "";

        public string StatusText { get; protected set; } = "";

        public string ResponseUri { get; protected set; } = "";

        /// <summary>
        /// Milliseconds; copied into request.Timeout on every send, and used by WaitForResponse
        /// when it is given 0.
        /// </summary>
        public int TimeOut { get; set; } = 60000; //60 seconds


        public bool Async { get; protected set; } = false;

        public string Url { get; protected set; } = "";




        private RequestMemento memento;

        private Stream ResponseStream;


        public CSHTTP()
        {

            // Assigned before any Rebex object is created in this constructor.
            Licensing.Key = @"YOUR_REBEX_LICENSE_KEY";

            creator = new HttpRequestCreator();
            creator.Register();

            // The flags combine, so only TLS 1.0, 1.1 and 1.2 may be negotiated.
            creator.Settings.SslAllowedVersions = TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12;

            // ServicePointManager is process-wide, so this handler affects every .NET WebRequest
            // in the process and accepts a certificate only when no policy error was found; each
            // CSHTTP that is constructed adds one more handler.
            ServicePointManager.ServerCertificateValidationCallback +=
            (sender, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            creator.Settings.SslAcceptAllCertificates = false;
            // Lets a redirect move from HTTPS to HTTP.
            creator.Settings.AllowRedirectDowngrade = true;

            memento = new RequestMemento();
        }

        /// <summary>
        /// Replaces any earlier request, so headers and credentials must be set again after each
        /// call; the memento still keeps headers from earlier calls, because its Open does not
        /// clear them.
        /// </summary>
        public void Open(string Method, string url, bool async = false)
        {
            request = creator.Create(url);
            request.Method = Method;
            memento.Open(Method, url, async);
            Url = url;
            Async = async;
        }


        /// <summary>
        /// Needs a prior Open, since request is null until then.
        /// </summary>
        public void SetCredentials(string UserName, string Password, byte Flags = 0) { request.Credentials = new NetworkCredential(UserName, Password); }

        public void Abort() {
            request.Abort();
        }


        private HttpRequest request;
        private HttpRequestCreator creator;
        private HttpResponse response;


        /// <summary>
        /// Before Open the header reaches only the memento, because request is still null.
        /// </summary>
        public void SetRequestHeader(string Header, string Value)
        {
            request?.Headers.Add(Header, Value);
            memento?.Headers.Add(Header, Value);
        }

        /// <summary>
        /// Returns an empty string when no response exists or the header is absent. response is
        /// assigned only on success paths, so after an error status these headers come from an
        /// earlier successful response, or are empty.
        /// </summary>
        public string GetResponseHeader(string chname)
        {
            return response?.Headers.Get(chname) ?? "";
        }

        /// <summary>
        /// Gets all headers associated with the object
        /// </summary>
        /// <returns>A string variable containing all headers</returns>
        public string GetAllResponseHeaders()
        {
            return response?.Headers.ToString() ?? "";
        }

        /// <summary>
        /// Sends raw bytes and always waits synchronously, whatever Async is. A null array sends no
        /// body with ContentLength 0, while an empty array opens the request stream and writes
        /// nothing.
        /// </summary>
        public void SendVarBinary(byte[] _value=null)
        {
            isWebError = false;
            isError = false;
            try
            {
                request.Timeout = TimeOut;

                //send it if it is specified
                if (_value!=null)
                {
                    Stream reqstream = request.GetRequestStream();
                    request.ContentLength = _value.Length;
                    reqstream.Write(_value, 0, _value.Length);
                    reqstream.Close();
                }
                else
                {
                    request.ContentLength = 0;
                }

                response = (HttpResponse)request.GetResponse();
                // StreamReader decodes the body as UTF-8 unless a byte order mark says otherwise,
                // and ReadToEnd holds all of it in memory.
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    this.ResponseText = reader.ReadToEnd();
                }
                ResponseStream = response.GetResponseStream();
                Status = (int)response.StatusCode;
                this.StatusText = response.StatusDescription;
                // ResponseUri gives the final address after redirects, so it can differ from Url.
                ResponseUri = response.ResponseUri.ToString();
                // Set even on this synchronous path, so a later WaitForResponse returns true at
                // once.
                _WaitForResponse = true;
            }
            catch (WebException webEx)
            {
                // A WebException with a response means the server answered with an error status
                // such as 404. Its body and status are stored and the call returns normally, so
                // callers must check Status.
                if (webEx.Response != null)
                {
                    using (var reader = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        this.ResponseText = reader.ReadToEnd();
                    }
                    Status = (int)((HttpResponse)webEx.Response).StatusCode;
                    this.StatusText = ((HttpResponse)webEx.Response).StatusDescription;
                    _WaitForResponse = true;
                }
                else
                {
                    // No response at all, so the failure is recorded and rethrown to the caller.
                    isWebError = true;
                    ErrorMessage = webEx.Message;
                    ErrorCode = (int)webEx.Status;
                    _WaitForResponse = true;
                    throw;
                }
            }
            catch (Exception eEx)
            {
                // Catches only failures that are not a WebException, because an exception rethrown
                // from the sibling catch above does not enter this one.
                isError = true;
                ErrorMessage = eEx.Message;
                ErrorCode = eEx.HResult;
                _WaitForResponse = true;
                throw;
            }
        }



        /// <summary>
        /// Shared between the background task in Send and WaitForResponse. It starts false, so a
        /// WaitForResponse before any send waits the full timeout and returns false.
        /// </summary>
        private volatile bool _WaitForResponse = false;
        /// <summary>
        /// Blocks execution of next line while response is fulfilled
        /// </summary>
        /// <param name="timeout">Optional timeout parameter, defaults to maximum allowed timeout</param>
        /// <returns>A boolean value if the operation is completed within timeout period</returns>
        public bool WaitForResponse(int timeout = 0)
        {
            // A timeout of 0 selects TimeOut, so with the default 60000 a plain WaitForResponse()
            // spins for up to 60 seconds. SpinUntil treats -1 as no limit and rejects other
            // negative values.
            System.Threading.SpinWait.SpinUntil(() => _WaitForResponse, timeout == 0 ? TimeOut : timeout);
            // Also true when the request failed, so check isError and isWebError afterwards.
            return _WaitForResponse;
        }
        /// <summary>
        /// Sends the request to the server
        /// </summary>
        /// <param name="cValue">Optional string parameter to POST</param>
        public void Send(string cValue = "")
        {
            isWebError = false;
            isError = false;
            try
            {
                request.Timeout = TimeOut;

                //send it if it is specified
                if (!string.IsNullOrEmpty(cValue))
                {
                    // ContentLength counts UTF-8 bytes, not characters: "héllo" is 5 characters
                    // but 6 bytes.
                    var data = Encoding.UTF8.GetBytes(cValue);
                    var rstream = request.GetRequestStream();
                    request.ContentLength = data.Length;
                    rstream.Write(data, 0, data.Length);
                    rstream.Close();
                }
                else
                {
                    request.ContentLength = 0;
                }


                if (Async)
                {
                    // Cleared before the task starts, so WaitForResponse cannot return on the flag
                    // left by a previous send.
                    _WaitForResponse = false;
                    // The task is neither awaited nor stored. Send returns immediately, and
                    // exceptions rethrown inside the task fault it instead of reaching the caller,
                    // who learns of them only through the error properties.
                    Task.Run(async () =>
                    {
                        try
                        {
                            response = (HttpResponse)await request.GetResponseAsync();
                            using (var sr = new StreamReader(response.GetResponseStream()))
                                {
                                this.ResponseText = sr.ReadToEnd();
                                }
                            this.ResponseStream = response.GetResponseStream();
                            Status = (int)response.StatusCode;
                            this.StatusText = response.StatusDescription;
                            ResponseUri = response.ResponseUri.ToString();

                                _WaitForResponse = true;
                        }
                            catch (WebException ee)
                        {
                            // Same handling as the synchronous path: an error status is stored
                            // without setting a failure flag.
                            if (ee.Response != null)
                            {
                                using (var sr = new StreamReader(ee.Response.GetResponseStream()))
                                {
                                    this.ResponseText = sr.ReadToEnd();
                                }
                                this.Status = (int)((HttpResponse)ee.Response).StatusCode;
                                this.StatusText = ((HttpResponse)ee.Response).StatusDescription;
                                _WaitForResponse = true;
                            }
                            else
                            {
                                isWebError = true;
                                ErrorMessage = ee.Message;
                                ErrorCode = (int)ee.Status;
                                _WaitForResponse = true;
                                throw;
                            }
                        }
                        catch (Exception ex)
                        {
                            isError = true;
                            ErrorMessage = ex.Message;
                            ErrorCode = ex.HResult;
                            _WaitForResponse = true;
                            throw;
                        }
                    }
                    );
                }
                else
                {

                    // This synchronous path matches SendVarBinary's handling of the response.
                    response = (HttpResponse)request.GetResponse();
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        this.ResponseText = reader.ReadToEnd();
                    }
                    this.ResponseStream = response.GetResponseStream();
                    Status = (int)response.StatusCode;
                    this.StatusText = response.StatusDescription;
                    ResponseUri = response.ResponseUri.ToString();

                    _WaitForResponse = true;
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    using (var reader = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        this.ResponseText = reader.ReadToEnd();
                    }
                    Status = (int)((HttpResponse)webEx.Response).StatusCode;
                    this.StatusText = ((HttpResponse)webEx.Response).StatusDescription;
                    _WaitForResponse = true;
                }
                else
                {
                    isWebError = true;
                    ErrorMessage = webEx.Message;
                    ErrorCode = (int)webEx.Status;
                    _WaitForResponse = true;
                    throw;
                }
            }
            catch (Exception eEx)
            {
                isError = true;
                ErrorMessage = eEx.Message;
                ErrorCode = eEx.HResult;
                _WaitForResponse = true;
                throw;
            }
        }

        /// <summary>
        /// dispose de xmlrequest
        /// </summary>
        public void Dispose()
        {
            // Only the response is closed; request and creator stay referenced, and
            // SetRequestHeader copes with the nulled memento through its null-conditional call.
            response?.Close();
            response = null;
            memento = null;
            ResponseStream = null;
        }


    }
}
