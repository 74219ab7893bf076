using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ControlThink.ZWave.Devices;
using Solbelia.ZWaveCommander;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZWaveCommander.Tests
{
	/// <summary>
	/// The program as its constructor joins it, on a network file and settings file of its own.
	/// </summary>
	public sealed class Running : IDisposable
	{
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "zwc-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string Network = Path.Combine(Dir, "network.txt");
		public static readonly string Settings = Path.Combine(Dir, "ZWaveCommander.exe.xml");
		public NotificationIcon Icon;

		public Running()
		{
			Directory.CreateDirectory(Dir);
			File.WriteAllText(Network, "1 PcController 0 Controller\n2 ZWaveDevice 0 Porch\n3 ZWaveDevice 40 Lamp\n" +
				"4 GeneralThermostatV2 70 Hall\n5 GeneralThermostat 66 Basement\nscene 7 2 255\nscene 7 3 30\n");
			typeof(Preferences).GetField("FILE_NAME", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Settings);
			Start();
		}

		/// <summary>
		/// Fresh default settings on free ports, and a new program.
		/// </summary>
		public void Start()
		{
			File.Delete(Settings);
			NotificationIcon.preferences = Preferences.Initialize();
			NotificationIcon.preferences.ComPort = Network;
			NotificationIcon.preferences.TcpPort = FreePort();
			NotificationIcon.preferences.HttpPort = FreePort();
			Icon = new NotificationIcon();
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// An HTTP client that logs in with the given password.
		/// </summary>
		public static WebClient Web(string password)
		{
			WebClient web = new WebClient();
			web.Credentials = new NetworkCredential("user", password);
			return web;
		}

		public static ZWaveDevice Device(byte node)
		{
			return NotificationIcon.controller.Devices.GetByNodeID(node);
		}

		public static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		/// <summary>
		/// What the action writes on standard output (the Growl and Bonjour stand-ins write there).
		/// </summary>
		public static string Output(Action action)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		public void Dispose()
		{
			Call(Icon, "OnExit", null, EventArgs.Empty);
			Directory.Delete(Dir, true);
		}
	}

	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<Running>
	{
	}

	/// <summary>
	/// A telnet-like client of the TCP server.
	/// </summary>
	public sealed class Client : IDisposable
	{
		private readonly TcpClient tcp;
		private readonly StreamReader reader;

		public Client()
		{
			tcp = new TcpClient("127.0.0.1", NotificationIcon.preferences.TcpPort);
			tcp.ReceiveTimeout = 10000;
			reader = new StreamReader(tcp.GetStream());
			Assert.StartsWith("[ Welcome to ZWaveCommander TCP server", reader.ReadLine());
		}

		/// <summary>
		/// Sends a command and reads lines up to the first one that starts with the given text.
		/// </summary>
		public List<string> Send(string command, string until)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(command + "\r\n");
			tcp.GetStream().Write(data, 0, data.Length);
			return ReadUntil(until);
		}

		public List<string> ReadUntil(string until)
		{
			List<string> lines = new List<string>();
			string line;
			do
			{
				line = reader.ReadLine();
				Assert.True(line != null, "connection closed before " + until + " after " + string.Join("|", lines));
				lines.Add(line);
			}
			while (!line.StartsWith(until));
			return lines;
		}

		public string Login(string password)
		{
			string challenge = Send("ZWAVE_CHALLENGE", "ZWAVE_CHALLENGE-")[0].Substring("ZWAVE_CHALLENGE-".Length);
			string hash = Preferences.EncodePassword(challenge + "~" + password);
			List<string> answer = Send("ZWAVE_LOGIN~" + hash, password == NotificationIcon.preferences.Password ? "OK" : "ERROR");
			return answer[answer.Count - 1];
		}

		/// <summary>
		/// Reads up to the end of the connection; true once the server has closed it.
		/// </summary>
		public bool Closed()
		{
			while (reader.ReadLine() != null)
			{
			}
			return true;
		}

		/// <summary>
		/// Drops the connection abruptly (a reset), as a client that is killed does.
		/// </summary>
		public void Reset()
		{
			tcp.Client.LingerState = new LingerOption(true, 0);
			tcp.Client.Close();
		}

		/// <summary>
		/// Closes its end at once, without waiting for the server, as a client that has said goodbye does.
		/// </summary>
		public void Leave()
		{
			tcp.Close();
		}

		/// <summary>
		/// Closes its side and waits for the server to drop the connection, so that no later
		/// broadcast reaches it.
		/// </summary>
		public void Dispose()
		{
			tcp.Client.Shutdown(SocketShutdown.Send);
			Closed();
			tcp.Close();
		}
	}
}
