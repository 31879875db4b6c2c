/*
 * Carries ArIPCRequest messages between two processes through one named memory-mapped file cut
 * into three equal views: Input for client-to-server messages, Output for server-to-client
 * messages, and Duplex for a request that waits for its reply. One side calls StartNew to create
 * the mapping, mutexes and events under names built from an ID string, and the other side calls
 * ConnectToExisting with the same ID to open them. Each view holds one message at a time. A named
 * mutex guards its bytes, one auto-reset event marks the slot free and another marks it filled.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace MivoVo
{
	class MMFPipe : IPCPipe
	{
		#region Members
		/// <summary>
		/// Set from StartInfo as a string; a non-string StartInfo leaves it null, and every name
		/// then reduces to its bare prefix.
		/// </summary>
		public string ID { get; set; }

		private MemoryMappedFile MMF { get; set; }
		private MemoryMappedViewStream Input { get; set; }
		private MemoryMappedViewStream Output { get; set; }
		private MemoryMappedViewStream Duplex { get; set; }
		private Mutex InputLock { get; set; }
		private Mutex OutputLock { get; set; }
		private Mutex DuplexLock { get; set; }
		/// <summary>
		/// Per channel, the waiting/in event tells the reader that a message is ready, and the
		/// processed/out event tells a writer that the slot is free; being auto-reset, each Set
		/// releases one waiter.
		/// </summary>
		private EventWaitHandle InputWaiting { get; set; }
		private EventWaitHandle InputProcessed { get; set; }
		private BinaryFormatter InputFormatter { get; set; }
		private EventWaitHandle OutputWaiting { get; set; }
		private EventWaitHandle OutputProcessed { get; set; }
		private BinaryFormatter OutputFormatter { get; set; }
		private EventWaitHandle DuplexIn { get; set; }
		private EventWaitHandle DuplexOut { get; set; }
		private BinaryFormatter DuplexFormatter { get; set; }
		#endregion

		#region Constructors
		public MMFPipe()
		{
		}
		#endregion

		#region Methods
		public override bool StartNew(object StartInfo)
		{
			// Each view is 40 * 1024 * 1024 = 41,943,040 bytes, so the mapping is 125,829,120
			// bytes and the views start at 0, 41,943,040 and 83,886,080; a serialized request must
			// fit in one view.
			const int sz = 40 * 1024 * 1024;

			ID = StartInfo as string;

			//Create MMF and Stream
			MMF = MemoryMappedFile.CreateNew("ArStudio_" + ID, sz * 3);
			Input = MMF.CreateViewStream(0 * sz, sz);
			Output = MMF.CreateViewStream(1 * sz, sz);
			Duplex = MMF.CreateViewStream(2 * sz, sz);

			// Create semaphores, locks, etc.
			InputLock = new Mutex(false, "ArStudioInputLock_" + ID);
			OutputLock = new Mutex(false, "ArStudioOutputLock_" + ID);
			DuplexLock = new Mutex(false, "ArStudioDuplexLock_" + ID);
			InputWaiting = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioInputEvent_" + ID);
			InputProcessed = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioInputProcessed_" + ID);
			// The creator marks each channel free once so that the first send does not block;
			// ConnectToExisting opens these same events and so does not set them again.
			InputProcessed.Set();
			InputFormatter = new BinaryFormatter() { Binder = new RequestBinder() };
			OutputWaiting = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioOutputEvent_" + ID);
			OutputProcessed = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioOutputProcessed_" + ID);
			OutputProcessed.Set();
			OutputFormatter = new BinaryFormatter() { Binder = new RequestBinder() };
			DuplexIn = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioDuplexInEvent_" + ID);
			DuplexOut = new EventWaitHandle(false, EventResetMode.AutoReset, "ArStudioDuplexOutProcessed_" + ID);
			DuplexOut.Set();
			DuplexFormatter = new BinaryFormatter() { Binder = new RequestBinder() };

			return (true);
		}

		public override bool ConnectToExisting(object StartInfo)
		{
			// Must match the size in StartNew so the views line up with the creator's offsets.
			const int sz = 40 * 1024 * 1024;

			ID = StartInfo as string;

			//Create MMF and Stream
			MMF = MemoryMappedFile.OpenExisting("ArStudio_" + ID);
			Input = MMF.CreateViewStream(0 * sz, sz);
			Output = MMF.CreateViewStream(1 * sz, sz);
			Duplex = MMF.CreateViewStream(2 * sz, sz);

			// Create semaphores, locks, etc.
			InputLock = Mutex.OpenExisting("ArStudioInputLock_" + ID);
			OutputLock = Mutex.OpenExisting("ArStudioOutputLock_" + ID);
			DuplexLock = Mutex.OpenExisting("ArStudioDuplexLock_" + ID);
			InputWaiting = EventWaitHandle.OpenExisting("ArStudioInputEvent_" + ID);
			InputProcessed = EventWaitHandle.OpenExisting("ArStudioInputProcessed_" + ID);
			InputFormatter = new BinaryFormatter() { Binder = new RequestBinder() };
			OutputWaiting = EventWaitHandle.OpenExisting("ArStudioOutputEvent_" + ID);
			OutputProcessed = EventWaitHandle.OpenExisting("ArStudioOutputProcessed_" + ID);
			OutputFormatter = new BinaryFormatter() { Binder = new RequestBinder() };
			DuplexIn = EventWaitHandle.OpenExisting("ArStudioDuplexInEvent_" + ID);
			DuplexOut = EventWaitHandle.OpenExisting("ArStudioDuplexOutProcessed_" + ID);
			DuplexFormatter = new BinaryFormatter() { Binder = new RequestBinder() };

			return (true);
		}

		public override bool SendMsgToServer(ArIPCRequest rp)
		{
			try
			{
				// Blocks until the Input slot is free, writes, and signals the server without
				// waiting for the message to be read.
				SendMsg(rp, Input, InputFormatter, InputLock, InputProcessed, InputWaiting);
				return (true);
			}
			catch { }
			return (false);
		}

		public override bool SendMsgToServerWait(ref ArIPCRequest rp, System.Diagnostics.Process serverProcess = null)
		{
			try
			{
				// Checked up front because SendMsg waits on the free event without a timeout; the
				// exit check runs again only while waiting for the reply.
				if (serverProcess != null && serverProcess.HasExited)
					return false;

				SendMsgWait(ref rp, Duplex, DuplexFormatter, DuplexLock, DuplexOut, DuplexIn, serverProcess);
				 return (true);
			}
			catch { }
			return (false);
		}

		public override bool GetMsgFromServer(out ArIPCRequest rp)
		{
			// Gives the out parameter a value on the path where GetMsg throws and the exception is
			// swallowed.
			rp = new ArIPCRequest();
			try
			{
				GetMsg(out rp, Output, OutputFormatter, OutputLock, OutputProcessed, OutputWaiting);
				return (true);
			}
			catch { }
			return (false);
		}

		public override bool GetMsgFromClient(out ArIPCRequest rp)
		{
			rp = new ArIPCRequest();
			try
			{
				GetMsg(out rp, Input, InputFormatter, InputLock, InputProcessed, InputWaiting);
				return (true);
			}
			catch { }
			return (false);
		}

		public override bool BeginGetMsgFromClient(out ArIPCRequest rp)
		{
			try
			{
				// Polls without blocking: true means a Duplex request was read and the slot stays
				// claimed until EndGetMsgFromClient writes the reply; false means nothing was
				// waiting.
				return BeginGetMsg(out rp, Duplex, DuplexFormatter, DuplexLock, DuplexOut, DuplexIn);
			}
			catch { rp = new ArIPCRequest(); }
			return (false);
		}

		public override void EndGetMsgFromClient(ArIPCRequest rp)
		{
			// Unlike the other public methods, this one lets exceptions propagate.
			EndGetMsg(rp, Duplex, DuplexFormatter, DuplexLock, DuplexOut);
		}

		public override bool SendMsgToClient(ArIPCRequest rp)
		{
			try
			{
				SendMsg(rp, Output, OutputFormatter, OutputLock, OutputProcessed, OutputWaiting);
				return (true);
			}
			catch { }
			return (false);

		}

		private void SendMsg(ArIPCRequest rp, MemoryMappedViewStream Stream, BinaryFormatter Formatter, Mutex Lock, EventWaitHandle Empty, EventWaitHandle Full)
		{
			// Waiting consumes the free event's auto-reset signal, so this writer owns the slot
			// until it or a reader sets the event again.
			Empty.WaitOne();
			Lock.WaitOne();
			try
			{
				Formatter.Serialize(Stream, rp);
			}
			catch
			{
				// Nothing was sent, so the channel stays free for the next message.
				Empty.Set();
				throw;
			}
			finally
			{
				// Rewinds in both outcomes so the next write or read through this view starts at
				// offset 0, where the other side expects the message; each process has its own
				// stream position.
				Stream.Seek(0, System.IO.SeekOrigin.Begin);
				Lock.ReleaseMutex();
			}
			Full.Set();

		}

		private void GetMsg(out ArIPCRequest rp, MemoryMappedViewStream Stream, BinaryFormatter Formatter, Mutex Lock, EventWaitHandle Empty, EventWaitHandle Full)
		{
			rp = new ArIPCRequest();
			Full.WaitOne();
			Lock.WaitOne();
			rp = (ArIPCRequest)Formatter.Deserialize(Stream);
			Stream.Seek(0, System.IO.SeekOrigin.Begin);
			Lock.ReleaseMutex();
			Empty.Set();
		}

		private bool BeginGetMsg(out ArIPCRequest rp, MemoryMappedViewStream Stream, BinaryFormatter Formatter, Mutex Lock, EventWaitHandle Empty, EventWaitHandle Full)
		{
			rp = new ArIPCRequest();
			// A zero timeout tests and, if the event is set, consumes the filled signal; the free
			// event is not set here, which keeps other Duplex senders out until the reply is
			// written.
			if (Full.WaitOne(0))
			{
				Lock.WaitOne();
				rp = (ArIPCRequest)Formatter.Deserialize(Stream);
				Stream.Seek(0, System.IO.SeekOrigin.Begin);
				Lock.ReleaseMutex();
				return (true);
			}
			return (false);
		}
		public void EndGetMsg(ArIPCRequest rp, MemoryMappedViewStream Stream, BinaryFormatter Formatter, Mutex Lock, EventWaitHandle Empty)
		{
			Lock.WaitOne();
			// Overwrites the request in the same view, so the reply is what the waiting sender
			// deserializes next.
			Formatter.Serialize(Stream, rp);
			Stream.Seek(0, System.IO.SeekOrigin.Begin);
			Lock.ReleaseMutex();
			Empty.Set();
		}

		private void SendMsgWait(ref ArIPCRequest rp, MemoryMappedViewStream Stream, BinaryFormatter Formatter, Mutex Lock, EventWaitHandle Empty, EventWaitHandle Full, Process externalProcess = null)
		{
			try
			{
				SendMsg(rp, Stream, Formatter, Lock, Empty, Full);

				rp.Data = null;
				// EndGetMsg sets the free event after writing the reply; waking every 1000 ms lets
				// an exited process end the wait with an IOException, while a null process means
				// waiting indefinitely.
				while (Empty.WaitOne(1000) == false)
				{
					if (externalProcess != null && externalProcess.HasExited == true)
						throw new System.IO.IOException("The helper exited before it answered.");
				}
				Lock.WaitOne();
				rp = (ArIPCRequest)Formatter.Deserialize(Stream);
				Stream.Seek(0, System.IO.SeekOrigin.Begin);
				Lock.ReleaseMutex();
				// Reading the reply consumed the free signal, so it is set again to let the next
				// Duplex sender in.
				Empty.Set();
			}
			catch { rp.Data = null; throw; }
		}
		#endregion
	}

	/// <summary>
	/// Lets the pipe's formatters build requests and nothing else from the shared memory.
	/// </summary>
	sealed class RequestBinder : System.Runtime.Serialization.SerializationBinder
	{
		/// <summary>
		/// Every requested type name other than ArIPCRequest's full name makes deserialization
		/// fail; the assembly name is not checked.
		/// </summary>
		public override System.Type BindToType(string assemblyName, string typeName)
		{
			if (typeName != typeof(ArIPCRequest).FullName)
				throw new System.Runtime.Serialization.SerializationException(typeName);
			return typeof(ArIPCRequest);
		}
	}
}
