// Stand-in for XSockets.NET, which no registry serves: the interfaces, event arguments, settings
// and helpers that CyveBex calls, written from its callers. The server itself is in
// XSockets.Server.cs. Wire format: a text frame is JSON {"event": NAME, "data": VALUE}.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XSockets.Core.Common.Configuration;
using XSockets.Core.Common.Socket;
using XSockets.Core.Common.Socket.Event.Arguments;
using XSockets.Core.Common.Socket.Event.Interface;
using XSockets.Core.XSocket;

namespace XSockets.Core.Common.Configuration
{
	public interface IConfigurationSetting
	{
		Uri Endpoint { get; }
	}
}

namespace XSockets.Core.Configuration
{
	public class ConfigurationSetting : IConfigurationSetting
	{
		public ConfigurationSetting(string uri)
		{
			Endpoint = new Uri(uri);
		}

		public Uri Endpoint { get; private set; }
	}
}

namespace XSockets.Core.Common.Socket.Event.Interface
{
	public interface ITextArgs
	{
		string @event { get; }

		/// <summary>The event's data as JSON text.</summary>
		string data { get; }
	}

	public interface IBinaryArgs
	{
		byte[] data { get; }
	}
}

namespace XSockets.Core.Common.Socket.Event.Arguments
{
	public class OnClientConnectArgs : EventArgs
	{
		public OnClientConnectArgs(IXSocketController controller)
		{
			Controller = controller;
		}

		public IXSocketController Controller { get; private set; }
	}

	public class OnClientDisconnectArgs : EventArgs
	{
		public OnClientDisconnectArgs(IXSocketController controller)
		{
			Controller = controller;
		}

		public IXSocketController Controller { get; private set; }
	}

	public class OnErrorArgs : EventArgs
	{
		public OnErrorArgs(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }

		public string Message { get { return Exception.Message; } }

		public override string ToString()
		{
			return Exception.ToString();
		}
	}

	public class OnPongArgs : EventArgs
	{
		public OnPongArgs(byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; private set; }
	}
}

namespace XSockets.Core.Common.Socket
{
	public interface IXSocketProtocol
	{
		event EventHandler<OnPongArgs> OnPong;

		void Ping(byte[] data);
	}

	public interface IXSocketController
	{
		Guid ClientGuid { get; }

		/// <summary>The open connection, or null once it is closed.</summary>
		IXSocketProtocol ProtocolInstance { get; }

		event EventHandler<OnClientDisconnectArgs> OnClose;

		void Close();
	}

	public interface IXSocketServerContainer
	{
		event EventHandler<OnErrorArgs> OnError;

		event EventHandler<OnClientConnectArgs> OnServerClientConnection;

		void StartServers(bool useLoopback, bool withInterceptors, IList<IConfigurationSetting> settings);

		void StopServers();
	}
}

namespace XSockets.Core.XSocket
{
	class TextArgs : ITextArgs
	{
		public TextArgs(string eventName, string data)
		{
			@event = eventName;
			this.data = data;
		}

		public string @event { get; private set; }
		public string data { get; private set; }
	}

	class BinaryArgs : IBinaryArgs
	{
		public BinaryArgs(byte[] data)
		{
			this.data = data;
		}

		public byte[] data { get; private set; }
	}

	/// <summary>
	/// Base of the controllers: one instance serves one connection, named by the URL's path.
	/// </summary>
	public class XSocketController : IXSocketController
	{
		internal XSocketProtocol Protocol;
		internal XSocketServerContainer Container;
		internal Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Guid ClientGuid { get; } = Guid.NewGuid();

		public IXSocketProtocol ProtocolInstance
		{
			get { return Protocol != null && Protocol.IsOpen ? Protocol : null; }
		}

		public event EventHandler<OnClientConnectArgs> OnOpen;
		/// <summary>No connection is reopened here, so this is never raised.</summary>
		public event EventHandler<OnClientConnectArgs> OnReopen { add { } remove { } }
		public event EventHandler<OnErrorArgs> OnError;
		public event EventHandler<OnClientDisconnectArgs> OnClose;

		public virtual void OnMessage(ITextArgs textArgs)
		{
		}

		public virtual void OnMessage(IBinaryArgs binaryArgs)
		{
		}

		public void Close()
		{
			if (Protocol != null)
				Protocol.Close();
		}

		internal void RaiseOpen()
		{
			OnOpen?.Invoke(this, new OnClientConnectArgs(this));
		}

		internal void RaiseError(Exception exception)
		{
			OnError?.Invoke(this, new OnErrorArgs(exception));
		}

		internal void RaiseClose()
		{
			OnClose?.Invoke(this, new OnClientDisconnectArgs(this));
		}
	}
}

namespace XSockets.Core.XSocket.Helpers
{
	public static class XSocketHelper
	{
		public static ITextArgs ToTextArgs(this IXSocketController controller, object obj, string eventName)
		{
			return new TextArgs(eventName, JsonConvert.SerializeObject(obj));
		}

		public static void Send(this IXSocketController controller, object obj, string eventName)
		{
			Send(controller, ToTextArgs(controller, obj, eventName));
		}

		public static void Send(this IXSocketController controller, ITextArgs textArgs)
		{
			var protocol = (XSocketProtocol)controller.ProtocolInstance;
			if (protocol != null)
				protocol.SendText("{\"event\":" + JsonConvert.ToString(textArgs.@event) + ",\"data\":" + (textArgs.data ?? "null") + "}");
		}

		public static void SendToAll(this IXSocketController controller, object obj, string eventName)
		{
			SendToAll(controller, ToTextArgs(controller, obj, eventName));
		}

		public static void SendToAll(this IXSocketController controller, ITextArgs textArgs)
		{
			foreach (var peer in ((XSocketController)controller).Container.OpenControllers(controller.GetType()))
				Send(peer, textArgs);
		}

		public static void SendToAllExceptMe(this IXSocketController controller, object obj, string eventName)
		{
			var textArgs = ToTextArgs(controller, obj, eventName);
			foreach (var peer in ((XSocketController)controller).Container.OpenControllers(controller.GetType()).Where(peer => peer != controller))
				Send(peer, textArgs);
		}

		public static bool HasParameterKey(this IXSocketController controller, string key)
		{
			return ((XSocketController)controller).Parameters.ContainsKey(key);
		}

		public static string GetParameter(this IXSocketController controller, string key)
		{
			return ((XSocketController)controller).Parameters[key];
		}
	}
}

namespace XSockets.Plugin.Framework.Exceptions
{
	public class CompositionException : Exception
	{
		public CompositionException(string message)
			: base(message)
		{
		}

		public string CustomMessage { get { return Message; } }
	}
}

namespace XSockets.Plugin.Framework
{
	using XSockets.Plugin.Framework.Exceptions;

	public static class Composable
	{
		/// <summary>
		/// A new instance of the class in this assembly that implements T.
		/// </summary>
		public static T GetExport<T>()
		{
			var type = typeof(Composable).Assembly.GetTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
			if (type == null)
				throw new CompositionException("No export for " + typeof(T).FullName);
			return (T)Activator.CreateInstance(type);
		}
	}
}
