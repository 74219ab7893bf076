// Stand-in for the ZeroconfService library (Bonjour). The Bonjour daemon is a host program and real
// mDNS would multicast off this machine, so Publish prints what would be announced instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZeroconfService
{
	public class DNSServiceException : Exception
	{
		public DNSServiceException(string message) : base(message)
		{
		}
	}

	public static class DNSService
	{
		/// <summary>
		/// The version of this stand-in, in place of the daemon's.
		/// </summary>
		public static Version DaemonVersion
		{
			get { return typeof(DNSService).Assembly.GetName().Version; }
		}
	}

	/// <summary>
	/// A service to announce: domain, type, name, port and TXT record.
	/// </summary>
	public class NetService
	{
		public delegate void ServicePublished(NetService service);
		public delegate void ServiceNotPublished(NetService service, DNSServiceException exception);

		public event ServicePublished DidPublishService;
		public event ServiceNotPublished DidNotPublishService;

		private readonly int port;
		private bool published;

		public NetService(string domain, string type, string name, int port)
		{
			Domain = domain;
			Type = type;
			Name = name;
			this.port = port;
		}

		public string Domain { get; private set; }
		public string Type { get; private set; }
		public string Name { get; private set; }
		public bool AllowMultithreadedCallbacks { get; set; }
		public byte[] TXTRecordData { get; set; }

		/// <summary>
		/// The TXT record's wire form: each "key=value" behind its length byte.
		/// </summary>
		public static byte[] DataFromTXTRecordDictionary(IDictionary dictionary)
		{
			MemoryStream data = new MemoryStream();
			foreach (DictionaryEntry entry in dictionary)
			{
				byte[] text = Encoding.UTF8.GetBytes(entry.Key + "=" + entry.Value);
				if (text.Length > 255)
				{
					throw new ArgumentException("TXT record entry longer than 255 bytes: " + entry.Key);
				}
				data.WriteByte((byte)text.Length);
				data.Write(text, 0, text.Length);
			}
			return data.ToArray();
		}

		public void Publish()
		{
			if (published)
			{
				if (DidNotPublishService != null)
				{
					DidNotPublishService(this, new DNSServiceException("Service already published: " + Name));
				}
				return;
			}
			List<string> strings = new List<string>();
			byte[] txt = TXTRecordData ?? new byte[0];
			for (int i = 0; i < txt.Length; i += txt[i] + 1)
			{
				strings.Add(Encoding.UTF8.GetString(txt, i + 1, txt[i]));
			}
			Console.WriteLine("Bonjour publish: " + Name + " " + Type + Domain + " port " + port + " [" + string.Join("; ", strings.ToArray()) + "]");
			published = true;
			if (DidPublishService != null)
			{
				DidPublishService(this);
			}
		}

		public void Stop()
		{
			if (published)
			{
				Console.WriteLine("Bonjour stop: " + Name + " " + Type + Domain);
			}
			published = false;
		}
	}
}
