/*
 * Defines the request record that travels over the pipe in both directions, the event arguments
 * IPCClient builds from it, and the abstract pipe both ends use. What Data through Data4 hold
 * depends on Action. For example, for MaterialNameChanged, Data and Data2 carry the old and new
 * names.
 */
using System;
using System.Diagnostics;
namespace MivoVo
{
    #region events and parameters
    /// <summary>
    /// A class for data passed back and forth between the client and the server
    /// </summary>
    [Serializable]
    public class ArIPCRequest
    {
        public string Action { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// For WindowStateChanged, a nonzero value means the window is shown.
        /// </summary>
        public int ReturnCode { get; set; }
        public string Data { get; set; }
        public string Data2 { get; set; }
        public string Data3 { get; set; }
        public string Data4 { get; set; }
    }




    public class IPCEventArgs : EventArgs
    {
        public int ReturnCode { get; set; }
        public string Data { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }
        public string Action { get; set; }
    }

    /// <summary>
    /// IPCClient calls StartNew, SendMsgToServer, SendMsgToServerWait and GetMsgFromServer.
    /// IPCServer calls ConnectToExisting, GetMsgFromClient and SendMsgToClient.
    /// </summary>
    public abstract class IPCPipe
    {
        public abstract bool StartNew(object StartInfo);
        public abstract bool ConnectToExisting(object StartInfo);
        public abstract bool SendMsgToServer(ArIPCRequest rp);
        public abstract bool SendMsgToServerWait(ref ArIPCRequest rp, Process serverProcess = null);
        public abstract bool GetMsgFromServer(out ArIPCRequest rp);
        public abstract bool SendMsgToClient(ArIPCRequest rp);
        public abstract bool GetMsgFromClient(out ArIPCRequest rp);

        public abstract bool BeginGetMsgFromClient(out ArIPCRequest rp);
        public abstract void EndGetMsgFromClient(ArIPCRequest rp);
    }

    #endregion
}
