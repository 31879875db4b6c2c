/*
 * Runs a separate helper process and talks to it through an IPCPipe, turning its replies into
 * events. Create starts the helper with a shared ID. Requests that need no answer go into
 * InputQueue, and a background thread sends them to the pipe in order. Blocking calls go straight
 * through SendMsgToServerWait and read the reply from the same request object. A second thread
 * reads helper messages into OutputQueue, and a 100 ms timer takes one message per tick and raises
 * the matching event on the SynchronizationContext captured in Create. If the helper exits without
 * a kill request, the Exited handler clears pending requests and starts the helper again.
 */
using System;
using System.Xml;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;

namespace MivoVo
{
    public class IPCClient
    {
        /// <summary>
        /// The constructor is private, so instances come only from Create. It hooks the private
        /// WindowStateChanged event so that the helper's window reports keep PreviewWindowVisible
        /// current.
        /// </summary>
        private IPCClient()
        {
            WindowStateChanged += IPCClient_WindowStateChanged;
        }

        /// <summary>
        /// Handles WindowStateChanged messages dispatched by ProcessOutputQueue. Only the "Preview"
        /// window is tracked: a ReturnCode of 0 marks it hidden, and any other value, such as 1,
        /// marks it visible. Other Data values are ignored.
        /// </summary>
        void IPCClient_WindowStateChanged(object sender, IPCEventArgs e)
        {
            if (e.Data == "Preview")
            {
                PreviewWindowVisible = e.ReturnCode!=0;
            }
        }

        /// <summary>
        /// Full path of the helper executable. When it is null, StartExternalProcess uses
        /// ArStudioPipe.exe in this assembly's folder.
        /// </summary>
        public string processFileName { get; set; }

        /// <summary>
        /// Passed unchanged to the helper as its last command-line argument.
        /// </summary>
        public string appID { get; set; }

        /// <summary>
        /// The client most recently made by Create. ExternalProcess_Exited reaches the input queue
        /// and the PreviewStopped event through this static rather than through the instance.
        /// </summary>
        public static IPCClient theClient { get; set; }

        /// <summary>
        /// Create sets this to an MMFPipe started with ID. All sends and receives to the helper go
        /// through it.
        /// </summary>
        internal IPCPipe thePipe { get; set; }

        /// <summary>
        /// Turns on LogMsg output. In Create it also sets AR_PIPE_VERBOSE for the helper.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Returns null if any step throws or the helper cannot be started, so callers must check
        /// the result. Also replaces the static theClient, which the exit handler uses.
        /// </summary>
        public static IPCClient Create(IntPtr ownerWindow, string processFileName, string appID, bool verbose, bool bNoFinalRenderingButton)
        {
            try
            {
                IPCClient client = new IPCClient();
                client.Verbose = verbose;
                theClient = client;
                client.Owner = ownerWindow;

                // The timer starts before OutputQueue exists. ProcessOutputQueue returns early
                // while the queue is null, so early ticks do nothing.
                client.MsgQueueTimer = new Timer(client.ProcessOutputQueue);
                client.MsgQueueTimer.Change(100, 100);

                // Captured on the thread that calls Create. Events are posted to this context, so
                // creating the client on a UI thread makes handlers run there. When it is null,
                // handlers run on the timer thread.
                client.SyncContext = SynchronizationContext.Current;

                // The tick-count string names the shared channel: it is given to the pipe here and
                // passed to the helper as its first argument.
                client.ID = Environment.TickCount.ToString();


                {
                    client.thePipe = new MMFPipe();
                    client.thePipe.StartNew(client.ID);
                    client.LogMsg("MMF Pipe Created");
                }

                // InputQueue holds outgoing requests for SendQueuedRequests. OutputQueue holds
                // helper messages for ProcessOutputQueue.
                client.InputQueue = new ConcurrentQueue<ArIPCRequest>();
                client.OutputQueue = new ConcurrentQueue<ArIPCRequest>();


                client.processFileName = processFileName;
                client.appID = appID;

                const string suiteName = "ArManaged";
                const string rwaKey = "PIPE-KEY-PLACEHOLDER";
                var aaKey = DateTime.Now.ToString();

                // DPAPI encrypts the value for the current Windows user, so only a process under
                // the same account can decrypt it. The result is Base64-encoded so it fits in an
                // environment variable. AR1 carries the current time text, with suiteName as
                // entropy.
                string ps = Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(DateTime.Now.ToString()), Encoding.Unicode.GetBytes(suiteName), DataProtectionScope.CurrentUser));

                Environment.SetEnvironmentVariable("AR1", ps);
                // AR0 carries rwaKey, with the time text held in aaKey as entropy. A reader needs
                // that same text to decrypt it.
                Environment.SetEnvironmentVariable("AR0",
                    Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(rwaKey), Encoding.Unicode.GetBytes(aaKey),
                        DataProtectionScope.CurrentUser)));
                // These variables are set on this process before StartExternalProcess runs, so
                // they are already in place when the helper is launched.
                if (verbose)
                    Environment.SetEnvironmentVariable("AR_PIPE_VERBOSE", "1");
                if (bNoFinalRenderingButton)
                    Environment.SetEnvironmentVariable("AR_NO_FINAL", "1");

                // The helper starts before the two threads, so the first queued send and the first
                // read have a process on the other end.
                if (!client.StartExternalProcess())
                    return null;

                // Background threads, so that a listener still waiting on the pipe does not keep
                // the application alive after Close.
                client.RequestProcessor = new Thread(SendQueuedRequests) { IsBackground = true };
                client.RequestProcessor.Start(client);

                client.MsgProcessor = new Thread(ListenForMessages) { IsBackground = true };
                // MsgProcessor blocks on the pipe reading helper messages, while RequestProcessor
                // drains InputQueue.
                client.MsgProcessor.Start(client);

                return client;
            }
            catch 
            {
                // Any exception during setup, whether from the pipe, DPAPI or starting the
                // process, makes Create return null.
                return null;
            }
        }

        /// <summary>
        /// Convenience overloads: any flag not given defaults to false.
        /// </summary>
        public static IPCClient Create(IntPtr ownerWindow, string processFileName, string appID, bool verbose)
        {
            return Create(ownerWindow, processFileName, appID, verbose, false);
        }
        public static IPCClient Create(IntPtr ownerWindow, string processFileName = null, string appID = null)
        {
            return Create(ownerWindow, processFileName, appID, false, false);
        }

        /// <summary>
        /// The log file is ARPipe.log in the user's Personal folder, which on Windows is the
        /// Documents folder.
        /// </summary>
        public static string LogFileName()
        {
            var docFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return docFolder + Path.DirectorySeparatorChar + "ARPipe.log";

        }
        /// <summary>
        /// Writes only when Verbose is set. Each line starts with a
        /// year-month-day-hour-minute-second stamp joined by hyphens. File errors are swallowed, so
        /// logging never throws into the caller.
        /// </summary>
        public void LogMsg(string msg)
        {
            if (this.Verbose)
            {
                try
                {
                    File.AppendAllText(LogFileName(), DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + " " + msg + Environment.NewLine);
                }
                catch(Exception) { /* do nothing */ }

            }
        }

        /// <summary>
        /// The finalizer runs Close, so an unreferenced client still tries to disconnect and kill
        /// the helper.
        /// </summary>
        ~IPCClient()
        {
            Close();
        }

        /// <summary>
        /// Raised on a background thread when the helper exits, because StartExternalProcess
        /// enables process events. It marks the preview hidden, raises PreviewStopped and discards
        /// requests queued for the dead process. Then it restarts the helper unless
        /// StopExternalProcess set bKillRequest.
        /// </summary>
        void ExternalProcess_Exited(object sender, EventArgs e)
        {
            try
            {
                PreviewWindowVisible = false;
                theClient.SendEvent(theClient.PreviewStopped, new IPCEventArgs(), null);
                // make certain the request queue is empty.
                ArIPCRequest rp;
                while (theClient.InputQueue.TryDequeue(out rp))
                {
                    // do nothing. just empty the queue
                }
                // if the external process ends, restart it. The user should see no change.
                if (!bKillRequest)
                    StartExternalProcess();
                else
                {
                    // After a requested kill, the flag is cleared and externalProcess is set to
                    // null. The next QueueRequest or SendMsgToServerWait then starts a fresh
                    // helper.
                    bKillRequest = false;
                    externalProcess = null;
                    LogMsg("External Process Terminated by Request");
                }
            }
            catch(Exception) { /* do nothing*/ }
        }

        /// <summary>
        /// Like every queued call below, this returns as soon as the request is enqueued.
        /// LoadComplete fires later, when the helper sends EndLoad.
        /// </summary>
        public void Load(string fileName)
        {
            // No test for successful startup. This call restarts the external process if it terminates.
            QueueRequest(new ArIPCRequest() { Action = "Load", Data = fileName });
        }

        public void StartPreviewRendering()
        {
            QueueRequest(new ArIPCRequest() { Action = "StartPreviewRendering" });
        }

        /// <summary>
        /// Same as StartPreviewRendering but carries the title in Data.
        /// </summary>
        public void StartPreviewRenderingX(string title)
        {
            QueueRequest(new ArIPCRequest() { Action = "StartPreviewRenderingX", Data = title });
        }

        public void StopPreviewRendering()
        {
            QueueRequest(new ArIPCRequest() { Action = "StopPreviewRendering" });
        }

        public void PausePreviewRendering()
        {
            QueueRequest(new ArIPCRequest() { Action = "PausePreviewRendering" });
        }

        public void ResumePreviewRendering()
        {
            QueueRequest(new ArIPCRequest() { Action = "ResumePreviewRendering" });
        }
        // update methods

        public void ChangeCamera(Camera c)
        {

            // The camera's own Write fills a Camera element, and the resulting XML text becomes
            // the request's Data.
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("Camera");
                c.Write(xw);
                xw.WriteEndElement();
            }
            QueueRequest(new ArIPCRequest() { Action = "ChangeCamera", Data = xml.ToString() });
        }

        public void UpdateOrAddMaterial(Material m)
        {
            // A material with a null or empty Name is dropped silently, and no request is queued.
            if (m.Name == null || m.Name == "")
                return;
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("Material");
                // Type holds the enum name of MatType, not its number.
                xw.WriteAttributeString("Type", m.MatType.ToString());
                xw.WriteAttributeString("Name", m.Name);
                m.Write(xw);
                xw.WriteEndElement();
            }

            QueueRequest(new ArIPCRequest() { Action = "UpdateOrAddMaterial", Data = xml.ToString() });
        }

        /// <summary>
        /// Sends only the name, as action EditMaterial. The Material overload sends the whole
        /// serialized material as EditMaterialImmediate. Neither overload waits; EditMaterialModal
        /// is the blocking form.
        /// </summary>
        public void EditMaterial(string name)
        {
            QueueRequest(new ArIPCRequest() { Action = "EditMaterial", Data = name });
        }

        public void EditMaterial(Material m)
        {
            QueueRequest(new ArIPCRequest() { Action = "EditMaterialImmediate", Data = m.WriteToString() });
        }

        public void UpdateLayer(Layer layer)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("Layer");
                layer.Write(xw);
                xw.WriteEndElement();
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateLayer", Data = xml.ToString() });
        }

        public void UpdateLighting(Scene s)
        {
            // Sent as three separate requests. The FIFO queue delivers them in this order:
            // lighting, then sun, then sky.
            UpdateLighting(s.lighting);
            UpdateSun(s.sun);
            UpdateSky(s.sky);
        }

        public void UpdateLighting(Lighting lt)
        {
            // No wrapping element is written here, so lt.Write must supply the root itself. The
            // same holds for sun, sky, render settings, background and groundplane, unlike Camera,
            // Layer or Light.
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                lt.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateLighting", Data = xml.ToString() });
        }

        public void UpdateSun(Sun s)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                s.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateSun", Data = xml.ToString() });
        }

        public void UpdateSky(Sky s)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                s.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateSky", Data = xml.ToString() });
        }

        public void UpdateLight(Light lt, bool bNoRestart = false)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("Light");
                lt.Write(xw);
                // Goniometry data is nested inside Light only when IsGoniometric is true.
                if (lt.IsGoniometric)
                {
                    xw.WriteStartElement("Goniometry");
                    lt.Goniometry.Write(xw);
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
            }

            // bNoRestart changes only the action name, UpdateLightName instead of UpdateLight. The
            // XML is identical.
            if (!bNoRestart)
                QueueRequest(new ArIPCRequest() { Action = "UpdateLight", Data = xml.ToString() });
            else
                QueueRequest(new ArIPCRequest() { Action = "UpdateLightName", Data = xml.ToString() });
        }
        public void UpdateRenderSettings(RenderSettings rs)
        {
            StringBuilder rsXml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(rsXml))
            {

                rs.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateRenderSettings", Data = rsXml.ToString() });
        }

        public void UpdateBackground(Background b)
        {
            StringBuilder bkXml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(bkXml))
            {

                b.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateBackground", Data = bkXml.ToString() });
        }

        public void UpdateGroundplane(Groundplane g)
        {
            StringBuilder gpXml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(gpXml))
            {
                g.Write(xw);
            }
            QueueRequest(new ArIPCRequest() { Action = "UpdateGroundplane", Data = gpXml.ToString() });
        }

        public void SaveScene(string FileName)
        {
            QueueRequest(new ArIPCRequest() { Action = "SaveScene", Data = FileName });
        }

        public void StartAnimation(int width, int height, string fileName)
        {
            // For example, 1920, 1080 and "walk.avi" give an Animation element with Width 1920,
            // Height 1080 and FileName walk.avi. XmlConvert keeps the numbers independent of
            // culture.
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("Animation");
                xw.WriteElementString("Width", XmlConvert.ToString(width));
                xw.WriteElementString("Height", XmlConvert.ToString(height));
                xw.WriteElementString("FileName", fileName);
                xw.WriteEndElement();
            }
            QueueRequest(new ArIPCRequest() { Action = "StartAnimation", Data = xml.ToString() });

        }
        public void StopAnimation()
        {
            QueueRequest(new ArIPCRequest() { Action = "StopAnimation" });
        }

        /// <summary>
        /// FrameComplete fires when the helper reports the frame as done.
        /// </summary>
        public void RenderFrame(int frame, int seconds)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("AnimationFrame");
                xw.WriteElementString("Frame", XmlConvert.ToString(frame));
                xw.WriteElementString("Seconds", XmlConvert.ToString(seconds));
                xw.WriteEndElement();
            }
            QueueRequest(new ArIPCRequest() { Action = "RenderFrame", Data = xml.ToString() });
        }

        public void AddLightChannel(LightChannel lc)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("LightChannel");
                lc.Write(xw);
                xw.WriteEndElement();
            }

            // The action sent is AddChannel, which differs from the method name.
            QueueRequest(new ArIPCRequest() { Action = "AddChannel", Data = xml.ToString() });
        }

        /// <summary>
        /// Type is sent as the enum name, for example PngWithAlpha, not as its number 2.
        /// </summary>
        public void SavePreviewRendering(string fileName, PreviewFileType fileType)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter xw = XmlWriter.Create(xml))
            {
                xw.WriteStartElement("SaveRendering");
                xw.WriteElementString("Path", fileName);
                xw.WriteElementString("Type", fileType.ToString());
                xw.WriteEndElement();
            }
            QueueRequest(new ArIPCRequest() { Action = "SavePreviewRendering", Data = xml.ToString() });
        }
        public void WalkAbout()
        {
            QueueRequest(new ArIPCRequest() { Action = "WalkAbout" });
        }
        // public properties, events, structs and other 
        public static int BufferSize = 41943040;

        /// <summary>
        /// Signature shared by every event on this class.
        /// </summary>
        public delegate void IPCEventHandler(object sender,IPCEventArgs e);

        public enum PreviewFileType
        {
            Native = 0,
            Png = 1,
            PngWithAlpha = 2,
        }

        /// <summary>
        /// SetVerboseMode sends the member name, for example "Pipe", not its number.
        /// </summary>
        public enum VerboseMode
        {
            None = 0,
            FinalRendering = 1,
            Pipe = 2,
        }

        /// <summary>
        /// Set by StopExternalProcess, then read and cleared by ExternalProcess_Exited so that a
        /// requested exit is told apart from a crash.
        /// </summary>
        private bool bKillRequest { get; set; }

        /// <summary>
        /// The flag is set before the request is queued, so the exit handler sees it however soon
        /// the helper exits.
        /// </summary>
        public void StopExternalProcess()
        {
            // the exit handler checks to see if the process was asked to quit. If not, it restarts the process without intervention;
            // thereby ensuring that if the process crashes, it is very quickly replaced. 
            bKillRequest = true;
            // ask the external process to terminate. Note that this may cause the external process to 
            // generate a message, and send it. Handlers of the message should check to see if the process
            // has exited; or they risk sending back another quit message.
            QueueRequest(new ArIPCRequest() { Action = "Kill" });
        }

        /// <summary>
        /// Launches the helper with ID, the owner handle, this process's id and appID as arguments.
        /// For example, ID "5000123", Owner 0x10, pid 4321 and appID "App" give "5000123 16 4321
        /// App"; a zero Owner gives "5000123 0 4321 App". Returns false if Start returns false or
        /// anything throws.
        /// </summary>
        public bool StartExternalProcess()
        {
            try
            {
                string fileName = processFileName ?? (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "ArStudioPipe.exe");
                ProcessStartInfo si = new ProcessStartInfo();
                si.UseShellExecute = true;
                si.FileName = fileName;
                si.Arguments = ID + (Owner != IntPtr.Zero ? (" " + Owner.ToString()) : " 0") + " " + Process.GetCurrentProcess().Id.ToString() + " " + appID;

                externalProcess = new Process { StartInfo = si };
                externalProcess.EnableRaisingEvents = true; // make sure we know when the external process terminates
                // Each start subscribes the handler on the new Process object, so a restart made
                // by the handler arms itself again.
                externalProcess.Exited += ExternalProcess_Exited;
                if (externalProcess.Start())
                {
                    LogMsg("External Process Restarted");

                    // Blocks until the helper is idle waiting for input, then waits 250 ms more
                    // before requests flow.
                    externalProcess.WaitForInputIdle();
                    Thread.Sleep(250);
                    return true;            // wait for user input-- that's us, in a few milliseconds.
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// SetVerboseMode and the two rendering starters below block on the pipe through
        /// SendMsgToServerWait. Their result is ignored.
        /// </summary>
        public void SetVerboseMode(VerboseMode vMode)
        {
            ArIPCRequest rp = new ArIPCRequest() { Action = "SetVerbose", Data = vMode.ToString() };
            SendMsgToServerWait(ref rp);
        }
        public void StartFinalRendering(string outputFile)
        {
            ArIPCRequest rp = new ArIPCRequest() { Action = "StartFinalRendering", Data = outputFile };
            SendMsgToServerWait(ref rp);
        }
        public void StartFarmRendering()
        {
            ArIPCRequest rp = new ArIPCRequest() { Action = "StartFarmRendering" };
            SendMsgToServerWait(ref rp);
        }

        /// <summary>
        /// The helper returns the material text in Data2. If Data2 is null, the method returns
        /// null.
        /// </summary>
        public Material GetMaterial(string Name)
        {
            ArIPCRequest rp = new ArIPCRequest() { Action = "GetMaterial", Data = Name};
            SendMsgToServerWait(ref rp);
            if(rp.Data2!=null)
                return Material.CreateFromString(rp.Data2);
            return null;
        }
        /// <summary>
        /// Blocks while the helper shows its editor. The edited material is returned only when
        /// Data2 is present and Data3 is "1". Otherwise, or if anything throws, the result is null.
        /// </summary>
        public Material EditMaterialModal(Material m)
        {
            try
            {
                ArIPCRequest rp = new ArIPCRequest() {Action = "EditMaterialImmediateModal", Data = m.WriteToString()};
                SendMsgToServerWait(ref rp);
                if (rp.Data2 != null)
                {
                    if ((rp.Data3 != null)&&(rp.Data3=="1"))
                        return Material.CreateFromString(rp.Data2);
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }
        // get scene settings
        public RenderSettings GetRenderSettings()
        {
            // Expects Data2 to be XML rooted at RenderSettings. LoadXml parse errors are not
            // caught here and reach the caller.
            ArIPCRequest rp = new ArIPCRequest() { Action = "GetRenderSettings" };
            SendMsgToServerWait(ref rp);
            if (rp.Data2 != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(rp.Data2);
                XmlNode n = doc.SelectSingleNode("RenderSettings");
                RenderSettings RS = new RenderSettings(null);
                RS.Read(n);
                return RS;
            }
            return null;

        }

        /// <summary>
        /// Fills the passed objects in place from one reply rooted at ArScene. A null argument, a
        /// missing root or a missing child node leaves that object untouched. Parse errors reach
        /// the caller.
        /// </summary>
        public void GetLighting(Lighting lighting, Sun sun, Sky sky)
        {
            ArIPCRequest rp = new ArIPCRequest() { Action = "GetLighting" };
            SendMsgToServerWait(ref rp);
            if (rp.Data2 == null)
                return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(rp.Data2);
            XmlNode N = doc.SelectSingleNode("ArScene");
            if (N == null)
                return;
            if (lighting != null)
            {
                XmlNode no = N.SelectSingleNode("Lighting");
                if (no != null)
                    lighting.Read(no);
            }
            if (sun != null)
            {
                XmlNode no = N.SelectSingleNode("Sun");
                if (no != null)
                    sun.Read(no);
            }
            if (sky != null)
            {
                XmlNode no = N.SelectSingleNode("Sky");
                if (no != null)
                    sky.Read(no);
            }
        }

        /// <summary>
        /// Set only after Close kills a running helper.
        /// </summary>
        private bool bClosed { get; set; }
        public void Close()
        {
            if (bClosed)
                return;
            try
            {
                // The queued Disconnect ends the request sender and the helper's request listener;
                // no replies are handled after Close.
                QueueRequest(new ArIPCRequest() { Action = "Disconnect" });
                // The second Disconnect goes straight through the pipe and waits, with the helper
                // process handed to the pipe.
                ArIPCRequest rp = new ArIPCRequest() { Action = "Disconnect" };
                SendMsgToServerWait(ref rp, externalProcess);
                MsgQueueTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (externalProcess != null && !externalProcess.HasExited)
                {
                    try
                    {
                        // The Exited handler is removed before Kill, so the kill is not treated as
                        // a crash and does not restart the helper.
                        externalProcess.Exited -= ExternalProcess_Exited;
                    }
                    catch
                    {

                    }
                    externalProcess.Kill();
                    LogMsg("External Process Terminated Normally");
                    // Only this path sets bClosed. If the helper was already gone, later Close
                    // calls, including the finalizer's, repeat these steps.
                    bClosed = true;
                }
                // may not have been able to terminate the process. it will keep trying
            }
            catch (Exception) { /* do nothing */ }
        }



        /// <summary>
        /// These four are set only from helper messages: PreviewWindowVisible from
        /// WindowStateChanged and process exit, the other three from ProcessOutputQueue.
        /// </summary>
        public bool PreviewWindowVisible { get; private set; }
        public IntPtr PreviewWindowHandle { get; private set; }
        public bool ModalMaterialEditorVisible { get; private set; }
        public IntPtr ModalMaterialEditorHandle { get; private set; }
        #region event system
        /// <summary>
        /// Raised through SendEvent. With a captured SynchronizationContext, handlers run
        /// asynchronously on that context, not on the thread that read the pipe.
        /// </summary>
        public event IPCEventHandler LoadComplete;
        public event IPCEventHandler MaterialChanged;
        public event IPCEventHandler MaterialNameChanged;
        public event IPCEventHandler MaterialPreviewImageChanged;
        public event IPCEventHandler PreviewStopped;
        public event IPCEventHandler LightingChanged;
        public event IPCEventHandler FrameComplete;
        public event IPCEventHandler ChannelChanged;
        public event IPCEventHandler FinalRenderingStarted;
        /// <summary>
        /// Private: its only subscriber is the constructor's handler.
        /// </summary>
        private event IPCEventHandler WindowStateChanged;
        #endregion
        // private properties and methods

        private bool SendMsgToServerWait(ref ArIPCRequest rp, Process serverProcess = null)
        {
            try
            {
                if (externalProcess == null)
                    StartExternalProcess();
                return thePipe.SendMsgToServerWait(ref rp, serverProcess);
            }
            catch (Exception)
            {
                // do nothing
            }
            return false;
        }
        /// <summary>
        /// Uses the same lazy restart as SendMsgToServerWait. Errors are swallowed, so callers
        /// never see a failure.
        /// </summary>
        private void QueueRequest(ArIPCRequest rp)
        {
            try
            {
                if (externalProcess == null)
                    StartExternalProcess();
                InputQueue.Enqueue(rp);
            }
            catch 
            {
                // do nothing
            }
        }

        /// <summary>
        /// Polls InputQueue and sleeps 100 ms whenever it is empty, so a new request can wait about
        /// that long before it is sent. Requests go out in FIFO order, and the loop returns right
        /// after sending Disconnect.
        /// </summary>
        private static void SendQueuedRequests(object data)
        {
            IPCClient client = data as IPCClient;
            while (true)
            {
                ArIPCRequest rp;
                bool bGotMessage=client.InputQueue.TryDequeue(out rp);
 
                if (bGotMessage)
                {

                    client.thePipe.SendMsgToServer(rp);
                    if (rp.Action == "Disconnect")
                        return;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Blocks on the pipe for each helper message and queues it for the timer. The loop ends
        /// only when a read throws, and it ends silently.
        /// </summary>
        public static void ListenForMessages(object data)
        {
            try
            {
                IPCClient client = data as IPCClient;
                while (true)
                {
                    ArIPCRequest rp;
                    client.thePipe.GetMsgFromServer(out rp);
                    client.OutputQueue.Enqueue(rp);
                }
            }
            catch
            {
                // do nothing
            }
        }
        SynchronizationContext SyncContext { get; set; }
        /// <summary>
        /// Does nothing for a null handler. With a context, Post is asynchronous, so this returns
        /// before handlers run.
        /// </summary>
        void SendEvent(IPCEventHandler handler, IPCEventArgs e, object state)
        {

            if (handler == null) 
                return;
            if (SyncContext == null)
                handler(this, e);
            else SyncContext.Post(o => handler(this, e), state);
        }

        /// <summary>
        /// Timer callback that handles at most one message per 100 ms tick, so at most about ten
        /// messages a second. An empty queue returns and leaves the timer running.
        /// </summary>
        void ProcessOutputQueue(object state)
        {
            if (OutputQueue == null)
                return;
            ArIPCRequest rp;
            if (OutputQueue.TryDequeue(out rp))
            {
                // The timer is stopped while a message is handled so that ticks cannot overlap.
                MsgQueueTimer.Change(Timeout.Infinite, Timeout.Infinite);
                try
                {
                    IPCEventArgs e = new IPCEventArgs() { ReturnCode = rp.ReturnCode, Data = rp.Data };
                    if (rp.Action == "EndLoad")
                    {
                        SendEvent(LoadComplete, e, state);
                    }
                    else if (rp.Action == "MaterialChanged")
                    {
                        SendEvent(MaterialChanged, e, state);
                    }
                    else if (rp.Action == "MaterialPreviewImageChanged")
                    {
                        SendEvent(MaterialPreviewImageChanged, e, state);
                    }
                    else if (rp.Action == "MaterialNameChanged")
                    {
                        // Data holds the old name and Data2 the new one. Data is also kept in
                        // e.Data.
                        e.OldName = rp.Data;
                        e.NewName = rp.Data2;
                        SendEvent(MaterialNameChanged, e, state);
                    }
                    else if (rp.Action == "ChannelChanged")
                    {
                        // ChannelChanged spreads over three fields: Data2 becomes Action, and
                        // Data3 and Data4 become the old and new names.
                        e.Action = rp.Data2;
                        e.OldName = rp.Data3;
                        e.NewName = rp.Data4;
                        SendEvent(ChannelChanged, e, state);
                    }
                    else if (rp.Action == "PreviewStopped")
                    {
                        SendEvent(PreviewStopped, e, state);
                    }
                    else if (rp.Action == "WindowStateChanged")
                    {
                        SendEvent(WindowStateChanged, e, state);
                    }
                    else if (rp.Action == "LightingChanged")
                    {
                        SendEvent(LightingChanged, e, state);
                    }
                    else if (rp.Action == "FrameComplete")
                    {
                        SendEvent(FrameComplete, e, state);
                    }
                    else if (rp.Action == "PreviewWindowHandle")
                    {
                        // The handle text is parsed as a decimal 64-bit number, so "65552" becomes
                        // handle 65552. Non-numeric text throws, is caught, and the message is
                        // dropped. Handle and visibility messages raise no event.
                        PreviewWindowHandle =  (IntPtr)Convert.ToInt64(rp.Data);
                    }
                    else if (rp.Action == "MaterialEditorHandle")
                    {
                        ModalMaterialEditorHandle = (IntPtr)Convert.ToInt64(rp.Data);
                    }
                    else if (rp.Action == "MaterialEditorVisible")
                    {
                        // Only the exact text "1" means visible.
                        ModalMaterialEditorVisible = rp.Data=="1";
                    }
                    else if (rp.Action == "FinalRenderingStarted")
                    {
                        e.Action = rp.Data2;
                        SendEvent(FinalRenderingStarted, e, state);
                    }
                }
                catch
                {
                    // do nothing
                }
                // The timer restarts even if a handler threw. Actions not matched above are
                // dropped silently.
                MsgQueueTimer.Change(100, 100);

            }
        }

        /// <summary>
        /// Polls every 50 ms, with no time limit, until the process has a main window. It returns
        /// early only if a call throws.
        /// </summary>
        public static void WaitForMainWindowHandle(Process p)
        {
            try
            {
                p.WaitForInputIdle();
                while (p.MainWindowHandle == IntPtr.Zero)
                {
                    Thread.Sleep(50);
                }
            }
            catch
            {
                // do nothing
            }
        }
        /// <summary>
        /// start an external process that does immediate rendering, then exits
        /// </summary>
        public static Process StartFinalRenderingProcess(string fileName,bool bVerbose=false, string outputFile=null, bool bDeleteScene=true)
        {
            // Not tied to the pipe client. For "a.xml" with the defaults, args is "a.xml" in
            // quotes followed by /D. Adding bVerbose and "o.png" gives "a.xml" in quotes, then /D,
            // /V and /O"o.png".
            Process p = null;
            try
            {
                string args = '"' + fileName + '"';
                if (bDeleteScene)
                    args += " /D";
                if (bVerbose)
                    args += " /V";
                if(outputFile!=null)
                    args += (" /O\"" + outputFile + "\"");
                // If Process.Start returns null, the wait is skipped and null is returned, which
                // is also the result after any exception.
                p = Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "ArMinimalW.exe", args);
                if(p!=null)
                    WaitForMainWindowHandle(p);
            }
            catch
            {
                // do nothing
            }
            return p;
        }
        public string ID { get; set; }
        /// <summary>
        /// Window handle passed to the helper as its second argument. A zero handle is sent as "0".
        /// </summary>
        IntPtr Owner { get; set; }
        /// <summary>
        /// Null before the first start and after a requested kill. While it is null, the next
        /// request starts a new helper.
        /// </summary>
        public Process externalProcess { get; internal set; }
        public Process FinalRenderingProcess { get; set; }

        internal ConcurrentQueue<ArIPCRequest> InputQueue { get; set; }
        ConcurrentQueue<ArIPCRequest> OutputQueue { get; set; }

        Thread RequestProcessor { get; set; }
        Thread MsgProcessor { get; set; }
        Timer MsgQueueTimer { get; set; }
    }
}
