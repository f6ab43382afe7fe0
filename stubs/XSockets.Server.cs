// Stand-in for XSockets.NET, which no registry serves: a small WebSocket server (RFC 6455 on
// System.Net.Sockets). Each connection gets a new controller named by its URL's path; a text
// frame {"event": NAME, "data": VALUE} calls the controller's public method NAME
// (case-insensitive) with VALUE bound to its one parameter, else goes to OnMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using XSockets.Core.Common.Configuration;
using XSockets.Core.Common.Socket;
using XSockets.Core.Common.Socket.Event.Arguments;

namespace XSockets.Core.XSocket
{
	class XSocketServerContainer : IXSocketServerContainer
	{
		readonly List<TcpListener> listeners = new List<TcpListener>();
		readonly List<XSocketController> controllers = new List<XSocketController>();

		public event EventHandler<OnErrorArgs> OnError;
		public event EventHandler<OnClientConnectArgs> OnServerClientConnection;

		/// <summary>
		/// Listens on each setting's address and port, and with useLoopback on 127.0.0.1 at the
		/// same ports.
		/// </summary>
		public void StartServers(bool useLoopback, bool withInterceptors, IList<IConfigurationSetting> settings)
		{
			var endPoints = settings.Select(s => new IPEndPoint(IPAddress.Parse(s.Endpoint.Host), s.Endpoint.Port)).ToList();
			if (useLoopback)
				endPoints.AddRange(endPoints.Select(e => new IPEndPoint(IPAddress.Loopback, e.Port)).ToList());

			foreach (var endPoint in endPoints.Distinct()) {
				var listener = new TcpListener(endPoint);
				listener.Start();
				lock (listeners)
					listeners.Add(listener);
				new Thread(() => Accept(listener)) { IsBackground = true }.Start();
			}
		}

		public void StopServers()
		{
			lock (listeners) {
				foreach (var listener in listeners)
					listener.Stop();
				listeners.Clear();
			}
			foreach (var controller in OpenControllers(typeof(XSocketController)))
				controller.Close();
		}

		internal List<XSocketController> OpenControllers(Type type)
		{
			lock (controllers)
				return controllers.Where(type.IsInstanceOfType).ToList();
		}

		void Accept(TcpListener listener)
		{
			try {
				while (true) {
					var tcpClient = listener.AcceptTcpClient();
					new Thread(() => new XSocketProtocol(this, tcpClient).Run()) { IsBackground = true }.Start();
				}
			}
			catch (Exception ex) {
				bool stopped;
				lock (listeners)
					stopped = !listeners.Contains(listener);
				if (!stopped)
					OnError?.Invoke(this, new OnErrorArgs(ex));
			}
		}

		internal void Open(XSocketController controller)
		{
			lock (controllers)
				controllers.Add(controller);
			OnServerClientConnection?.Invoke(this, new OnClientConnectArgs(controller));
			controller.RaiseOpen();
		}

		internal void Closed(XSocketController controller)
		{
			lock (controllers)
				controllers.Remove(controller);
			controller.RaiseClose();
		}

		/// <summary>
		/// The controller class whose name is the path, with or without "Controller".
		/// </summary>
		internal static Type FindController(string path)
		{
			string name = path.Trim('/');
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).FirstOrDefault(t =>
				t.IsSubclassOf(typeof(XSocketController)) && !t.IsAbstract &&
				(string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Name, name + "Controller", StringComparison.OrdinalIgnoreCase)));
		}

		static IEnumerable<Type> LoadableTypes(Assembly assembly)
		{
			try {
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex) {
				return ex.Types.Where(t => t != null);
			}
		}
	}

	/// <summary>
	/// One connection: the handshake, then frames in both directions.
	/// </summary>
	class XSocketProtocol : IXSocketProtocol
	{
		const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		readonly XSocketServerContainer container;
		readonly TcpClient tcpClient;
		readonly Stream stream;
		readonly object writeLock = new object();
		XSocketController controller;
		int closed;

		public XSocketProtocol(XSocketServerContainer container, TcpClient tcpClient)
		{
			this.container = container;
			this.tcpClient = tcpClient;
			stream = tcpClient.GetStream();
		}

		public event EventHandler<OnPongArgs> OnPong;

		internal bool IsOpen
		{
			get { return closed == 0; }
		}

		public void Ping(byte[] data)
		{
			WriteFrame(0x9, data);
		}

		internal void SendText(string text)
		{
			WriteFrame(0x1, Encoding.UTF8.GetBytes(text));
		}

		public void Run()
		{
			try {
				controller = Handshake();
				if (controller == null)
					return;
				Handle(() => container.Open(controller));
				ReadFrames();
			}
			catch (IOException) {
			}
			catch (ObjectDisposedException) {
			}
			finally {
				Close();
			}
		}

		/// <summary>
		/// Sends a close frame, closes the socket and raises the controller's OnClose once.
		/// </summary>
		public void Close()
		{
			if (Interlocked.Exchange(ref closed, 1) == 1)
				return;
			if (controller != null)
				WriteFrame(0x8, new byte[0]);
			tcpClient.Close();
			if (controller != null)
				Handle(() => container.Closed(controller));
		}

		XSocketController Handshake()
		{
			var request = new StringBuilder();
			while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n") {
				int b = stream.ReadByte();
				if (b < 0)
					return null;
				request.Append((char)b);
			}

			var lines = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
			var target = new Uri(new Uri("http://localhost"), lines[0].Split(' ')[1]);
			Type type = XSocketServerContainer.FindController(target.AbsolutePath);
			string key;
			if (type == null || !headers.TryGetValue("Sec-WebSocket-Key", out key)) {
				WriteRaw("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
				return null;
			}

			string accept;
			using (var sha1 = SHA1.Create())
				accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
			WriteRaw("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");

			var newController = (XSocketController)Activator.CreateInstance(type);
			newController.Protocol = this;
			newController.Container = container;
			foreach (var pair in target.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
				var parts = pair.Split(new[] { '=' }, 2);
				newController.Parameters[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
			}
			return newController;
		}

		void ReadFrames()
		{
			var message = new MemoryStream();
			int messageOpcode = 0;
			while (IsOpen) {
				byte[] head = ReadExactly(2);
				bool fin = (head[0] & 0x80) != 0;
				int opcode = head[0] & 0x0F;
				long length = head[1] & 0x7F;
				if (length == 126)
					length = BigEndian(ReadExactly(2));
				else if (length == 127)
					length = BigEndian(ReadExactly(8));
				byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
				byte[] payload = ReadExactly((int)length);
				if (mask != null)
					for (int i = 0; i < payload.Length; i++)
						payload[i] ^= mask[i % 4];

				switch (opcode) {
					case 0x8:
						return;
					case 0x9:
						WriteFrame(0xA, payload);
						break;
					case 0xA:
						Handle(() => OnPong?.Invoke(this, new OnPongArgs(payload)));
						break;
					default:
						if (opcode != 0)
							messageOpcode = opcode;
						message.Write(payload, 0, payload.Length);
						if (fin) {
							byte[] data = message.ToArray();
							message.SetLength(0);
							Handle(() => Dispatch(messageOpcode, data));
						}
						break;
				}
			}
		}

		void Dispatch(int opcode, byte[] payload)
		{
			if (opcode == 0x2) {
				controller.OnMessage(new BinaryArgs(payload));
				return;
			}

			var frame = JObject.Parse(Encoding.UTF8.GetString(payload));
			string name = (string)frame["event"];
			JToken data = frame["data"];
			bool noData = data == null || data.Type == JTokenType.Null;
			var method = controller.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
				!m.IsSpecialName && m.DeclaringType.IsSubclassOf(typeof(XSocketController)) && m.GetParameters().Length <= 1 &&
				string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
			if (method == null) {
				controller.OnMessage(new TextArgs(name, noData ? null : data.ToString(Newtonsoft.Json.Formatting.None)));
				return;
			}
			method.Invoke(controller, method.GetParameters().Select(p => noData ? null : data.ToObject(p.ParameterType)).ToArray());
		}

		/// <summary>
		/// Runs a handler of the controller's; what it throws raises the controller's OnError.
		/// </summary>
		void Handle(Action action)
		{
			try {
				action();
			}
			catch (Exception ex) {
				controller.RaiseError(ex is TargetInvocationException ? ex.InnerException : ex);
			}
		}

		byte[] ReadExactly(int count)
		{
			var buffer = new byte[count];
			for (int read = 0; read < count; ) {
				int n = stream.Read(buffer, read, count - read);
				if (n == 0)
					throw new IOException("Connection closed");
				read += n;
			}
			return buffer;
		}

		static long BigEndian(byte[] bytes)
		{
			return bytes.Aggregate(0L, (value, b) => (value << 8) | b);
		}

		void WriteFrame(int opcode, byte[] payload)
		{
			var frame = new MemoryStream();
			frame.WriteByte((byte)(0x80 | opcode));
			if (payload.Length < 126) {
				frame.WriteByte((byte)payload.Length);
			} else if (payload.Length <= ushort.MaxValue) {
				frame.WriteByte(126);
				frame.WriteByte((byte)(payload.Length >> 8));
				frame.WriteByte((byte)payload.Length);
			} else {
				frame.WriteByte(127);
				for (int shift = 56; shift >= 0; shift -= 8)
					frame.WriteByte((byte)((long)payload.Length >> shift));
			}
			frame.Write(payload, 0, payload.Length);
			try {
				lock (writeLock)
					frame.WriteTo(stream);
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException) {
				Close();
			}
		}

		void WriteRaw(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
