// Stand-in for MonoMac (macOS's AppKit and Foundation), which this machine does not have: a
// plain main screen whose frame the host's part can set, a notification centre that the host's
// part can post to, and an autorelease pool that does nothing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MonoMac.Foundation
{
	public class NSNotification
	{
		public NSNotification(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class NSNotificationCenter
	{
		readonly List<KeyValuePair<string, Action<NSNotification>>> observers = new List<KeyValuePair<string, Action<NSNotification>>>();

		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

		public void AddObserver(string name, Action<NSNotification> handler)
		{
			lock (observers)
				observers.Add(new KeyValuePair<string, Action<NSNotification>>(name, handler));
		}

		public void PostNotificationName(string name)
		{
			List<KeyValuePair<string, Action<NSNotification>>> named;
			lock (observers)
				named = observers.FindAll(o => o.Key == name);
			foreach (var observer in named)
				observer.Value(new NSNotification(name));
		}
	}

	public class NSAutoreleasePool : IDisposable
	{
		public void Dispose()
		{
		}
	}
}

namespace MonoMac.AppKit
{
	public class NSScreen
	{
		public static NSScreen MainScreen { get; } = new NSScreen();

		public RectangleF Frame { get; set; } = new RectangleF(0, 0, 1024, 768);
	}
}
