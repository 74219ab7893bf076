// Stand-in for the Growl.Connector library, the client of the Growl notification program: no Growl
// runs here, so each notification is shown as one line on standard output.
using System;

namespace Growl.Connector
{
	/// <summary>
	/// One notification: who sends it, its type, id, title and text.
	/// </summary>
	public class Notification
	{
		private readonly string applicationName;
		private readonly string title;

		public Notification(string applicationName, string notificationName, string id, string title, string text)
		{
			this.applicationName = applicationName;
			this.title = title;
			Text = text;
		}

		public string Text { get; set; }

		public override string ToString()
		{
			return "[" + applicationName + "] " + title + ": " + Text;
		}
	}

	/// <summary>
	/// Sends notifications; here to standard output.
	/// </summary>
	public class GrowlConnector
	{
		public void Notify(Notification notification)
		{
			Console.WriteLine("Growl " + notification);
		}
	}
}
