/*
 * Sends desktop notifications through Growl: Notify builds a Notification with createNotification
 * and passes it to the GrowlConnector field. The constants are the notification names callers pass
 * in.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using Growl.Connector;
using log4net;
using System.Reflection;

 namespace Solbelia.ZWaveCommander
 {

 /// <summary>
 /// Handles Growl notifications.
 /// </summary>
 public class  GrowlNotify
 {
 /// <summary>
 /// Each constant is a value for the notificationName argument, one per kind of event.
 /// </summary>
 public const string  NOTIFY_DEVICE_ON = "DEVICE_ON";
 public const string  NOTIFY_DEVICE_OFF = "DEVICE_OFF";
 public const string  NOTIFY_SUNRISE = "SUNRISE";
 public const string  NOTIFY_SUNSET = "SUNSET";
 public const string  NOTIFY_SCENE = "SCENE";
 
 	// Logger
 	static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
 
 
 	// fields
 	public  GrowlConnector GrowlConnector = null;
 
 /// <summary>
 /// Create a notification.
 /// </summary>		 
 public  Notification createNotification(string notificationName, string id, string title, string text)
 {
 	// Every notification carries the running program's product name as its application name.
 	return new Notification(Application.ProductName, notificationName, id, title, text);
 }
 /// <summary>
 /// Show a notification with the given paramaters.
 /// </summary>		 
 public void Notify(string notificationName, string id, string title, string text) {
 	Notification n = createNotification(notificationName, id, title, text);
 	// GrowlConnector starts null, so a connector must be assigned before the first Notify call.
 	GrowlConnector.Notify(n);
 }
 }
 }
