/*
 * Runs ArFarm end to end in a fresh temporary folder. It sets the farm path and verifies the
 * folder layout, then creates a job with two tasks and latches those tasks to two nodes. Removing
 * the tasks one by one finally completes the job, and FarmEvent must raise JobCreated, TaskCreated
 * and JobCompleted along the way. The farm path is seen by every ArFarm instance, so the test
 * saves the previous path and restores it in finally before deleting the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class FarmTests
    {
        [Fact]
        public void AFarmRunsJobsThroughLatchedTasks()
        {
            ArFarm farm = new ArFarm();
            string previous = farm.FarmFolder;
            // A GUID in the folder name keeps concurrent runs from sharing a farm.
            string folder = Path.Combine(Path.GetTempPath(), "farm" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // a farm object made before the farm is set up sees the path once another sets it
                farm.FarmFolder = "";
                ArFarm monitor = new ArFarm();
                Assert.Equal("", monitor.FarmFolder);
                farm.FarmFolder = folder;
                Assert.Equal(folder, monitor.FarmFolder);
                Assert.True(farm.VerifyFarm());
                Assert.True(Directory.Exists(Path.Combine(folder, "Internal", "Jobs")));
                Assert.True(Directory.Exists(Path.Combine(folder, "Output")));

                var raised = new ConcurrentDictionary<FarmEventType, string>();
                // The dictionary keeps the last job name for each event type. Events are awaited
                // with SpinUntil and a 10-second limit, and the concurrent dictionary guards
                // against handlers running on another thread.
                farm.FarmEvent += (s, e) => raised[e.EventType] = e.JobName;
                Assert.True(farm.EnableEvents(null));
                string job = farm.AddJob("-stairs_v2.1");
                Assert.Equal("Idle", farm.JobState(job));
                Assert.True(SpinWait.SpinUntil(() => raised.ContainsKey(FarmEventType.JobCreated), 10000));
                Assert.Equal(job, raised[FarmEventType.JobCreated]);
                // Only T1 carries 50 iterations, which lets the test later tell the two task files
                // apart when it reads one back.
                Assert.True(farm.AddTask("T1", job, new FarmTask { m_SceneFile = "room.ArScene", m_Width = 640, m_Iterations = 50 }));
                Assert.True(farm.AddTask("T2", job, new FarmTask { m_SceneFile = "room.ArScene", m_Width = 320 }));
                farm.StartJob(job, DateTime.Now);
                Assert.Equal("Active", farm.JobState(job));
                Assert.Contains(job, farm.GetJobs());
                Assert.True(SpinWait.SpinUntil(() => raised.ContainsKey(FarmEventType.TaskCreated), 10000));
                Assert.Equal(job, raised[FarmEventType.TaskCreated]);

                farm.StartNode("nodeA");
                Assert.Contains("nodeA", farm.GetNodes());
                Assert.Equal("Active", farm.NodeState("nodeA"));

                // Getting a task latches it to the node: the task becomes Running on nodeA, and
                // the node itself reports Running instead of Active.
                LatchedTask first = farm.GetNextAvailableTask("nodeA");
                Assert.NotNull(first);
                string node;
                DateTime? since;
                Assert.Equal("Running", farm.TaskState(first.m_task, job, out node, out since));
                Assert.Equal("nodeA", node);
                Assert.Equal("Running", farm.NodeState("nodeA"));
                // A task already latched by nodeA cannot be latched again by nodeB, so LatchTask
                // returns null and nodeB is handed the other task.
                Assert.Null(farm.LatchTask(job, first.m_task, "nodeB"));
                LatchedTask second = farm.GetNextAvailableTask("nodeB");
                Assert.NotEqual(first.m_task, second.m_task);

                // a node reads its task through the latch; the file itself is held exclusively
                LatchedTask t1 = first.m_task == "T1" ? first : second;
                FarmTask read = new FarmTask();
                Assert.Equal(1, read.Read(t1.m_fs));
                Assert.Equal("room.ArScene", read.m_SceneFile);
                Assert.Equal(640, read.m_Width);
                Assert.Equal(50, read.m_Iterations);

                // The job stays Active while any latched task remains and turns Completed when the
                // last one is removed; after that, no task is left to hand out.
                farm.RemoveLatchedTask(first);
                Assert.Equal("Active", farm.JobState(job));
                farm.RemoveLatchedTask(second);
                Assert.Equal("Completed", farm.JobState(job));
                Assert.True(SpinWait.SpinUntil(() => raised.ContainsKey(FarmEventType.JobCompleted), 10000));
                Assert.Equal(job, raised[FarmEventType.JobCompleted]);
                Assert.Null(farm.GetNextAvailableTask("nodeA"));

                // Each node logs to its own file under Internal; removing a latched task also
                // writes "Task File Deleted" there, as the last assertion shows.
                farm.Log("nodeA", "all done");
                Assert.Contains("all done", File.ReadAllText(Path.Combine(folder, "Internal", "nodeA.ArLog")));
                Assert.Contains("Task File Deleted", File.ReadAllText(Path.Combine(folder, "Internal", "nodeA.ArLog")));
            }
            finally
            {
                farm.FarmFolder = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
