// Stand-in for the programs this service calls over HTTP: the central server (update lists,
// archives, sendMessage), the data manager API (Message/sendMessage), the local RCM API
// (CheckBackhaulStatus, StartBackhaul, SyncRCM), the local RCCP API (PulsarFunctionCheck) and the
// module API (AddServiceMonitorIdForModuleIfNull). It listens on 127.0.0.1 at the given port and
// serves the given data folder; messages and calls are appended to calls.log in that folder.
// Usage: dotnet run --project stubs/StandInServer -- <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public class StandInServer
{
    /// <summary>One entry of the data folder's index.json: an archive and whether it is released.</summary>
    public class Archive
    {
        public string Key { get; set; }
        public string ModuleId { get; set; }
        public long Revision { get; set; }
        public string ZipFileName { get; set; }
        public bool IsReleased { get; set; }
    }

    readonly HttpListener Listener = new HttpListener();
    readonly string DataFolder;
    readonly object CallsLock = new object();
    bool BackhaulStarted;

    public static void Main(string[] args)
    {
        StandInServer server = new StandInServer(int.Parse(args[0]), args[1]);
        server.Start();
        Console.WriteLine($"Stand-in server on http://127.0.0.1:{args[0]}/ serving {server.DataFolder}");
        Thread.Sleep(Timeout.Infinite);
    }

    public StandInServer(int port, string dataFolder)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        Listener.Start();
        Task.Run(() =>
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = Listener.GetContext(); } catch (Exception) { return; }
                Task.Run(() => Handle(context));
            }
        });
    }

    public void Stop()
    {
        Listener.Close();
    }

    void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath.Trim('/');
        string body = new StreamReader(request.InputStream).ReadToEnd();
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {body}");
        int status = 200;
        string answer = "true";
        byte[] file = null;
        switch (path)
        {
            case "":
                answer = "OK";
                break;
            case "api/action/GetUpdateZIPTypeList":
                answer = JsonSerializer.Serialize(Index().Where(a => a.Key == request.QueryString["Key"]).Select(a => a.ModuleId).Distinct());
                break;
            case "api/action/GetUpdateArchiveDetails":
                answer = JsonSerializer.Serialize(ArchiveDetails(request.QueryString["GUID"], request.QueryString["IsReleasedOnly"], request.QueryString["CurrentRevision"], request.QueryString["ModuleType"]));
                break;
            case "api/action/CheckBackhaulStatus":
                answer = BackhaulStarted ? "True" : "False";
                break;
            case "api/action/StartBackhaul":
                Record(request, body);
                BackhaulStarted = true;
                break;
            case "api/action/sendMessage":
            case "Message/sendMessage":
            case "api/action/SyncRCM":
            case "api/action/PulsarFunctionCheck":
            case "api/action/AddServiceMonitorIdForModuleIfNull":
                Record(request, body);
                break;
            default:
                string filePath = Path.GetFullPath(Path.Combine(DataFolder, path));
                if (filePath.StartsWith(DataFolder + Path.DirectorySeparatorChar) && File.Exists(filePath))
                {
                    file = File.ReadAllBytes(filePath);
                }
                else
                {
                    status = 404;
                    answer = "Not found";
                }
                break;
        }
        byte[] content = file ?? Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(content, 0, content.Length);
        context.Response.Close();
    }

    List<Archive> Index()
    {
        return JsonSerializer.Deserialize<List<Archive>>(File.ReadAllText(Path.Combine(DataFolder, "index.json")));
    }

    /// <summary>
    /// The revisions of one module (ModuleType 1) or app (ModuleType 2), released ones only when
    /// asked, above CurrentRevision when given, each with the MD5 of the file served.
    /// </summary>
    IEnumerable<object> ArchiveDetails(string guid, string isReleasedOnly, string currentRevision, string moduleType)
    {
        string key = moduleType == "2" ? "Apps" : "Module";
        long revision = string.IsNullOrEmpty(currentRevision) ? long.MinValue : long.Parse(currentRevision);
        return Index()
            .Where(a => a.Key == key && a.ModuleId == guid && a.Revision > revision && (a.IsReleased || !bool.Parse(isReleasedOnly ?? "false")))
            .Select(a => new
            {
                a.ModuleId,
                a.Revision,
                a.ZipFileName,
                UpdateArchiveMd5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(Path.Combine(DataFolder, "UpdateZIP", a.Key, a.ModuleId, a.Revision.ToString(), a.ZipFileName))))
            })
            .ToList();
    }

    void Record(HttpListenerRequest request, string body)
    {
        // The query is written as the parameters the server reads from it, decoded.
        string query = string.Join("&", request.QueryString.AllKeys.Select(k => $"{k}={request.QueryString[k]}"));
        lock (CallsLock)
        {
            File.AppendAllText(Path.Combine(DataFolder, "calls.log"), $"{DateTime.UtcNow:O} {request.HttpMethod} {request.Url.AbsolutePath}{(query == "" ? "" : "?" + query)} {body}{Environment.NewLine}");
        }
    }
}
