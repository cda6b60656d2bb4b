// Stand-in for an ONVIF camera (a device): dotnet run --project stubs/Camera -- --port N [--file F]
using System;
using System.IO;
using System.Threading;
using Camera;

int port = 8080;
string file = Path.Combine(AppContext.BaseDirectory, "camera.xml");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--file")
    {
        file = args[i + 1];
    }
}

using (var server = new CameraServer(CameraState.Load(file), port))
{
    server.Start();
    Console.WriteLine($"Camera from {file} listening on http://127.0.0.1:{port}/onvif/ (Ctrl+C stops it).");
    Thread.Sleep(Timeout.Infinite);
}
