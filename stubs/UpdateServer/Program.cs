// Stand-in for the update server that the analyzer asks for new releases (DataAnalyzerMainControl:
// host updates.example, port 8000). It is not that server: it only answers GET requests for files
// under the folder given on the command line, for instance
//   <folder>/PlexArrayHTDataAnalyzer/Stable/PlexArrayHTDataAnalyzerRelease.txt  (the first number in it is the release's build time)
//   <folder>/PlexArrayHTDataAnalyzer/Stable/PlexArrayHTDataAnalyzerRelease.zip  (the release, with its AutoUpdate folder)
// and the same two under Preview/. Anything else gets 404.
//
// Usage: UpdateServer <folder> [port] [--all-interfaces]
//   port defaults to 8000; without --all-interfaces it listens on the loopback addresses only.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool allInterfaces = Array.IndexOf(args, "--all-interfaces") >= 0;
            string[] positional = Array.FindAll(args, a => a != "--all-interfaces");
            int port = 8000;
            if (positional.Length < 1 || positional.Length > 2 || !Directory.Exists(positional[0])
                || (positional.Length == 2 && !int.TryParse(positional[1], out port)))
            {
                Console.Error.WriteLine("Usage: UpdateServer <folder> [port] [--all-interfaces]");
                return 1;
            }
            string root = Path.GetFullPath(positional[0]);

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(options =>
            {
                if (allInterfaces)
                    options.ListenAnyIP(port);
                else
                    options.ListenLocalhost(port);
            });
            WebApplication app = builder.Build();

            // PhysicalFileProvider gives nothing outside root (no "..", no hidden files).
            PhysicalFileProvider files = new PhysicalFileProvider(root);
            FileExtensionContentTypeProvider contentTypes = new FileExtensionContentTypeProvider();
            app.Run(async context =>
            {
                IFileInfo file = HttpMethods.IsGet(context.Request.Method) ? files.GetFileInfo(context.Request.Path.Value ?? "") : null;
                if (file == null || !file.Exists || file.IsDirectory)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                context.Response.ContentType = contentTypes.TryGetContentType(file.Name, out string type) ? type : "application/octet-stream";
                // The analyzer shows download progress from Content-Length.
                context.Response.ContentLength = file.Length;
                await context.Response.SendFileAsync(file);
            });

            Console.WriteLine($"Serving {root} on port {port} ({(allInterfaces ? "all interfaces" : "loopback only")}).");
            app.Run();
            return 0;
        }
    }
}
