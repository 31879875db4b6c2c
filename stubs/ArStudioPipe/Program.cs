// Stand-in for the helper rendering program ArStudioPipe.exe that IPCClient starts. It is not
// the real helper: it renders nothing and shows no window. It serves the client's requests from
// a Scene of its own, through the library's IPCServer. It neither reads nor decodes the AR0/AR1
// values that IPCClient.Create sets.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml;
using MivoVo;

namespace ArStudioPipe
{
    public static class Program
    {
        /// <summary>
        /// Arguments: ID ownerWindow parentPid appID. Under Mono the named shared memory stays
        /// inside the client's process, so the connect fails here; the helper then waits for the
        /// parent to exit, since the client restarts a helper that exits.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 3)
                return 1;
            if (!Serve(args[0]))
                WaitForExit(int.Parse(args[2]));
            return 0;
        }

        static void WaitForExit(int pid)
        {
            while (true)
            {
                try
                {
                    if (Process.GetProcessById(pid).HasExited)
                        return;
                }
                catch (ArgumentException)
                {
                    return;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Connects to the client that created the pipe under this ID and serves it until a
        /// blocking Disconnect arrives. Returns false when there is no such pipe.
        /// </summary>
        public static bool Serve(string id)
        {
            var requests = new ConcurrentQueue<ArIPCRequest>();
            IPCServer server = new IPCServer();
            if (!server.Connect(id, requests))
                return false;
            Scene scene = new Scene();
            bool serving = true;
            while (serving)
            {
                ArIPCRequest rp;
                bool idle = true;
                if (requests.TryDequeue(out rp))
                {
                    idle = false;
                    scene = HandleQueued(server, scene, rp);
                }
                if (server.thePipe.BeginGetMsgFromClient(out rp))
                {
                    idle = false;
                    serving = Answer(scene, rp);
                    server.thePipe.EndGetMsgFromClient(rp);
                }
                if (idle)
                    Thread.Sleep(10);
            }
            server.Quit = true;
            return true;
        }

        static Scene HandleQueued(IPCServer server, Scene scene, ArIPCRequest rp)
        {
            switch (rp.Action)
            {
                case "Load":
                    Scene loaded = new Scene();
                    int rc = loaded.Read(rp.Data);
                    server.QueueMessage(new ArIPCRequest { Action = "EndLoad", Data = rp.Data, ReturnCode = rc });
                    return rc != 0 ? loaded : scene;
                case "UpdateOrAddMaterial":
                    Material m = Material.CreateFromString(rp.Data, scene);
                    if (m != null)
                    {
                        scene.Materials[m.Name] = m;
                        server.QueueMessage(new ArIPCRequest { Action = "MaterialChanged", Data = m.Name });
                    }
                    break;
                case "SaveScene":
                    scene.Write(rp.Data);
                    break;
            }
            return scene;
        }

        /// <summary>
        /// Fills in the answer of a blocking request; returns false for Disconnect.
        /// </summary>
        static bool Answer(Scene scene, ArIPCRequest rp)
        {
            switch (rp.Action)
            {
                case "GetMaterial":
                    Material m;
                    rp.Data2 = scene.Materials.TryGetValue(rp.Data, out m) ? m.WriteToString() : null;
                    break;
                case "GetRenderSettings":
                    rp.Data2 = scene.renderSettings.WriteToString();
                    break;
                case "GetLighting":
                    StringBuilder xml = new StringBuilder();
                    using (XmlWriter w = XmlWriter.Create(xml))
                    {
                        w.WriteStartElement("ArScene");
                        scene.lighting.Write(w);
                        scene.sun.Write(w);
                        scene.sky.Write(w);
                        w.WriteEndElement();
                    }
                    rp.Data2 = xml.ToString();
                    break;
                case "Disconnect":
                    return false;
            }
            return true;
        }
    }
}
