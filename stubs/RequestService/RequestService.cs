// Stand-in for the outside request service that the AMRequestTrigger workflow step calls: an HTTP
// listener on a loopback port that takes POST /api/Request/AMRequestTrigger with
// {"OrganizationName": …, "RequestId": …}, starts that request for the organization (it keeps and
// prints the requests it started) and answers {"Result": bool, "ErrorMessage": …}.
// Usage: mono RequestService.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class RequestService
{
    readonly HttpListener listener = new HttpListener();

    /// <summary>The requests started, as organization name and request id.</summary>
    public readonly List<KeyValuePair<string, Guid>> Started = new List<KeyValuePair<string, Guid>>();

    public string Url { get; private set; }

    public RequestService(int port)
    {
        Url = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Url + "/");
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try { Answer(listener.GetContext()); }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    void Answer(HttpListenerContext context)
    {
        var serializer = new JavaScriptSerializer();
        var reply = new Dictionary<string, object> { { "Result", false }, { "ErrorMessage", null } };
        if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/Request/AMRequestTrigger")
        {
            context.Response.StatusCode = 404;
            reply["ErrorMessage"] = "Not found";
        }
        else
        {
            var request = serializer.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd());
            string organization = request.ContainsKey("OrganizationName") ? request["OrganizationName"] as string : null;
            Guid requestId;
            if (string.IsNullOrEmpty(organization))
                reply["ErrorMessage"] = "The organization name is empty.";
            else if (!request.ContainsKey("RequestId") || !Guid.TryParse(request["RequestId"] as string, out requestId) || requestId == Guid.Empty)
                reply["ErrorMessage"] = "The request id is empty.";
            else
            {
                lock (Started)
                    Started.Add(new KeyValuePair<string, Guid>(organization, requestId));
                Console.WriteLine("started request " + requestId + " for " + organization);
                reply["Result"] = true;
            }
        }
        byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(reply));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    static void Main(string[] args)
    {
        var service = new RequestService(int.Parse(args[0]));
        service.Start();
        Console.WriteLine("listening on " + service.Url + "; press Enter to stop");
        Console.ReadLine();
        service.Stop();
    }
}
