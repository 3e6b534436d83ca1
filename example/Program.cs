// A caller of csHttpLib: dotnet run --project example -- METHOD URL [BODY]
using System;
using System.Net;
using csHttpLib;

// Opens a request from the command-line method and URL, sends any third argument as plain text,
// and prints status, final URI, headers and body, or the error after a WebException.
using (var http = new CSHTTP())
{
    http.Open(args[0], args[1]);
    if (args.Length > 2)
    {
        http.SetRequestHeader("Content-Type", "text/plain; charset=utf-8");
    }
    try
    {
        http.Send(args.Length > 2 ? args[2] : "");
        Console.WriteLine($"{http.Status} {http.StatusText}");
        Console.WriteLine(http.ResponseUri);
        Console.WriteLine(http.GetAllResponseHeaders());
        Console.WriteLine(http.ResponseText);
    }
    catch (WebException)
    {
        Console.WriteLine($"{http.ErrorMessage} ({http.ErrorCode})");
    }
}
