using System;
using System.Xml;
using System.IO;
using System.ComponentModel;

namespace MivoVo
{
    //
    // The ArFarm object represents the filesystem folder structure
    //  used by ArNodes to determine the rendering schedule. Rather than
    //  manipulating the file system directly, all access to this structure
    //  should be performed through class methods.
    //
    // User interfaces that are drive by file-change events in the network
    //  should subscribe to the FarmEvent and, with this object, provide
    //  a method to listen to the events. ArMonitor contains an example.

    public class ArFarm
    {
        private String m_FarmFolder;

        public ArFarm()
        {
            // Cleanup runs once for each ArFarm instance. Any I/O error is swallowed, so creating
            // a farm object never throws.
            CleanUpFarmFolder();
        }

        private FileSystemWatcher FileWatcher { get; set; }

        private void CleanUpFarmFolder()
        {
            try
            {
                // It is perfectly fine if farm is not available yet.
                if (FarmFolder == "") return;

                // Remove empty job folders that are over one hour old
                String[] joblist = Directory.GetDirectories(JobsFolder, "ArJob-*");
                foreach (string job in joblist)
                {
                    if (Directory.GetFiles(job, "*.ArTask").Length == 0)
                    {
                        DirectoryInfo di = new DirectoryInfo(job);
                        // An empty job folder is kept for one hour, giving AddJob callers time to
                        // add tasks before the folder is treated as abandoned.
                        if ((DateTime.Now - di.CreationTime).TotalHours > 1)
                            Directory.Delete(job, true);
                    }
                }

                // Remove log files that are too big, and remove log files that are old
                String[] loglist = Directory.GetFiles(InternalFolder, "*.ArLog");
                foreach (string log in loglist)
                {
                    FileInfo fi = new FileInfo(log);
                    // Logs over 5 MiB (5,242,880 bytes) are deleted; smaller ones are deleted when
                    // they have not been accessed for more than 10 days.
                    if (fi.Length > (5L * 1024L * 1024L))
                    {
                        try { File.Delete(log); }
                        catch { }
                    }
                    else if (DateTime.Now - fi.LastAccessTime > TimeSpan.FromDays(10))
                        try { File.Delete(log); }
                        catch { }
                }
            }
            catch { }
        }

        public bool EnableEvents(ISynchronizeInvoke control)
        {
            //
            // In the user's control set up the appropriate change-event handler
            //  per the system documentation to have the desired behavior when file
            //  changes in the farm location
            //
            if (!VerifyFarm())
                return false;

            if (FileWatcher == null)
            {
                // Handlers are added once, with the watcher, so calling EnableEvents again raises
                // FarmEvent only once for each file change.
                FileWatcher = new FileSystemWatcher();
                FileWatcher.Created += new FileSystemEventHandler(filewatcher_Changed);
                FileWatcher.Deleted += new FileSystemEventHandler(filewatcher_Changed);
            }

            FileWatcher.Path = FarmFolder;
            // Setting SynchronizingObject marshals the watcher callbacks onto the control's
            // thread, so FarmEvent handlers may touch the UI.
            FileWatcher.SynchronizingObject = control;
            FileWatcher.IncludeSubdirectories = true;
            FileWatcher.EnableRaisingEvents = true;
            return true;
        }

        // The ArFarm.FarmEvent is flagged every time a file-change
        //  event takes place in the farm. Add a callback method to
        //  implement the response you wish. Call EnableEvents
        //  above first.
        public event FarmEventHandler FarmEvent;

        void filewatcher_Changed(object sender, FileSystemEventArgs e)
        {
            FarmEventArgs args = new FarmEventArgs();
            string ext = System.IO.Path.GetExtension(e.Name);

            args.NodeName = "";
            args.JobName = "";
            args.TaskName = "";

            // Check if ext indicates whether this is a node event or a task event
            if (ext == ".ArMachine")
            {
                args.NodeName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.NodeAdded;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.NodeDeleted;
                else
                    return;
            }
            else if (ext == ".ArRunning")
            {
                args.NodeName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.NodeRunning;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.NodeIdled;
                else
                    return;
            }
            else if (ext == ".ArSuspend")
            {
                args.NodeName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.NodeSuspended;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.NodeResumed;
                else
                    return;
            }
            else if (ext == ".ArStart")
            {
                args.JobName = JobNameFromJobFolder(System.IO.Path.GetDirectoryName(e.FullPath));
                if (args.JobName == "")
                    return;
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.JobStarted;
                else
                    return;
            }
            else if (ext == ".ArSuspendJob")
            {
                args.JobName = JobNameFromJobFolder(System.IO.Path.GetDirectoryName(e.FullPath));
                if (args.JobName == "")
                    return;
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.JobSuspended;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.JobResumed;
                else
                    return;
            }
            else if (ext == ".ArTask")
            {
                args.JobName = JobNameFromJobFolder(System.IO.Path.GetDirectoryName(e.FullPath));
                if (args.JobName == "")
                    return;
                args.TaskName = System.IO.Path.GetFileNameWithoutExtension(e.FullPath);
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.TaskCreated;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.TaskDeleted;
                else
                    return;
            }
            else if (ext == ".ArNode")
            {
                args.JobName = JobNameFromJobFolder(System.IO.Path.GetDirectoryName(e.FullPath));
                if (args.JobName == "")
                    return;
                string task, node;
                // The .ArNode file name has the form task.node.ArNode, as built by
                // TaskNodeFileName; a task or node name that contains a dot splits wrongly.
                SplitTaskNodeFile(System.IO.Path.GetFileName(e.FullPath), out task, out node);
                args.TaskName = task;
                args.NodeName = node;
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.TaskLatched;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.TaskReleased;
                else
                    return;
            }
            else if (System.IO.Path.GetFileName(e.FullPath).StartsWith("ArJob-") && IsOutput(e.FullPath))
            {
                args.JobName = JobNameFromJobFolder(e.FullPath);
                if (args.JobName == "")
                    return;
                if (e.ChangeType == WatcherChangeTypes.Created)
                    args.EventType = FarmEventType.JobCreated;
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    args.EventType = FarmEventType.JobDeleted;
                else
                    return;
            }
            else if (System.IO.Path.GetFileName(e.FullPath).StartsWith("ArJob-") && !IsOutput(e.FullPath))
            {
                args.JobName = JobNameFromJobFolder(e.FullPath);
                if (args.JobName == "")
                    return;
                // A job folder deleted under Jobs raises JobCompleted only while the job's output
                // folder still exists; RemoveJob deletes the output folder first, so a removal is
                // reported through the output folder as JobDeleted instead.
                if (Directory.Exists(OutputFolder(args.JobName)))
                {
                    if (e.ChangeType == WatcherChangeTypes.Deleted)
                        args.EventType = FarmEventType.JobCompleted;
                    else
                        return;
                }
                else
                    return;
            }
            else 
                return;
            if (FarmEvent != null)
                FarmEvent(sender, args);
        }

        /// <summary>
        /// This is a plain substring test on the full path, so any path that contains the Output
        /// folder path counts as output.
        /// </summary>
        private bool IsOutput(string fullpath)
        {
            // This relies on OutputsFolder being a substring of the render output folders
            return fullpath.Contains(OutputsFolder);
        }

        public static string GetFarmFolder()
        {
            try
            {
                return Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MivoVo\ArFarm", "FarmPath", "").ToString();
            }
            catch { return ""; }
            
            
        }

        public String FarmFolder
        {
            //
            // The FarmFolder property is the root folder for the network share used to
            //  describe and manage the rendering process across a network of machines.
            //
            get
            {
                try
                {
                    // The registry is read again on every access, so a path set through another
                    // instance is seen here too.
                    m_FarmFolder = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MivoVo\ArFarm", "FarmPath", "").ToString();
                    return m_FarmFolder;
                }
                catch { return ""; }
            }
            set
            {
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MivoVo\ArFarm", "FarmPath", value);
                m_FarmFolder = value;
            }
        }

        public bool EnableLogging
        {
            //
            // This is global for the farm.  If it is turned off at one node, it prevents
            //  logging at other nodes. 
            //
            get
            {
                try
                {
                    object v = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MivoVo\ArFarm", "EnableLogging", null);
                    if (v == null)
                        return true;
                    else
                        return Convert.ToBoolean(v);
                }
                catch { return true; }
            }
            set
            {
                try
                {
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MivoVo\ArFarm", "EnableLogging", value);
                }
                catch { }
            }
        }

        public bool VerifyFarm()
        {
            //
            // If the farm exists, returns true
            //
            // If the directory structure for the farm doesn't exist,
            //  return true and create the structure.
            //
            // Otherwise, returns false.
            //
            if (FarmFolder == "")
                return false;

            if (Directory.Exists(FarmFolder))
            {
                try
                {
                    if (!Directory.Exists(InternalFolder))
                        Directory.CreateDirectory(InternalFolder);
                    if (!Directory.Exists(JobsFolder))
                        Directory.CreateDirectory(JobsFolder);
                    if (!Directory.Exists(OutputsFolder))
                        Directory.CreateDirectory(OutputsFolder);
                    // Creation errors are swallowed and still return true, so true only means that
                    // the farm root exists.
                    return true;
                }
                catch { return true; }
            }
            else
                return false;
        }

        public string NodeState(string node)
        {
            //
            // Using a node name as returned from GetNodes(), return the node state:
            //      Inactive
            //      Suspended
            //      Running
            //      Active
            //
            string NodeFile = NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArMachine";
            DateTime NodeDateTime = new System.IO.FileInfo(NodeFile).LastWriteTime;
            // A node counts as inactive when its .ArMachine file has not been rewritten for more
            // than 2 minutes; ReportNodeIsAlive refreshes that time by recreating the file. A node
            // whose file is missing gets a far-past write time from FileInfo and so also reports
            // "Inactive".
            if (DateTime.Now.Subtract(NodeDateTime).TotalMinutes > 2)
                return "Inactive";
            else
            {
                // Suspended is checked before Running, so a suspended node reports "Suspended"
                // even while it still holds a running marker.
                if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(NodeFile) + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(NodeFile) + ".ArSuspend"))
                    return "Suspended";
                else if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(NodeFile) + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(NodeFile) + ".ArRunning"))
                    return "Running";
                else
                    return "Active";
            }
        }

        public string[] GetNodes()
        {
            //
            // Call this method to get an array of all known nodes in the form of the
            //  Machine Name. No other method currently uses the machine name. 
            //
            String[] FileList = Directory.GetFiles(NodeFolder, "*.ArMachine");
            String[] Nodes = new String[FileList.Length];
            int index = 0;
            foreach (string f in FileList)
            {
                Nodes[index++] = System.IO.Path.GetFileNameWithoutExtension(f);
            }
            return Nodes;
        }

        public void SuspendNode(string node)
        {
            //
            // SuspendNode requests a node to suspend its rendering. 
            //
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArSuspend");
                sw.Close();
            }
            catch { }
        }

        public void ResumeNode(string node)
        {
            //
            // ResumeNode requests a node to resume its rendering. 
            //
            try
            {
                System.IO.File.Delete(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArSuspend");
            }
            catch { }
        }

        public void StartNode(string node)
        {
            //
            // Call StartNode() when the ArNode application is starting to render.
            //
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArMachine");
                sw.Close();
                Log(node, "Node Started");
            }
            catch { }
        }

        public void StopNode(string node)
        {
            //
            // Call StopNode() when the ArNode application is stopping rendering.
            //
            try
            {
                System.IO.File.Delete(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArMachine");
            }
            catch { }
        }

        public void ReportNodeIsAlive(string node)
        {
            //
            // Call ReportNodeIsAlive() when the ArNode is running a periodic thread to continually
            //  indicate that it is still rendering. This allows the monitor to report whether
            //  the render node is inactive.
            //
            // Typically this would be called with 15 second period.
            //
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArMachine");
                sw.Close();
            }
            catch { }
        }

        private string publicJobName(string job)
        {
            return "ArJob-" + job;
        }

        public string[] GetJobs()
        {
            //
            // Call GetJobs() to get an array of available job names.
            //
            // A job name (like a node name) is simply a name by which to identify the job.
            //  The job name is usually used for display in a monitor.
            //
            string[] DirList = Directory.GetDirectories(OutputsFolder, "ArJob-*");
            String[] Jobs = new String[DirList.Length];
            int index = 0;
            foreach (string d in DirList)
            {
                Jobs[index++] = System.IO.Path.GetFileName(d).Substring("ArJob-".Length);
            }
            return Jobs;
        }

        public string JobState(string job)
        {
            //
            // Call JobState(job name) to determine the current state of a job. Current states
            //  are: Completed   Suspended    Scheduled   Idle    Active. 
            //
            //  If the state cannot be determined, the method returns "Unknown".
            //
            try
            {
                // A missing job folder means every task was removed and RemoveLatchedTask deleted
                // the folder, so the job is reported as completed.
                if (!Directory.Exists(JobFolder(job)))
                    return "Completed";
                else if (System.IO.File.Exists(JobFolder(job) + System.IO.Path.DirectorySeparatorChar + "000.ArSuspendJob"))
                    return "Suspended";
                else
                {
                    string[] start = Directory.GetFiles(JobFolder(job), "*.ArStart");
                    if (start.Length == 0)
                        return "Idle";
                    else
                    {
                        string[] tasks = Directory.GetFiles(JobFolder(job), "*.ArTask");
                        // The job is reported as completed once it has been started and no .ArTask
                        // files are left.
                        if (tasks.Length == 0)
                            return "Completed";
                        // The .ArStart file name is the start time that StartJob wrote with
                        // "yyyyMMddHHmmss". For example, 20240301093000 gives 2024-03-01 09:30:00.
                        // If there are several start files, only the first one returned is used. A
                        // malformed name throws here and the job is reported as "Unknown".
                        string dt = System.IO.Path.GetFileNameWithoutExtension(start[0]);
                        DateTime jobtime;
                        string yr, mo, dd, hr, mi;
                        jobtime = new DateTime(int.Parse(yr = dt.Substring(0, 4)), int.Parse(mo = dt.Substring(4, 2)), int.Parse(dd = dt.Substring(6, 2)), int.Parse(hr = dt.Substring(8, 2)), int.Parse(mi = dt.Substring(10, 2)), int.Parse(dt.Substring(12, 2)));

                        // A start time in the future means the job is scheduled; once that time
                        // has passed, nodes may latch its tasks.
                        if (jobtime.CompareTo(DateTime.Now) > 0)
                            return "Scheduled (" + yr + ":" + mo + ":" + dd + "  " + hr + ":" + mi + ")";
                        else
                            return "Active";
                    }
                }
            }
            catch { return "Unknown"; }
        }

        // For convenience and completeness here are the all the Folder / File references

        private string InternalFolder
        {
            get
            {
                return FarmFolder + System.IO.Path.DirectorySeparatorChar + "Internal";
            }
        }

        private string NodeFolder
        {
            get
            {
                // Node marker files (.ArMachine, .ArRunning, .ArSuspend) and logs share the
                // Internal folder with the Jobs folder.
                return FarmFolder + System.IO.Path.DirectorySeparatorChar + "Internal";
            }
        }

        private string JobsFolder
        {
            get
            {
                return InternalFolder + System.IO.Path.DirectorySeparatorChar + "Jobs";
            }
        }

        public String JobFolder(String job)
        {
            return JobsFolder + System.IO.Path.DirectorySeparatorChar + publicJobName(job);
        }

        private String OutputsFolder
        {
            get
            {
                return FarmFolder + System.IO.Path.DirectorySeparatorChar + "Output";
            }
        }

        public String OutputFolder(String job)
        {
            return OutputsFolder + System.IO.Path.DirectorySeparatorChar + publicJobName(job);
        }

        private string JobNameFromJobFolder(string folder)
        {
            try
            {
                // strip off "ArJob-" from root name
                if (System.IO.Path.GetFileName(folder).Substring(0, 6) == "ArJob-")
                    return System.IO.Path.GetFileName(folder).Substring("ArJob-".Length);
                else
                    return "";
            }
            catch { return ""; }
        }

        public string AddJob(string suffix = "")
        {
            //
            // This method returns a new job name, not yet scheduled for render, so you
            //  can prepare the associated task folders without it immediately beginning to
            //  render.
            //
            // This method does not tell the farm that the job is ready to run until
            //  StartJob() is called.
            //
            // In the current implementation, job names are calculated from the system
            //  time. If the suffix (above) is set, it is concatenated to the add the
            //  system-time-based name to provide a means to create a unique job name. 
            //      
            string jobname;
            try
            {
                // The job name has one-second resolution, so two AddJob calls within the same
                // second need different suffixes to get distinct folders.
                jobname = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + suffix;
                //
                // Create job folders here
                //
                Directory.CreateDirectory(JobFolder(jobname));
                Directory.CreateDirectory(OutputFolder(jobname));
                return jobname;
            }
            catch { return ""; }
        }

        public void RemoveJob(string job)
        {
            //
            // This method deletes the job from the farm and any outputs. 
            //
            try
            {
                // The output folder is deleted first; if that throws, the job folder is left in
                // place.
                Directory.Delete(OutputFolder(job), true);
                Directory.Delete(JobFolder(job), true);
            }
            catch { }
        }

        public void StartJob(string job, DateTime dt)
        {
            //
            // This method assumes the the named job has already been added, and that
            //  the set of tasks has been created and placed in the job folder.
            //
            // This method call initiates the start of the job by the ArNodes.
            //
            try
            {
                // The output folder is created again here so that the job is listed by GetJobs,
                // which enumerates Output rather than Jobs.
                Directory.CreateDirectory(OutputFolder(job));
                // The start marker's name encodes the scheduled start time that JobState parses.
                System.IO.StreamWriter sw = new System.IO.StreamWriter(JobFolder(job) + System.IO.Path.DirectorySeparatorChar + dt.ToString("yyyyMMddHHmmss") + ".ArStart");
                sw.Close();
            }
            catch { }
        }

        public void SuspendJob(string job)
        {
            //
            // Call SuspendJob() to suspend the job such that no ArNodes will start a new task from that job.
            //
            try
            {
                // The fixed name 000.ArSuspendJob is the single marker that JobState and the
                // watcher look for.
                System.IO.StreamWriter sw = new System.IO.StreamWriter(JobFolder(job) + System.IO.Path.DirectorySeparatorChar + "000.ArSuspendJob");
                sw.Close();
            }
            catch { }
        }

        public void ResumeJob(string job)
        {
            //
            // Call ResumeJob to resume rendering a previously suspended job.
            //
            try
            {
                System.IO.File.Delete(JobFolder(job) + System.IO.Path.DirectorySeparatorChar + "000.ArSuspendJob");
            }
            catch { }
        }

        public bool AddTask(string task, string job, FarmTask ft)
        {
            //
            // This is the simple method used to add a 'task' to the farm so that an ArNode can
            //  start rendering the task. Normally this method is used to add a task to a job,
            //  but before the job has been started.
            //
            // Once a job has been started, this can be used to add additional tasks to the job
            //  the nodes will then render additional segments of an image in addition to components
            //  of the image already rendering.
            //
            try
            {
                ft.Write(JobFolder(job) + System.IO.Path.DirectorySeparatorChar + task + ".ArTask");
                return true;
            }
            catch { return false; }
        }

        public string TaskState(string task, string job, out string node, out DateTime? time)
        {
            //
            // Call the TaskState method to determine the current state of a task in a job.
            //  If the state is running, the node name is returned through the node string and
            //  the time it began running is available through the DateTime? variable.

            try
            {
                node = "";
                time = null;
                // Only the first matching .ArNode file is reported, even if more than one node has
                // a link file for this task.
                string[] result = Directory.GetFiles(JobFolder(job), task + ".*.ArNode");
                if (result.Length == 0) return "Waiting";
                System.IO.FileInfo fi = new System.IO.FileInfo(result[0]);
                time = fi.CreationTime;
                char[] separator = { '.' };
                string[] substrings = result[0].Split(separator);
                if (substrings.Length < 2)
                    return "";
                // The node is the second-to-last dot-separated part of the full path; the pattern
                // used above guarantees the name ends in task.node.ArNode.
                node = substrings[substrings.Length - 2];
                return "Running";
            }
            catch { node = ""; time = null; return ""; }
        }

        public string[] GetTasks(string job)
        {
            //
            // Gets an array of task names for the specified job
            //
            string[] FileList = Directory.GetFiles(JobFolder(job), "*.ArTask");
            String[] Tasks = new String[FileList.Length];
            int index = 0;
            foreach (string f in FileList)
            {
                Tasks[index++] = System.IO.Path.GetFileNameWithoutExtension(f);
            }
            return Tasks;
        }

        private string TaskNodeFileName(LatchedTask lt)
        {
            return JobFolder(lt.m_job) + System.IO.Path.DirectorySeparatorChar + lt.m_task + "." + lt.m_node + ".ArNode";
        }

        private string NodeRunningFileName(LatchedTask lt)
        {
            return NodeFolder + System.IO.Path.DirectorySeparatorChar + lt.m_node + ".ArRunning";
        }

        private void SplitTaskNodeFile(string file, out string task, out string node)
        {
            try
            {
                char[] separator = { '.' };
                string[] substrings = file.Split(separator);
                // The guard only ensures two parts. With exactly two parts, the index for task is
                // -1 and throws; the catch then returns both names as "".
                if (substrings.Length >= 2)
                {
                    node = substrings[substrings.Length - 2];
                    task = substrings[substrings.Length - 3];
                }
                else
                {
                    node = "";
                    task = "";
                }
            }
            catch { node = ""; task = ""; }
        }

        public void Log(string node, string msg)
        {
            //
            // Writes a message to the named node in the farm logging folder. 
            //
            if (EnableLogging)
                File.AppendAllText(NodeFolder + System.IO.Path.DirectorySeparatorChar + node + ".ArLog", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + " " + msg + Environment.NewLine);

        }

        public LatchedTask LatchTask(string job, string task, string node)
        {
            //
            // This method should be called with a job and task choosen from GetJobs()
            //  and GetTasks(), and the name of the node requesting to render the task.
            //
            // if successful, the method returns a LatchedTask structure which is used
            //  by ArNode and internal methods to perform render operations; if it returns
            //  a null LatchTask structure, then the first parameter passed is not valid.
            //
            FileStream fs = null;
            try
            {
                string tname = JobFolder(job) + System.IO.Path.DirectorySeparatorChar + task + ".ArTask";
                // A zero-length task file is what RemoveLatchedTask leaves behind before deleting
                // it, so an empty file means the task is finished or being removed and must not be
                // claimed.
                if (new System.IO.FileInfo(tname).Length == 0)
                    return null;  // It has no configuration record, skip it.

                // An exclusive open on the .ArTask file is the claim itself: a second node's open
                // fails while this stream lives, so it moves to the next task. The stream stays
                // open inside the returned LatchedTask until ReleaseTask or RemoveLatchedTask
                // disposes it.
                try { fs = File.Open(tname, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch { return null; }

                if (fs == null) return null;

                LatchedTask ltask = new LatchedTask() { m_fs = fs, m_task = task, m_job = job, m_node = node };

                // Create the .node file indicating that the link between this Task and this Node process is active
                new System.IO.StreamWriter(TaskNodeFileName(ltask)).Close();

                // Create the .running file indicating that we are updating this node, so other nodes will skip.
                new System.IO.StreamWriter(NodeRunningFileName(ltask)).Close();

                Log(node, "Latched Task " + job + ":" + task);

                return ltask;
            }
            catch
            {
                // A claim that could not be completed is given up, so the task stays free.
                fs?.Dispose();
                Log(node, "Error Latching Task " + job + ":" + task);
                return null;
            }
        }

        public void ReleaseTask(LatchedTask lt)
        {
            //
            // Release the task, but don't clean it up; it may be resumed later.
            //
            try
            {
                // call this if you render the task only some, but not all, the iterations
                lt.m_fs.Dispose();
            }
            catch { }

            try
            {
                File.Delete(TaskNodeFileName(lt));
                File.Delete(NodeRunningFileName(lt));
                Log(lt.m_node, "Warning-- Task Released Without Removal " + lt.m_job + ":" + lt.m_task);
            }
            catch { }
        }

        public void RemoveLatchedTask(LatchedTask lt)
        {
            //
            // Removes a task from the farm. A good example of this is if the ArNode sees
            //  that all of the iterations of a task have completed, it will call this method.
            //  The ArNode saves its "imagefile.accum" file, appends the "imagefile.accum" 
            //  to its "imagefile.sum" file, and releases the task.
            //
            // For completeness sake, it also may be called if a node completely completed
            //  a task and saved the time/time image and its accumulation somewhere, but
            //  that finishing process was conducted outside of MivoVo in a different
            //  application.
            //
            // This method may also be used in the case of an abandoned task -- where
            //  the job is completely finished, but process died without properly removing itself. 
            //
            try
            {
                string fileName = lt.m_fs.Name;
                // Truncating to zero while the exclusive handle is still held marks the task as
                // done even if the delete below fails, because LatchTask skips zero-length task
                // files.
                lt.m_fs.Seek(0, System.IO.SeekOrigin.Begin);
                lt.m_fs.SetLength(0);
                lt.m_fs.Flush();
                lt.m_fs.Dispose();
                Log(lt.m_node, "Task Set To Zero Length " + lt.m_job + ":" + lt.m_task);

                File.Delete(TaskNodeFileName(lt));
                File.Delete(NodeRunningFileName(lt));
                // The task file is deleted only after the stream is disposed, since the open
                // handle was taken with FileShare.None.
                File.Delete(fileName);
                // See if this was the last task, and remove the job if it was...
                Log(lt.m_node, "Task File Deleted " + lt.m_job + ":" + lt.m_task);
                // When this was the last task, the job folder is removed; JobState then reports
                // the job as "Completed" because its job folder no longer exists, while the output
                // folder is kept.
                if (GetTasks(lt.m_job).Length == 0)
                    Directory.Delete(JobFolder(lt.m_job), true);
            }
            catch { Log(lt.m_node, "Error Removing Task " + lt.m_job + ":" + lt.m_task); }
        }

        public LatchedTask GetNextAvailableTask(String node)
        {
            //
            // Using the named node, this method determines the next available task
            //  the node may begin working on. It will return null if there are no
            //  tasks for the node, otherwise it returns a latchedtask.
            //
            // This method does not directly handle node priority.  If you wish to
            //  implement priority per job or per node, you will need to customize;
            //  GetNextAvailableTask(node, job)
            //
            try
            {
                string[] JobList = GetJobs();

                foreach (string j in JobList)
                {
                    // Only "Active" jobs are searched, so suspended, idle, scheduled-in-the-future
                    // and completed jobs are never latched.
                    if (JobState(j) == "Active")
                    {
                        string[] TaskList = GetTasks(j);
                        foreach (string t in TaskList)
                        {
                            // A null from LatchTask means another node holds the task, or it is
                            // empty or unreadable, so the loop tries the next task.
                            LatchedTask lt = LatchTask(j, t, node);
                            if (lt != null)
                                return lt;
                        }
                    }
                }
                return null;
            }
            catch { return null; }
        }
    }

    public class FarmEventArgs : EventArgs
    {
        public string NodeName
        {
            get;
            set;
        }
        public string JobName
        {
            get;
            set;
        }
        public string TaskName
        {
            get;
            set;
        }
        public FarmEventType EventType
        {
            get;
            set;
        }

    }

    public class LatchedTask
    {
        public FileStream m_fs;
        public string m_task;
        public string m_job;
        public string m_node;
    }

    public class FarmTask
    {
        public string m_SceneFile;
        public string m_Suffix;
        public string m_OutputFolder;
        public string m_Prefix;
        public int m_Width;
        public int m_Height;
        public int m_Minutes;
        public int m_Iterations;

        public FarmTask()
        {
            // -1 is the default iteration count when a task file has no Iterations element.
            m_Iterations = -1;
        }

        public int Read(string filename)
        {
            XmlDocument d = new XmlDocument();
            // A null resolver stops the loader from fetching external entities or DTDs referenced
            // by the task file.
            d.XmlResolver = null;
            try
            {

                // Open the XML source document.
                d.Load(filename);
                XmlNode n = d.DocumentElement;
                // Returns 0 for a wrong root element or any load error, and 1 on success.
                if (n.Name != "FarmTask")
                    return 0;
                return Read(n);
            }
            catch { return 0; }
        }

        public int Read(FileStream fs)
        {
            XmlDocument d = new XmlDocument();
            d.XmlResolver = null;
            try
            {

                // Open the XML source document.
                d.Load(fs);
                XmlNode n = d.DocumentElement;
                if (n.Name != "FarmTask")
                    return 0;
                return Read(n);
            }
            catch { return 0; }
        }

        public int Read(XmlNode n)
        {
            SceneObject.ReadElement(n, "SceneFile", ref m_SceneFile);
            SceneObject.ReadElement(n, "OutputFolder", ref m_OutputFolder);
            SceneObject.ReadElement(n, "Suffix", ref m_Suffix);
            SceneObject.ReadElement(n, "Prefix", ref m_Prefix);
            SceneObject.ReadElement(n, "Width", ref m_Width);
            SceneObject.ReadElement(n, "Height", ref m_Height);
            SceneObject.ReadElement(n, "Minutes", ref m_Minutes);
            SceneObject.ReadElement(n, "Iterations", ref m_Iterations);
            return 1;
        }

        public int Write(string filename)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            XmlWriter w = XmlWriter.Create(filename, settings);

            int result = Write(w);
            // Closing the writer flushes it and releases the file; a failed Write would leave the
            // writer open, because nothing closes it on an exception.
            w.Close();
            return result;
        }

        public int Write(XmlWriter w)
        {
            w.WriteStartElement("FarmTask");

            w.WriteElementString("SceneFile", m_SceneFile != null ? m_SceneFile : "");
            w.WriteElementString("OutputFolder", m_OutputFolder != null ? m_OutputFolder : "");
            w.WriteElementString("Suffix", m_Suffix != null ? m_Suffix : "");
            w.WriteElementString("Prefix", m_Prefix != null ? m_Prefix : "");
            w.WriteElementString("Width", XmlConvert.ToString(m_Width));
            w.WriteElementString("Height", XmlConvert.ToString(m_Height));
            w.WriteElementString("Minutes", XmlConvert.ToString(m_Minutes));
            w.WriteElementString("Iterations", XmlConvert.ToString(m_Iterations));

            w.WriteEndElement();
            return 1;
        }
		
    }
}
