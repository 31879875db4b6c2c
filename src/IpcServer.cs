using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MivoVo
{

    /// <summary>
    /// Helper side of the link. It attaches to the shared memory the client created, under the same
    /// ID.
    /// </summary>
    public class IPCServer
    {
        public IPCPipe thePipe;

        public IPCServer()
        {

        }
        /// <summary>
        /// Connect to the server created by the other process.
        /// </summary>
        public bool Connect(string ID, ConcurrentQueue<ArIPCRequest> queue)
        {
            try
            {
                InputQueue = queue;
                OutputQueue = new ConcurrentQueue<ArIPCRequest>();
                thePipe = new MMFPipe();
                // This throws if the client has not yet created the pipe with this ID, and Connect
                // then returns false.
                thePipe.ConnectToExisting(ID);
                //Reader stream and request queue are ready. Now launch the monitoring threads.
                RequestProcessor = new Thread(ListenForRequests);
                RequestProcessor.Start(this);
                MessageDispatcher = new Thread(SendQueuedMessages);
                MessageDispatcher.Start(this);

                return true;
            }
            catch
            {
                // do nothing
            }
            return false;
        }

        /// <summary>
        /// Every request, Disconnect included, is passed to the caller's queue. After Disconnect,
        /// or when the pipe fails, Quit is set so the sender can stop.
        /// </summary>
        public static void ListenForRequests(object data)
        {
            IPCServer server = data as IPCServer;
            try
            {
                ArIPCRequest request;
                do
                {
                    server.thePipe.GetMsgFromClient(out request);
                    server.InputQueue.Enqueue(request);
                }
                while (request.Action != "Disconnect");
            }
            catch
            {
                // do nothing
            }
            server.Quit = true;
        }

        private static void SendQueuedMessages(object data)
        {
            IPCServer server = data as IPCServer;
            while (true)
            {
                ArIPCRequest rp;
                bool bGotMessage = server.OutputQueue.TryDequeue(out rp);
                if(bGotMessage)
                {
                    // send it
                    server.thePipe.SendMsgToClient(rp);
                }
                else
                {
                    // Quit is checked only when the queue is empty, so messages already queued are
                    // still sent before the thread exits.
                    if (server.Quit)
                        return;                 // end of road for this thread
                    Thread.Sleep(100);
                }
            }
        }

        public void QueueMessage(ArIPCRequest rp)
        {
            try
            {
                OutputQueue.Enqueue(rp);
            }
            catch
            {
                // do nothing
            }
        }

        private Thread RequestProcessor { get; set; }
        Thread MessageDispatcher { get; set; }
        ConcurrentQueue<ArIPCRequest> InputQueue { get; set; }
        ConcurrentQueue<ArIPCRequest> OutputQueue { get; set; }
        public bool Quit { get; set; }


    }
}
