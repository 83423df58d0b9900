// Stand-in for the PDXpert server, which can't be had here. It signs users in on POST /Login
// (503 while still starting, 403 for a bad login, else a Token), hands out the client app as a zip
// on GET /App.
//
// LoginServer.exe --port 8080 --app DIR --user Admin:secret [--user name:password ...]
//   [--version 1.0.0.0] [--entry-assembly FILE] [--entry-type TYPE] [--entry-method NAME]
//   [--reentry-method NAME] [--starting SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using PDXpert.Client;

namespace LoginServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var users = new Dictionary<string, string>();
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--user")
                {
                    var user = args[i + 1].Split(new[] { ':' }, 2);
                    users[user[0]] = user[1];
                }
                else options[args[i]] = args[i + 1];
            }
            string Option(string name) => options.TryGetValue("--" + name, out var value) ? value : null;
            var version = Option("version") ?? typeof(LoginService).Assembly.GetName().Version.ToString();
            var readyAt = DateTime.UtcNow.AddSeconds(double.Parse(Option("starting") ?? "0"));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + Option("port") + "/");
            listener.Start();
            Console.WriteLine("Listening on port " + Option("port"));

            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var status = 200;
                var answer = "";
                switch (context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath)
                {
                    case "POST /Login":
                        var request = (LoginService.Request)new DataContractSerializer(typeof(LoginService.Request))
                            .ReadObject(XmlReader.Create(new StringReader(body)));
                        var secondsLeft = Math.Ceiling((readyAt - DateTime.UtcNow).TotalSeconds);
                        if (secondsLeft > 0)
                        {
                            status = 503;
                            context.Response.Headers[HttpResponseHeader.RetryAfter] = secondsLeft.ToString();
                            answer = "The server is starting.";
                        }
                        else if (!users.TryGetValue(request.UserName ?? "", out var password) || password != request.Password)
                        {
                            status = 403;
                            answer = "Login failed for user '" + request.UserName +
                                "'. The specified login name or password is not valid";
                        }
                        else
                        {
                            answer = new LoginService.Token
                            {
                                Value = Guid.NewGuid().ToString(), Version = version,
                                EntryAssemblyName = Option("entry-assembly"), EntryTypeFullName = Option("entry-type"),
                                EntryMethod = Option("entry-method"), ReentryMethod = Option("reentry-method")
                            }.Serialize();
                        }
                        Console.WriteLine("Login " + request.UserName + ": " + status);
                        break;
                    case "GET /App":
                        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
                        ZipFile.CreateFromDirectory(Option("app"), zip);
                        context.Response.Close(File.ReadAllBytes(zip), true);
                        File.Delete(zip);
                        continue;
                    default:
                        status = 404;
                        break;
                }
                context.Response.StatusCode = status;
                context.Response.Close(Encoding.UTF8.GetBytes(answer), true);
            }
        }
    }
}
