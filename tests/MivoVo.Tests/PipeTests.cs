/*
 * Drives the IPC client end to end. A scene is written to a temp file and loaded by a helper
 * serving the client's ID; materials, render settings and lighting are then read and edited
 * through the client, and the scene is saved back. Calls that finish asynchronously are awaited
 * through ManualResetEvents set by event handlers, and each wait is bounded to ten seconds. Load
 * must complete before material queries are made, and Close must come before joining the helper
 * and the client's worker threads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class PipeTests
    {
        /// <summary>
        /// Fails if the event is not set within 10 seconds. The arguments are fetched through a
        /// delegate so they are read only after the handler has stored them.
        /// </summary>
        static IPCEventArgs Wait(ManualResetEvent raised, Func<IPCEventArgs> args)
        {
            Assert.True(raised.WaitOne(10000));
            return args();
        }

        [Fact]
        public void TheClientDrivesTheHelperThroughSharedMemory()
        {
            Scene scene = new Scene();
            var brick = (StandardMaterial)Material.Create(scene, MaterialType.Standard, "Brick");
            brick.Color.RGB = new Vec3(0.5f, 0.25f, 0);
            scene.Materials.Add(brick.Name, brick);
            scene.renderSettings.Width = 800;
            scene.lighting.Exposure = 3;
            scene.sun.Latitude = 12;
            scene.sky.Saturation = 0.75f;
            string sceneFile = SceneTests.TempFile(), savedFile = SceneTests.TempFile();
            scene.Write(sceneFile);

            // A zero window handle is passed; a null client fails here, before the try block that
            // would use it.
            IPCClient client = IPCClient.Create(IntPtr.Zero, null, "tests");
            Assert.NotNull(client);
            try
            {
                // the helper started as a process cannot reach this process's shared memory under
                // Mono, and stays up waiting for us; the stand-in serves here instead
                Assert.False(client.externalProcess.HasExited);
                // Serve runs on a background thread attached by the client's ID, so a helper that
                // never returns cannot keep the test process alive.
                Thread helper = new Thread(() => ArStudioPipe.Program.Serve(client.ID)) { IsBackground = true };
                helper.Start();

                IPCEventArgs loaded = null, changed = null;
                ManualResetEvent loadRaised = new ManualResetEvent(false), changeRaised = new ManualResetEvent(false);
                // Handlers are attached before Load so the completion event cannot fire before
                // anyone listens.
                client.LoadComplete += (s, e) => { loaded = e; loadRaised.Set(); };
                client.MaterialChanged += (s, e) => { changed = e; changeRaised.Set(); };
                client.Load(sceneFile);
                Assert.Equal(sceneFile, Wait(loadRaised, () => loaded).Data);

                // The edited material goes back through UpdateOrAddMaterial, and MaterialChanged
                // then carries the material's name as its data.
                var remote = (StandardMaterial)client.GetMaterial("Brick");
                Assert.Equal(new Vec3(0.5f, 0.25f, 0), remote.Color.RGB);
                remote.Color.RGB = new Vec3(0, 0, 1);
                client.UpdateOrAddMaterial(remote);
                Assert.Equal("Brick", Wait(changeRaised, () => changed).Data);
                Assert.Equal(new Vec3(0, 0, 1), ((StandardMaterial)client.GetMaterial("Brick")).Color.RGB);
                // An unknown material name gives null instead of throwing.
                Assert.Null(client.GetMaterial("Missing"));

                Assert.Equal(800, client.GetRenderSettings().Width);
                Scene local = new Scene();
                // GetLighting fills the lighting, sun and sky objects the caller passes in, so a
                // fresh Scene supplies those targets.
                client.GetLighting(local.lighting, local.sun, local.sky);
                Assert.Equal(3, local.lighting.Exposure);
                Assert.Equal(12, local.sun.Latitude);
                Assert.Equal(0.75f, local.sky.Saturation);

                client.SaveScene(savedFile);
                Scene saved = new Scene();
                // The save may complete after SaveScene returns, so the file is polled up to 100
                // times at 100 ms (about 10 seconds) until Read returns nonzero.
                for (int i = 0; i < 100 && saved.Read(savedFile) == 0; i++)
                    Thread.Sleep(100);
                Assert.True(saved.Materials.ContainsKey("Brick"));

                client.Close();
                Assert.True(helper.Join(5000));
                Assert.True(client.externalProcess.WaitForExit(5000));
                // the sender stops after the queued Disconnect, and the listener still waiting on
                // the pipe does not keep the application alive
                Func<string, Thread> worker = name => (Thread)typeof(IPCClient).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
                Assert.True(worker("RequestProcessor").Join(5000));
                Assert.True(worker("MsgProcessor").IsBackground);
            }
            finally
            {
                // The helper process is killed only if it is still running, so a failed assertion
                // does not leave it behind.
                if (!client.externalProcess.HasExited)
                    client.externalProcess.Kill();
                File.Delete(sceneFile);
                File.Delete(savedFile);
            }
        }
    }
}
