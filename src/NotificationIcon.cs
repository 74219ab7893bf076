namespace Solbelia.ZWaveCommander
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using System.Timers;
	using System.Windows.Forms;
	using ControlThink.ZWave;
	using ControlThink.ZWave.Devices;
	using ControlThink.ZWave.Devices.Specific;
	using Growl.Connector;
	using log4net;
	using ZeroconfService;
	using Timer = System.Timers.Timer;

	/// <summary>
	/// Main Application.
	/// </summary>
	public sealed class NotificationIcon
	{
		#region Declarations

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Controller manages everything about Z-Wave.
		/// </summary>
		public static readonly ZWaveController controller = new ZWaveController();

		private static HttpListener server = new HttpListener();
		/// <summary>
		/// Starts unset. HttpListenerLoop waits on it after each BeginGetContext, and
		/// HttpListenerCallback sets it.
		/// </summary>
		private static AutoResetEvent gate = new AutoResetEvent(false);

		public static Preferences preferences = null;
		public static GrowlNotify growl = null;
		private NetService netService;
		private NetService tcpNetService;

		/// <summary>
		/// A timer used to soak time and monitor the sunrise/sunset times.
		/// </summary>
		public static Timer AppTimer;

		/// <summary>
		/// Notification icon.
		/// </summary>
		private System.Windows.Forms.NotifyIcon notifyIcon;

		/// <summary>
		/// Callback for TCP Socket.
		/// </summary>
		public AsyncCallback pfnWorkerCallBack;

		/// <summary>
		/// TCP Server Socket.
		/// </summary>
		private Socket socket;

		/// <summary>
		/// List of helper TCP sockets.
		/// </summary>
		private readonly List<Socket> socketClientList;

		/// <summary>
		/// List of helper TCP sockets count.
		/// </summary>
		private int clientCount = 0;

		private int verificationNumber;

		/// <summary>
		/// All the Z-Wave devices wrapped in this class.
		/// </summary>
		public List<ZWaveDeviceWrapper> devices;

		/// <summary>
		/// The configuration form while it is open.
		/// </summary>
		private FormConfigure configure;

		#endregion

		#region Startup and exit

		/// <summary>
		/// Sets up the tray icon, Growl, the Z-Wave controller and its devices, the TCP server, the
		/// HTTP listener, the Bonjour announcement and the minute timer.
		/// </summary>
		public NotificationIcon()
		{
			socketClientList = new List<Socket>();
			// One non-negative challenge number serves the whole process. It is sent to every
			// client that asks with ZWAVE_CHALLENGE and is mixed into the login check.
			verificationNumber = new Random().Next();

			notifyIcon = new System.Windows.Forms.NotifyIcon();
			notifyIcon.Icon = new System.Drawing.Icon(typeof(NotificationIcon).Assembly.GetManifestResourceStream("ZWaveCommander.ico"));
			notifyIcon.ContextMenu = new ContextMenu(CreateMenu());
			notifyIcon.DoubleClick += new EventHandler(OnOpen);

			growl = new GrowlNotify();
			growl.GrowlConnector = new GrowlConnector();

			// preferences has to be set before construction, as Main does, because connecting, the
			// ports and the device properties all read it. Devices are read only after connecting,
			// since they come from the controller.
			ZWaveConnect();
			devices = ZWaveGetDevices();

			// The TCP server sets the tray tooltip, so it runs after notifyIcon is created. A
			// socket error here shows a message box, and startup continues without the TCP server.
			StartTcpServerIfNecessary();
			// The wildcard prefix listens on every host name for the configured port. Basic
			// authentication supplies the password that the callback checks.
			server.Prefixes.Add("http://*:" + preferences.HttpPort + "/");
			server.AuthenticationSchemes = AuthenticationSchemes.Basic;
			server.Start();
			ThreadPool.QueueUserWorkItem(new WaitCallback(HttpListenerLoop));

			StartZeroconfAnnounce();

			// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so
			// the sunrise, sunset and poll work runs alongside the socket and HTTP callbacks. The
			// 60-second interval is what lets the handler act once per minute.
			AppTimer = new Timer(60 * 1000);
			AppTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
			AppTimer.Start();
		}

		/// <summary>
		/// The context menu to display when right clicking the system tray icon.
		/// </summary>
		/// <returns>the context menu</returns>
		private MenuItem[] CreateMenu()
		{
			log.Info("Creating startup menu.");

			// create menu items
			MenuItem[] items = new MenuItem[2];
			items[0] = new MenuItem("&Configure...", new EventHandler(OnConfigure));
			items[1] = new MenuItem("E&xit", new EventHandler(OnExit));
			return items;
		}

		/// <summary>
		/// Entry point for this application.
		/// </summary>
		/// <param name="args"></param>
		public static void Main(string[] args)
		{
			log.InfoFormat("Starting {0}.", Application.ProductName);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// check for single instance... if already running then exit
			bool createdNew;
			// The mutex is named after the product name, so a second copy finds it already owned
			// and only shows the message.
			using (Mutex mutex = new Mutex(true, System.Windows.Forms.Application.ProductName, out createdNew))
			{
				if (createdNew)
				{
					preferences = Preferences.Initialize();
					NotificationIcon notificationIcon = new NotificationIcon();
					notificationIcon.notifyIcon.Visible = true;
					// Run with no form keeps the message loop alive until OnExit calls
					// Application.Exit. Disposing the icon afterwards removes it from the tray.
					Application.Run();
					notificationIcon.notifyIcon.Dispose();
				}
				else
				{
					MessageBox.Show("Application already running...");
				}
			}
		}

		#endregion

		#region Main Application Events

		/// <summary>
		/// Main application timer to do heavy lifting of getting 
		/// sunrise/sunset and setting sunset/sunrise switch and polling.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnTimedEvent(object sender, ElapsedEventArgs e)
		{
			try
			{
				DateTime utcDate = System.DateTime.UtcNow;
				DateTime localDate = System.DateTime.Now;
				// Minutes since local midnight, from 0 to 1439. Seconds are dropped, so every tick
				// within the same minute yields the same value.
				double minutes = (localDate.TimeOfDay.Hours * 60) + 
					localDate.TimeOfDay.Minutes;
            	log.DebugFormat("Time right now is: {0}", Convert.ToString(minutes));

				// This is the offset in hours with the sign flipped, so a zone five hours behind
				// UTC gives tz = 5. The UTC sun times below are treated as minutes since UTC
				// midnight and shifted by 60 * tz. Example: a UTC sunrise of 660 with tz = 5 gives
				// 660 - 300 = 360, which matches the tick at 06:00 local.
				double tz = -TimeZoneInfo.Local.GetUtcOffset(utcDate).TotalHours;
				    
				double dlat = preferences.Latitude;
				double dlon = preferences.Longitude;
				double jd = SunCalculator.calcJD(utcDate.Year, utcDate.Month, utcDate.Day);

				double sunrise = System.Math.Floor(SunCalculator.calcSunriseUTC(jd, dlat, dlon));
				
				double localSunrise = sunrise - (60 * tz);

				// This is exact equality, so the action fires only on the tick whose minute
				// matches. A shifted time below 0, or at 1440 and over, never matches.
				if (localSunrise == minutes)
				{
					log.InfoFormat("Sunrise at: {0}.", Convert.ToString(sunrise));
                        
					growl.Notify("Sunrise",
					             "Sunrise Time",
					             "Sunrise",
					             "Sunrise has occurred at: " + DateTime.Now.ToLongTimeString() + ".  Fooled you its really just 12:00 a.m.");
                        
					// power off every device that follows sunrise/sunset
					foreach (ZWaveDeviceWrapper d in devices)
					{
                    	if (d.Properties.Sunset)
                    	{
                    		d.Device.PowerOff();
                    	}
					}
				}

				double sunset = System.Math.Floor(SunCalculator.calcSunsetUTC(jd, dlat, dlon));
				double localSunset = sunset - (60 * tz);

				log.Debug(string.Concat("Sunrise: ", Convert.ToString(localSunrise), "; Sunset: ", Convert.ToString(localSunset)));

				if (localSunset == minutes)
				{
					log.InfoFormat("Sunset at: {0}.", Convert.ToString(sunset));
                        
					growl.Notify("Sunset",
					             "Sunset Time",
					             "Sunset",
					             "Sunset has occurred at: " + DateTime.Now.ToLongTimeString() + "  Fooled you again its now 12:00 a.m.");
                        
					// power on every device that follows sunrise/sunset
					foreach (ZWaveDeviceWrapper d in devices)
					{
                    	if (d.Properties.Sunset)
                    	{
                    		d.Device.PowerOn();
                    	}
					}
				}
                    
				// Polls when the minutes since midnight are a multiple of the interval; with 15
				// that is 00:00, 00:15, 00:30 and so on. With a zero interval the double remainder
				// is NaN, so no poll ever runs.
				if ((minutes % preferences.PollIntervalInMinutes) == 0)
				{
					ZWavePollLevels();
				}
			}
			catch (Exception ex)
			{
				log.Error("Error in sunrise/sunset timer", ex);
			}
		}

		#endregion

		#region Menu Event Handling

		/// <summary>
		/// Launches the configuration when double-clicked.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnConfigure(object sender, EventArgs e)
		{
			// ShowDialog blocks until the form closes, so configure is non-null only while the
			// form is shown. A second double-click during that time is only logged.
			if (configure == null)
			{
				log.Debug(string.Concat("Starting the configure form for ", System.Windows.Forms.Application.ProductName));
				configure = new FormConfigure(this, ZWaveVersion());
				configure.ShowDialog();
				configure.Dispose();
				configure = null;
			}
			else
			{
				log.Debug("FormConfigure already open...not opening new form.");
			}
		}

		/// <summary>
		/// Exits the application completely.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnExit(object sender, EventArgs e)
		{
			try
			{
				log.InfoFormat("Exiting {0}...", Application.ProductName);
          
            	// The timer stops first so no tick runs during teardown. Preferences are stored
            	// before the controller disconnects and the sockets close.
            	AppTimer.Stop();
				preferences.Store();
				ZWaveDisconnect();
				Close();
            
				log.InfoFormat("Exiting {0} application.", Application.ProductName);
				Application.Exit();
			}
			catch (Exception ex)
			{
             	log.Error("Error on exit.  Should never occur anyway.", ex);
			}
		}

		private void OnOpen(object sender, EventArgs e)
		{
			log.Debug("Opening configuration window");
			OnConfigure(this, e);
		}

		#endregion

		#region HttpListener Server
        
    	private void HttpListenerLoop(object result)
    	{
      	 	try
          	{
                while (server.IsListening)
                {
                    server.BeginGetContext(new AsyncCallback(this.HttpListenerCallback), server);     
                    // Only one BeginGetContext is outstanding at a time. The callback sets the
                    // gate right after EndGetContext and before it handles the request, so the
                    // next accept is queued while the current request is still being processed.
                    // When the listener stops, EndGetContext throws, the finally block still sets
                    // the gate, and this loop sees IsListening false and ends.
                    gate.WaitOne(); // wait until a request is handled
                }
        	}
         	catch (Exception exc)
         	{
            	log.Warn("Stopping the HTTP Listener because: ", exc);
         	}
    	}
    
    	/// <summary>
    	/// Callback method.
    	/// </summary>
    	/// <param name="result">IAsyncResult</param>
    	public void HttpListenerCallback(IAsyncResult result)
    	{
    		try
    		{
	        	HttpListener listener = (HttpListener)result.AsyncState;
	
	            // Call EndGetContext to complete the asynchronous operation.
	            HttpListenerContext context = null;
	            if (listener != null)
	            {
	                try
	                {
	                    context = listener.EndGetContext(result);
	                }
	                catch (Exception exc)
	                {
	                    log.Warn("Stopping the HTTP Listener because: ", exc);
	                    return;
	                }
	                finally
	                {
	                    // signal that the request is handled, 
	                    // so that next thread can call GetContext method.
	                    gate.Set();
	                }
	            }
	            
	            if (context == null)
	            {
	            	return;
	            }
	
                log.DebugFormat("Entering HttpListenerCallback {0}", DateTime.Now.ToString());
               
	            HttpListenerRequest request = context.Request;
                log.DebugFormat("HttpListenerCallback on port {0} context.Request.RawUrl is {1}", preferences.HttpPort, request.RawUrl);
                foreach (string queryKey in request.QueryString)
                {
 	               	log.DebugFormat("HttpListenerCallback {0} = {1}", queryKey, request.QueryString[queryKey]);    	
                }
                
                string body = null;
                if (request.HasEntityBody)
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                
	            HttpListenerResponse response = context.Response;
                try
                {
                	const string setUrl = "/setJsonLevel";
	                string uri = context.Request.RawUrl;
	                // Only /setJsonLevel requests need the password, and the user name is never
	                // checked. Any other URI gets 403 below. Contains is used, so the path can
	                // appear anywhere in the raw URL, including the query string.
	                if (uri.Contains(setUrl) && (context.User == null || ((HttpListenerBasicIdentity)context.User.Identity).Password != preferences.Password))
	                {
	                    response.StatusCode = 401;
	                    response.AddHeader("WWW-Authenticate", "Basic realm=\"ZWaveCommander\"");
	                }
	                else if (uri.Contains(setUrl))
	                {
	                	string status = request.QueryString["status"];
						// Convert.ToByte returns 0 for a missing parameter and throws for
						// non-numeric text or values over 255. A throw lands in the catch below,
						// and the reply is 400. A missing outlet therefore means node 0, which the
						// poll case treats as all devices.
						byte node = Convert.ToByte( request.QueryString["outlet"] );
	                	byte mode = 0;
						byte temp = 0;
	                   	switch (status)
	                	{
	                	    case "level":
								temp = Convert.ToByte(request.QueryString["level"]);
		                		ZWaveDeviceLevel(node, temp);
	                   	     	break;
	                	    case "onScene":
                        		ZWaveSceneActivation(node);
	                   	     	break;
	                	    case "onZone":
								temp = Convert.ToByte(request.QueryString["level"]);
		                		ZWaveZoneActivation(node, temp);
	                   	     	break;
	                	    case "fanMode":
								mode = Convert.ToByte(request.QueryString["mode"]);
                        		ZWaveThermostatMode(node, mode);
	                   	     	break;
	                	    case "thermoMode":
								mode = Convert.ToByte(request.QueryString["mode"]);
								temp = Convert.ToByte(request.QueryString["temp"]);	
		                		ZWaveThermostatTemperature(node, mode, temp);
	                   	     	break;
	                   	     case "list":
	                   	     	log.Debug("Sending back device LIST");
	                   	     	break;
	                   	     case "poll":
	                   	     	log.Debug("Clicking POLL from server call");
	                   	     	if (node == 0)
	                   	     	{
	                   	     		ZWavePollLevels();	
	                   	     	}
	                   	     	else
	                   	     	{
	                   	     		ZWavePollLevels(node);
	                   	     	}
	                   	     	break;
	                   	     default:
	                   	     	// This ends in the catch below, which sets 400 and rethrows to the
	                   	     	// outer handler for logging.
	                   	     	throw new InvalidOperationException("Invalid command called some how in GET");
	                   	}	
	                   	
	                    // The status has to be set before the first write to the output stream,
	                    // because the headers go out with it. Every command that succeeds,
	                    // including list and poll, replies with one line per displayed device.
	                    response.StatusCode = 200;
	                    using (MemoryStream ms = new MemoryStream())
	                    {
                    		for (int i = 0; i < devices.Count; i++)
                    		{
 	                   	   		ZWaveDeviceWrapper d = devices[i];
                    			if (d.Properties.Display)
                    			{
			                    	// write MemoryStream
			                     	byte[] msg = Encoding.UTF8.GetBytes(d.ToSocketString() + Environment.NewLine);
		                    	 	ms.Write(msg, 0, msg.Length);			
		                    	}
	                   	   	}
		                  	// convert MemoryStream to a byte array
		                   	byte[] buffer = ms.ToArray();
	                    	response.OutputStream.Write(buffer, 0, buffer.Length);
	                   	}
	               	}
	              	else 
	              	{
	              		log.Warn("Someone sent something other than /ZWaveDevice in the QUERY STRING");
	                    response.StatusCode = 403;
	                    response.OutputStream.WriteByte(0);		                    	
	              	}
    			}
                catch
                {
                    // Rethrown so the outer handler logs it; the finally block still closes the
                    // response.
                    response.StatusCode = 400;
                    throw;
                }
                finally
                {
                    if (response != null)
			        {
			            response.Close();
			        }                	
                }
          	}
    		catch (Exception exc)
    		{
                log.Error("Exception in HttpListenerCallback: " + exc.Message, exc);
    		}
    		
            log.DebugFormat("Exiting HttpListenerCallback {0}", DateTime.Now.ToString());
    	}    		

		#endregion

		#region TCP Server

		/// <summary>
		/// Start up the TCP Server to allow clients to connect and
		/// control the Z-Wave network.
		/// </summary>
		private void StartTcpServerIfNecessary()
		{
			try
			{
				int port = preferences.TcpPort;
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
   		    	IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Any, port);
				log.InfoFormat("Starting TCP Server bound to {0}", Preferences.LocalIpAddress);
				
         	  	notifyIcon.Text = System.Windows.Forms.Application.ProductName + Environment.NewLine + "Double-click for Configuration" + Environment.NewLine + Preferences.LocalIpAddress + ":";
			
				socket.Bind(ipLocalEndPoint);
	    		socket.Listen(preferences.TcpMaxConnections);
   		    	socket.BeginAccept(new AsyncCallback(OnClientConnect), null);
			} 
			catch (SocketException e)
			{
				log.Error("Error starting TcpListener", e);
				System.Windows.Forms.MessageBox.Show(e.Message, "Socket Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
			}
		}
        
        /// <summary>
        /// Event that occures when a client connects.
        /// </summary>
        /// <param name="asyn"></param>
        public void OnClientConnect(IAsyncResult asyn)
        {
			try
			{
				//here we complete the BeginAcceptSocket() asynchronous call by calling EndAcceptSocket() and pass in the rsult.  As with all async 
				//	operations it will not 'block', but will return immediatly whether it has connected a new client connection or not.  We then set the 
				//	m_clientSocket with the result which is a new socket to service the new client connection. 
				Socket clientSocket = socket.EndAccept(asyn);
				log.InfoFormat("Accepted new connection from {0}", clientSocket.RemoteEndPoint.ToString()); 

				//now we have a client connected, increase the active client count so we can display it in the UI.
				Interlocked.Increment(ref clientCount);
				lock (socketClientList)
				{
					//and add the client to our client socket list
					socketClientList.Add(clientSocket); 
				}
				
				// the magical hello!
				string msg = "[ Welcome to ZWaveCommander TCP server " + clientCount + "!"  + System.Environment.NewLine;
               SendMessageToClient(msg, clientSocket);
            
				//now all the hookups have been made, we call our wait for data method, this will allow us to retrive any data the client may send up
				WaitForData(clientSocket, clientCount, false);
				//now we have done our connection work, we call another async accept to handle the next client connection
				socket.BeginAccept(new AsyncCallback(OnClientConnect), null); 
			}
			catch (ObjectDisposedException)
			{
				// Close disposes the listening socket, which makes the pending EndAccept throw;
				// this is how accepting stops at exit.
				log.Warn("Socket already closed, never mind!");
			}
           	catch (SocketException exc)
   	       	{
   	       		// most likely socket closed while service is waiting
       	      	log.Warn("Socket closed, most likely shutting down TCP Server." + exc.Message);
       	   	}
		}
		
        public void WaitForData(Socket soc, int clientNumber, bool verified)
        {
			try
			{
				if  ( pfnWorkerCallBack == null )
				{
					//specify the call back to be called when the client sends data up
					pfnWorkerCallBack = new AsyncCallback( OnDataReceived );
				}
				//now we setup to recieve any data from the client, the 'WaitForData' routine is called whenever a new client connection 
				//	happens, so it's important to understand that there maybe 1000 clients all with their own socket and own async wait for 
				//	data request all using this routine..
				//So create a socket packet and setup the socket to wait for data
				SocketPacket socketPacket = new SocketPacket( soc, clientNumber, verified );
				// Each receive gets a new SocketPacket that carries the client number and the
				// login state into OnDataReceived. One callback delegate serves every client.
				soc.BeginReceive( socketPacket.dataBuffer, 0, socketPacket.dataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, socketPacket );
			}
           	catch (SocketException exc)
   	       	{
       	      log.Warn("Socket closed, most likely shutting down TCP Server." + exc.Message);
       	   	}
		}

		/// <summary>
		/// Execute this when any data comes in.  Act like a telnet session.
		/// </summary>
		/// <param name="asyn"></param>
		public void OnDataReceived(IAsyncResult asyn)
		{
			// get the client connection
			SocketPacket socketPacket = (SocketPacket)asyn.AsyncState;
			System.Net.Sockets.Socket clientSocket = socketPacket.m_currentSocket;
			
			// A socket already marked disconnected is closed without completing the receive.
			if (!clientSocket.Connected)
			{
				Close(socketPacket);
				return;
			}
			
			try
			{
				// check how much data is in the buffer
				int iRx  = clientSocket.EndReceive (asyn);
				// Zero bytes means the peer closed its side. Reads of one or two bytes fall
				// through both branches, and the receive is only re-armed.
				if (iRx == 0)
				{
					// the client disconnected
					log.Warn("Client [" + clientSocket.RemoteEndPoint.ToString() + "] disconnected.");
					Close(socketPacket);
					return;
				}
				else if (iRx > 2)
				{
					// one more for the end of string terminator
					char[] chars = new char[iRx +  1];
					//decode the data in the byte buffer to a string
					Decoder decoder = Encoding.UTF8.GetDecoder();
					// The array has one slot more than the bytes read, and multi-byte text decodes
					// to fewer chars still, so the string ends in '\0' padding that Split leaves
					// on the last fragment. Each read is decoded and split on its own, and nothing
					// carries over to the next read.
					decoder.GetChars(socketPacket.dataBuffer, 0, iRx, chars, 0);
					System.String socketData = new System.String(chars);

					// process socket data
					string[] commands = socketData.Split('\n');
					foreach (string commandSingle in commands)
					{
						if (commandSingle.Length > 0)
						{
							// Fragments of one or two chars, such as a bare "\r" or the '\0'
							// padding, are skipped.
							if (commandSingle.Length <= 2)
							{
								// skip this since it is just a quick telnet \r
								continue;
							}
							
							// Upper-casing makes command names case-insensitive. It also applies
							// to every argument after '~'.
							string command = commandSingle.TrimEnd(Environment.NewLine.ToCharArray()).ToUpper();
							string verboseMsg = socketPacket.m_clientNumber + "> " + commandSingle;
							string msg = "> " + commandSingle;
							
							// These are prefix tests, so each longer command has to be tested
							// before any shorter command it starts with: ZWAVE_LIST_ALL before
							// ZWAVE_LIST, ZWAVE_SCENE_LIST before ZWAVE_SCENE, and ZWAVE_ZONE_LIST
							// before ZWAVE_ZONE. If a shorter test moved up, it would capture the
							// longer command.
							if (command.StartsWith("ZWAVE_CHALLENGE"))
							{
								socketPacket.m_verified = false;
								// A challenge clears the login state. The number is fixed for the
								// life of the process, so every client receives the same one.
								msg = "ZWAVE_CHALLENGE-" + Convert.ToString( verificationNumber ) + Environment.NewLine;
							}
							else if (command.StartsWith("ZWAVE_LOGIN"))
							{
								string[] split = command.Split("~".ToCharArray());
	                    		string l_password = split[1];
	                    		string encPassword = Preferences.EncodePassword( Convert.ToString( verificationNumber ) + "~" + preferences.Password);
	                    		// Login passes when the sent token begins with the encoding of the
	                    		// challenge number, '~' and the stored password. A failed login
	                    		// throws, which closes the connection.
	                    		if (l_password.StartsWith(encPassword))
	                    		{
	                    			socketPacket.m_verified = true;
	                    			msg = "OK Login~" + Preferences.Version() + Environment.NewLine;
	                    		}
	                    		else
	                    		{
	                    			socketPacket.m_verified = false;
	                        		throw new Exception("Incorrect login credentials!");      	
	                    		}
	                   	 	
							}
							else if (command.StartsWith("ZWAVE_APP_VERSION"))
							{ 
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_APP_VERSION!");      	
	                   		 	}
	                   		 	msg = "APP VERSION " + Preferences.Version() + Environment.NewLine;
	                   	 	}
							else if (command.StartsWith("ZWAVE_VERSION"))
							{ 
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_VERSION!");      	
	                   		 	}
	                   		 	msg = "VERSION " + ZWaveVersion() + Environment.NewLine;
	                   	 	}
							else if (command.StartsWith("ZWAVE_LIST_ALL"))
							{
								if (!socketPacket.m_verified)
								{
									throw new Exception("Failed ZWAVE_LIST_ALL because you did not login!");
								}
								
								// send devices, scenes and zones directly
								foreach (ZWaveDeviceWrapper d in devices)
								{
									if (d.Properties.Display)
									{
										byte[] _msg = Encoding.UTF8.GetBytes(d.ToSocketString() + Environment.NewLine);
										clientSocket.Send(_msg);
									}
								}
								foreach (SceneWrapper s in preferences.Scenes)
								{
									if (s.Display)
									{
										byte[] _msg = Encoding.UTF8.GetBytes(s.ToSocketString() + Environment.NewLine);
										clientSocket.Send(_msg);
									}
								}
								foreach (ZoneWrapper z in preferences.Zones)
								{
									if (z.Display)
									{
										byte[] _msg = Encoding.UTF8.GetBytes(z.ToSocketString() + Environment.NewLine);
										clientSocket.Send(_msg);
									}
								}
								msg = "END OF ALL LISTS" + Environment.NewLine;
							}
							else if (command.StartsWith("ZWAVE_LIST"))
							{
							 	if (socketPacket.m_verified)
	                    		{
		                       		// since we are a special case foreach through the devices and send directly
       								foreach (ZWaveDeviceWrapper d in devices)
		                    		{
		                    			// make sure we are displaying this zwave device and thus capable of sending
		                    			// a command.
                            			if (d.Properties.Display)
                            			{
                                			byte[] _msg = Encoding.UTF8.GetBytes(d.ToSocketString() + Environment.NewLine);
                                			clientSocket.Send(_msg);
                            			}
                        			}
	                   		 	}
	                   		 	else
	                   		 	{
	                        		throw new Exception("Failed ZWAVE_LIST because you did not login!");      	
	                   		 	}
                 				msg = "END OF LIST" + Environment.NewLine;
                 			
							}
							else if (command.StartsWith("ZWAVE_SCENE_LIST"))
							{
							 	if (socketPacket.m_verified)
	                    		{
		                       		// since we are a special case foreach through the scenes and send directly
       								foreach (SceneWrapper s in preferences.Scenes)
		                    		{
		                    			// make sure we are displaying this scene and thus capable of sending
		                    			// a command.
                            			if (s.Display)
                            			{
                                			byte[] _msg = Encoding.UTF8.GetBytes(s.ToSocketString() + Environment.NewLine);
                                			clientSocket.Send(_msg);
                            			}
                        			}
	                   		 	}
	                   		 	else
	                   		 	{
	                        		throw new Exception("Failed ZWAVE_SCENE_LIST because you did not login!");      	
	                   		 	}
                 				msg = "END OF SCENE LIST" + Environment.NewLine;
							}
							else if (command.StartsWith("ZWAVE_ZONE_LIST"))
							{
							 	if (socketPacket.m_verified)
	                    		{
		                       		// since we are a special case foreach through the zones and send directly
       								foreach (ZoneWrapper z in preferences.Zones)
		                    		{
		                    			// make sure we are displaying this zone and thus capable of sending
		                    			// a command.
                            			if (z.Display)
                            			{
                                			byte[] _msg = Encoding.UTF8.GetBytes(z.ToSocketString() + Environment.NewLine);
                                			clientSocket.Send(_msg);
                            			}
                        			}
	                   		 	}
	                   		 	else
	                   		 	{
	                        		throw new Exception("Failed ZWAVE_ZONE_LIST because you did not login!");      	
	                   		 	}
                 				msg = "END OF ZONE LIST" + Environment.NewLine;

							}
							else if (command.StartsWith("ZWAVE_DEVICE_LEVEL"))
							{
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_DEVICE_LEVEL!");      	
	                   		 	}
	                   		 	
								string[] split = command.Split("~".ToCharArray());
	                    		ZWaveDeviceLevel(Convert.ToByte(split[1]), Convert.ToByte(split[2]));
	                    		msg = "OK Device " + split[1] + " set to level [" + split[2] + System.Environment.NewLine;
                			}
                			else if (command.StartsWith("ZWAVE_SCENE"))
                			{
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_SCENE_ACTIVATION!");      	
	                   		 	}
	                   		 	
								string[] split = command.Split("~".ToCharArray());
	                    		ZWaveSceneActivation(Convert.ToByte(split[1]));
	                    		msg = "OK Scene " + split[1] + Environment.NewLine;
                			}
                			else if (command.StartsWith("ZWAVE_ZONE"))
                			{
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_ZONE!");      	
	                   		 	}
	                   		 	
								string[] split = command.Split("~".ToCharArray());
	                    		ZWaveZoneActivation(Convert.ToByte(split[1]), Convert.ToByte(split[2]));
	                    		msg = "OK Zone " + split[1] + " set to level [" + split[2] + System.Environment.NewLine;
                			}                    			
                			else if (command.StartsWith("ZWAVE_THERMOSTAT_MODE"))
                			{
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_THERMOSTAT_MODE!");      	
	                   		 	}
	                   		 	
								string[] split = command.Split("~".ToCharArray());
	                    		string status = ZWaveThermostatMode(Convert.ToByte(split[1]), Convert.ToByte(split[2]));
	                    		msg = "OK " + status + Environment.NewLine;
                			}
                			else if (command.StartsWith("ZWAVE_THERMOSTAT_TEMPERATURE"))
                			{
	                    		if (!socketPacket.m_verified)
	                    		{
		                        	throw new Exception("Failed ZWAVE_THERMOSTAT_TEMPERATURE!");      	
	                   		 	}
	                   		 	
								string[] split = command.Split("~".ToCharArray());
	                    		string status = ZWaveThermostatTemperature(Convert.ToByte(split[1]), Convert.ToByte(split[2]), Convert.ToInt32(split[3]));
	                    		msg = "OK " + status + Environment.NewLine;
                			}                    			
							else if(command.StartsWith("QUIT"))
							{
								// QUIT uses the error path below to say goodbye and close the
								// connection.
								throw new Exception("Good bye!");
							}
							else
							{
								throw new Exception("Unknown Command: " + socketData );
							}
                		
							// send back the response to client and broadcast to everybody
							BroadcastMessage(msg);
						}
					}
				}
				
				//now that data packet has been 'dealt with' queue another request for data sent from that client
				WaitForData(socketPacket.m_currentSocket, socketPacket.m_clientNumber, socketPacket.m_verified);
       		}
       		catch (ObjectDisposedException)
       		{
       			log.Warn("Socket already closed, never mind!");
       		}
       		catch (SocketException exc)
			{
         		//this is how a client disconnects (abruptly i might add!
         		if (exc.SocketErrorCode == SocketError.ConnectionReset)
         		{
         			log.Warn("Client #" + socketPacket.m_clientNumber + " disconnected forcefully.");
         		}
         		else
         		{
	            	log.Warn("SocketException on next receive: " + exc.Message);
         		}
         		
         		Close(socketPacket);
			}
			catch (Exception exc)
			{
         		// Any plain exception ends here, including a bad login, QUIT, an unknown command
         		// or a bad argument. The client gets an ERROR line, this thread waits three
         		// seconds, and the connection is closed. Any remaining commands from the same read
         		// are dropped.
         		log.Error("Exiting connection from client #" + socketPacket.m_clientNumber + " " + exc.Message, exc);
         		byte[] msg = Encoding.UTF8.GetBytes("ERROR " + exc.Message + System.Environment.NewLine);
             	//a client that has reset its connection gets no reply, and no exception is thrown
             	clientSocket.Send(msg, 0, msg.Length, SocketFlags.None, out _);
				//sleep for 3 seconds so they can read the error
				Thread.Sleep(3000);
         		Close(socketPacket);
			}
		}
	
		/// <summary>
		/// Closes the socket connection.
		/// </summary>
		/// <param name="socketPacket">the client whose socket to close</param>
		private void Close(SocketPacket socketPacket)
		{
			Socket clientSocket = socketPacket.m_currentSocket;
         	log.Warn("Closing the client socket of client #" + socketPacket.m_clientNumber + ".");
			try
			{
				//remove the client from the ClientSocketList and close the socket
				lock (this.socketClientList)
				{
					// Removed under the same lock that BroadcastMessage holds while sending, so a
					// broadcast never iterates a list that is being changed.
					this.socketClientList.Remove(clientSocket); 
				}
				clientSocket.Close();
				clientSocket = null;
				Interlocked.Decrement(ref clientCount);
			}
			catch (Exception exc)
			{
				log.Error("Error closing client socket", exc);
			}
		}
	
		/// <summary>
		/// Close all open sockets.
		/// </summary>
		private void Close()
		{
			log.Info("Closing all client sockets...");
			// The listening socket is closed first so no new client is accepted while the others
			// are being closed. Stopping the HTTP listener also ends HttpListenerLoop, and both
			// Bonjour services are stopped.
			if (socket != null)
			{
				socket.Close();
			}
            
			lock (this.socketClientList)
			{
				foreach (Socket cSocket in this.socketClientList)
				{
					if (cSocket != null)
					{
						cSocket.Close();
					}
				}
			}
      		
       		if (server != null)
            {
            	server.Stop();
            }
            if (netService != null) {
            	netService.Stop();
            }
            if (tcpNetService != null) {
            	tcpNetService.Stop();
            }
		}
	
		/// <summary>
		/// Send the given message to a specific client.
		/// </summary>
		/// <param name="msg">the message to send</param>
		/// <param name="clientSocket">the client's socket</param>
		private void SendMessageToClient(string msg, Socket clientSocket)
		{
			byte[]  byData = System.Text.Encoding.UTF8.GetBytes(msg);
        	// Dont want to send a broadcast.. just to this client..
        	clientSocket.Send(byData);		
		}
	
		/// <summary>
		/// Send a utf8 encoded string to all connected clients.
		/// </summary>
		/// <param name="msg">the string to send</param>
   	public void BroadcastMessage(string msg)
   	{
   		// An empty message is not sent.
   		if (msg.Length > 0)
   		{
			byte[]  byData = System.Text.Encoding.UTF8.GetBytes(msg);
			// The lock is held across every send, so a slow client delays removals and other
			// broadcasts until its send completes.
			lock (socketClientList)
			{
				foreach (Socket clientSocket in socketClientList)
				{
					if (clientSocket != null)
					{
						if (log.IsDebugEnabled)
						{
							log.Debug("Sending to " + clientSocket.RemoteEndPoint.ToString() + " msg " + msg.TrimEnd(Environment.NewLine.ToCharArray()).ToUpper());
						}
						//a client that has closed its end is left to its own close, and no exception is thrown
						clientSocket.Send(byData, 0, byData.Length, SocketFlags.None, out _);
					}
				}
			}
      	}            
   	}

		#endregion

		#region Z-Wave Connection Management

		/// <summary>
		/// Connects to the ZWave controller.
		/// </summary>
		/// <returns>true if the connection is established false if not</returns>
		private bool ZWaveConnect()
		{
			log.Info("Executing controller.Connect()");
       	 	bool retValue = true;

			// Already being connected counts as success and attaches no handlers again.
			if (controller.IsConnected)
			{
				retValue = true;
			}
			else
			{
				try
				{
					controller.SynchronizingObject = this;
					// Connected is attached before Connect so that the connection made by the call
					// itself is logged. The other handlers are attached only after Connect
					// returns, and not at all when it throws.
					controller.Connected += new EventHandler(OnConnected);
					
					// When the preference holds this marker value, Connect is called with no port
					// argument; otherwise the stored port name is used.
					if ("com.solbeliaStick.noPlace".Equals(preferences.ComPort))
					{
						controller.Connect();
					}
					else
					{
						controller.Connect(preferences.ComPort);
					}
					
			
					controller.ControllerNotResponding += new EventHandler(OnControllerNotResponding);
					controller.Disconnected += new EventHandler(ZWaveController_Disconnected);
				}
				catch (System.Exception ex)
				{
					log.Error("Error in ZWaveConnect", ex);
					retValue = false;
            	}
        	}

        	return retValue;
		}

		/// <summary>
		/// Disconnects the ZWave controller.
		/// </summary>
		public void ZWaveDisconnect()
		{
			log.Info("Executing controller.Disconnect()");
   			if (controller.IsConnected)
   			{
				// Disconnect from controller
				try
				{
					controller.Disconnect();
				}
				catch (System.Exception ex)
				{
					log.Error("Error in ZWaveDisconnect", ex);
            	}
			}
		}

		/// <summary>
		/// Executed when we first connect to Z-Wave.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnConnected(object sender, EventArgs e)
		{
			log.InfoFormat("Z-Wave Connected with HomdID: [{0}]", Convert.ToString(controller.HomeID));
		}

		/// <summary>
		/// Logs that the controller has disconnected.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ZWaveController_Disconnected(object sender, EventArgs e)
		{
			log.Info("Z-Wave received ZWaveController_Disconnected event");
		}

   		/// <summary>
   		/// called when the controller is not responding.
   		/// </summary>
   		/// <param name="sender">the sender</param>
   		/// <param name="e">the event</param>
   		private void OnControllerNotResponding(object sender, EventArgs e)
   		{
       		try
       		{
            		controller.Disconnect();
       		}
       		catch(Exception ex)
       		{
             		log.Error("Error in OnControllerNotResponding", ex);
       		}
   		}

		/// <summary>
		/// Gets a list of all Z-Wave devices that are not Scene or Remote Controllers.
		/// </summary>
		/// <returns></returns>
		public List<ZWaveDeviceWrapper> ZWaveGetDevices()
		{
			log.Debug("Executing controller.GetDevices()");
			List<ZWaveDeviceWrapper> list = new List<ZWaveDeviceWrapper>();

   			foreach (ZWaveDevice device in controller.Devices )
   			{
      			// Controllers of these types are left out. Every other node gets a properties
      			// entry. An unseen node gets a new entry added to the preferences, so it is saved
      			// with them on exit.
      			if (device is PortableRemoteController || device is PcController || device is PortableSceneController || device is SceneController)
		      	{
      				continue;
      			}
       			
           		ZwaveDeviceProperties property;
           		if (!preferences.ZwaveDeviceProperties.TryGetValue(device.NodeID, out property))
           		{
           			property = new ZwaveDeviceProperties(device.NodeID);
           			preferences.ZwaveDeviceProperties.Add(device.NodeID, property);
           		}
           		
           		ZWaveDeviceWrapper wrapper = new ZWaveDeviceWrapper(device, property);
				list.Add(wrapper);   			
			}

			// always return one at least so the UI has something
			if (list.Count == 0)
			{
				list.Add(new ZWaveDeviceWrapper());
			}
			list.Sort();
	        return list;
		}

   		/// <summary>
   		/// Poll all levels of all lights so the UI reflects their current state.
   		/// </summary>
   		public void ZWavePollLevels()
   		{
   		    log.Debug("About to poll ALL devices...");
   		    foreach (ZWaveDeviceWrapper d in devices)
   		    {
            	d.AskForLevelFromDevice();
            }
   		    log.Debug("DONE polling ALL devices...");
   		}

   		/// <summary>
   		/// Poll the level of one device so the UI reflects its current state.
   		/// </summary>
   		public void ZWavePollLevels(byte NodeId)
   		{
   		    log.DebugFormat("About to poll device with NodeId [{0}]...", NodeId);
   		    foreach (ZWaveDeviceWrapper d in devices)
   		    {
            	if (d.Device.NodeID == NodeId)
            	{
            		d.AskForLevelFromDevice();
            	}
            }
   		    log.DebugFormat("DONE polling [{0}] device...", NodeId);
   		}
   		
   		/// <summary>
   		/// Turn device on by device Node Id
   		/// </summary>
   		/// <param name="NodeId">the node id of the device</param>
   		public void ZWaveDeviceOn(byte NodeId)
   		{
   			log.DebugFormat("Turning ON device with NodeId[{0}]", NodeId);
   			// 255 falls in the above-100 range, so it is sent as 255 with the ON notification.
   			this.ZWaveDeviceLevel(NodeId, 255);
   		}
   		
   		/// <summary>
   		/// Turn device off by device Node Id
   		/// </summary>
   		/// <param name="NodeId">the node id of the device</param>
   		public void ZWaveDeviceOff(byte NodeId)
   		{
   			log.DebugFormat("Turning OFF device with NodeId[{0}]", NodeId);
   			this.ZWaveDeviceLevel(NodeId, 0);
   		}
   		
   		/// <summary>
   		/// Set the light level of the device with the given node id.
   		/// </summary>
   		/// <param name="NodeId">node Id of the device to control</param>
   		/// <param name="LevelIn">the level to set</param>
   		public void ZWaveDeviceLevel(byte NodeId, byte LevelIn)
   		{
   		 	log.DebugFormat("Setting device with NodeId [{0}] to level [{1}].", NodeId, LevelIn);
   		 	if (controller.IsConnected)
   		 	{
            	try
            	{
            	   	Notification n = null;
            	   	byte level = LevelIn;
            	   	// Requested levels map as follows: above 100 becomes 255 (on), 100 stays 100
            	   	// (full), 0 is off, and 1 to 99 pass through with no notification. Example:
            	   	// 150 is sent as 255, and 40 as 40.
            	   	if (level > 100)
            	   	{
            	    	level = 255;
            	    	n = growl.createNotification("ZWaveCommander On", "ZWaveCommander", "ZWaveOn", "A Z-Wave device has been turned ON");
                    }
            	   	if (level == 100)
            	   	{
            	    	n = growl.createNotification("ZWaveCommander Full" , "ZWaveCommander", "ZWaveFull", "A Z-Wave device has been set to FULL POWER");
                    }
            	   	if (level <= 0)
            	   	{
            	    	level = 0;
            	   		n = growl.createNotification("ZWaveCommander Off", "ZWaveCommander", "ZWaveOff", "A Z-Wave device has been turn OFF");
                    }
                   	
                    foreach (ZWaveDeviceWrapper w in devices)
                    {
                    	if (w.Device.NodeID == NodeId)
                    	{
                            // A quick contact closure ignores the requested level. It pulses 255,
                            // blocks the calling thread for the configured milliseconds, then sets
                            // 0.
                            if (w.Properties.QuickContactClosure)
                            {
 	                           w.Level = 255;
                               Thread.Sleep(preferences.QuickContactClosureInMilliseconds);
	                           w.Level = 0;
                            }
                   		   	else
                    	   	{
                    	   		w.Level = level;
                    	   	}
                                
                    	   	// The notification text gains the device name only when it is sent.
                    	   	// Devices without Growl notification enabled send nothing.
                    	   	if (n != null && w.Properties.GrowlNotification)
                    	   	{
                    	   		n.Text = n.Text + " on " + w.Name;
                            	growl.GrowlConnector.Notify(n);
                            }
                            
                    	   	//update the UI on the clients
                    	    BroadcastMessage(w.ToUpdateSocketString() + Environment.NewLine);
                    	    BroadcastMessage("END OF UPDATE" + Environment.NewLine);
                    	    // Only the first device with this node id is set. An unknown node id,
                    	    // or a disconnected controller, changes nothing and reports nothing.
                    	    break;
                    	}
                    
            	    }
            	}
            	catch (Exception ex)
            	{
            	 	log.Error("Error in ZWaveDeviceLevel", ex);
            	 	// Errors go to every TCP client, not only the one that asked.
            	 	string msg = "ERROR Setting level: " + ex.Message + Environment.NewLine;
    				BroadcastMessage(msg);
            	}                            
            }
   		}           

   		public string ZWaveThermostatMode(byte NodeId, byte ModeId)
   		{
   			string status = "ERROR";
   			log.DebugFormat("Setting Thermostat with NodeId [{0}] to mode [{1}].", NodeId, ModeId);
   			
   			if (controller.IsConnected)
   			{
   				try
   				{
   				    ZWaveDevice device = controller.Devices.GetByNodeID(NodeId);
   				    log.InfoFormat("Type of device is {0}", device.GetType().ToString());
   				    
   					// The V2 type is tested first, so a device that also matches GeneralThermostat
   					// takes the V2 path. The result is "ERROR" when the controller is offline,
   					// when the node is neither thermostat type, or when a call throws.
   					if (device is GeneralThermostatV2)
   					{
   						GeneralThermostatV2 therm = (GeneralThermostatV2) controller.Devices.GetByNodeID(NodeId);
						
						// Ids 0 to 3 set the operating mode, 4 toggles the fan between OnLow and
						// AutoLow, 5 sets AutoLow, and 6 and 7 step the setpoint. Any other id
						// changes nothing and only reports the state.
						switch (ModeId) // set new mode user clicked button
						{
							case 0:
								therm.ThermostatMode = ThermostatMode.Off;
								break;
							case 1:
								therm.ThermostatMode = ThermostatMode.Auto;
								break;
							case 2:
								therm.ThermostatMode = ThermostatMode.Heat;
								break;
							case 3:
								therm.ThermostatMode = ThermostatMode.Cool;
								break;
							case 4:
								if (therm.ThermostatFanMode == ThermostatFanMode.OnLow)
								{
									therm.ThermostatFanMode = ThermostatFanMode.AutoLow;
								}
								else
								{
									therm.ThermostatFanMode = ThermostatFanMode.OnLow;
								}
								break;
							case 5:
								therm.ThermostatFanMode = ThermostatFanMode.AutoLow;
								break;
							case 6: //temp up
								log.Debug("Up Temperature Case 6.");
								therm.Level = 0; //decrease seems to increment UINT property
								break;
							case 7: //temp down
								log.Debug("Down Temperature Case 7.");
								therm.Level = 255; //Increase seems to decrement UINT property
								break;									
						}
						
						string tempString = (preferences.UseFahrenheit ? (therm.ThermostatTemperature.ToFahrenheit() + "f") : (therm.ThermostatTemperature.ToCelsius() + "c"));
				  		status = "Containment Temp[" + tempString + Convert.ToString(therm.ThermostatOperatingState);
				  		// The fan state is read in its own try, so a device that throws here still
				  		// returns its temperature and operating state.
				  		try
				  		{
				  			status = status + " FanState: " + Convert.ToString(therm.ThermostatFanState);
				  		}
				  		catch (Exception) 
				  		{
				  		  	log.Debug("Fan state not supported by device.");
				  		}
					}
					else if (device is GeneralThermostat)
					{
   						GeneralThermostat therm = (GeneralThermostat) controller.Devices.GetByNodeID(NodeId);

   						switch (ModeId)
						{
							case 0:
								therm.ThermostatMode = ThermostatMode.Off;
								break;
							case 1:
								therm.ThermostatMode = ThermostatMode.Auto;
								break;
							case 2:
								therm.ThermostatMode = ThermostatMode.Heat;
								break;
							case 3:
								therm.ThermostatMode = ThermostatMode.Cool;
								break;
							case 4:
								// On this type, 4 always sets OnLow instead of toggling, and 6 and
								// 7 change nothing.
								therm.ThermostatFanMode = ThermostatFanMode.OnLow;
								break;
							case 5:
								therm.ThermostatFanMode = ThermostatFanMode.AutoLow;
								break;
						}
						string tempString = (preferences.UseFahrenheit ? (therm.ThermostatTemperature.ToFahrenheit() + "f") : (therm.ThermostatTemperature.ToCelsius() + "c"));
				  		status = "Containment Temp[" + tempString + Convert.ToString(therm.ThermostatOperatingState);
				  		try
				  		{
				  			status = status + " FanState: " + Convert.ToString(therm.ThermostatFanState);
				  		}
				  		catch (Exception) 
				  		{
				  		  	log.Debug("Fan state not supported by device.");
				  		}						
					}
   				}
   				catch (Exception ex)
   				{
   					log.Error("Error in ZWaveThermostatMode", ex);
   				}
   			}
   			
   			return status;
  		}
    		
   		public string ZWaveThermostatTemperature(byte NodeId, byte ModeId, int Temp)
   		{
  			string tempUpDown = "";
  			string status = "ERROR";
  			
  			if (log.IsDebugEnabled)
  			{
	  			log.Debug("Mode ID = " + ModeId + "   Temp = "  + Convert.ToString(Temp) + ".");
 			}
  			if (controller.IsConnected)
   			{
   				try
   				{
   				    ZWaveDevice device = controller.Devices.GetByNodeID(NodeId);
   				    
   					if (device is GeneralThermostatV2)
   					{
   						GeneralThermostatV2 therm = (GeneralThermostatV2) controller.Devices.GetByNodeID(NodeId);
   						// Temp is read in the scale set in preferences. It arrives from HTTP as a
   						// byte, 0 to 255, and from TCP as any int.
   						Temperature temp = new Temperature((decimal) Temp,
   							(preferences.UseFahrenheit ? TemperatureScale.Fahrenheit : TemperatureScale.Celsius));
   						// Only 2 (heating) and 3 (cooling) write a setpoint. Other ids leave both
   						// unchanged, and the status then has an empty label.
   						switch (ModeId)
						{
							case 2: // Set Heat Setpoint Value
								therm.ThermostatSetpoints[ThermostatSetpointType.Heating].Temperature = temp;
								tempUpDown = "Heat SP"; 
								break;
							case 3: // Set Cool Setpoint 
						    	therm.ThermostatSetpoints[ThermostatSetpointType.Cooling].Temperature = temp;
						    	tempUpDown = "Cool SP";  
								break;
						}
						
						string currentTemp = (preferences.UseFahrenheit ? therm.ThermostatTemperature.ToFahrenheit() + "f" : therm.ThermostatTemperature.ToCelsius() + "c");
				  		status = "Containment Temp [" + currentTemp + "] " + tempUpDown + " set to [" + Temp;
   					}
   					else if (device is GeneralThermostat)
   					{
   						GeneralThermostat therm = (GeneralThermostat) controller.Devices.GetByNodeID(NodeId);
   						Temperature temp = new Temperature((decimal) Temp, 
   							(preferences.UseFahrenheit ? TemperatureScale.Fahrenheit : TemperatureScale.Celsius));
   						switch (ModeId)
						{
							case 2: // Set Heat Setpoint Value
								therm.ThermostatSetpoints[ThermostatSetpointType.Heating].Temperature = temp;
								tempUpDown = "Heat SP"; 
								break;
							case 3: // Set Cool Setpoint 
						    	therm.ThermostatSetpoints[ThermostatSetpointType.Cooling].Temperature = temp;
						    	tempUpDown = "Cool SP";  
								break;
						}
						string currentTemp = (preferences.UseFahrenheit ? therm.ThermostatTemperature.ToFahrenheit() + "f" : therm.ThermostatTemperature.ToCelsius() + "c");
				  		status = "Containment Temp [" + currentTemp + "] " + tempUpDown + " set to [" + Temp;
   					}
    			}
    			catch (Exception ex)
    			{
           			log.Error("Error setting thermostat value.", ex);
				}
    		}  			

    		return status;
   		}

		/// <summary>
		/// Activates a zwave scene by its scene Id.
		/// </summary>
		/// <param name="SceneId">scene id</param>
   		public void ZWaveSceneActivation(byte SceneId)
   		{
   		 	log.DebugFormat("Setting scene with SceneId [{0}].", SceneId);
   			if (controller.IsConnected)
   			{
            	try
            	{
            		// Each device is asked to activate the scene in its own try, so a device that
            		// throws is logged at debug level and the rest still run.
            		foreach (ZWaveDeviceWrapper w in devices)
            		{
            			try
            			{
   		                    w.Device.Scenes[SceneId].Activate();
   		                }
   		                catch (Exception exc)
   		                {
   		                	log.Debug("Scene " + exc.Message);
   		                }
                    }
                    
               	    // Growl announces only the first configured scene with this id; an id with no
               	    // entry activates silently.
               	    foreach (SceneWrapper s in preferences.Scenes)
               	    {
               	   	    if (s.SceneId == SceneId)
            	   	    {
                            growl.Notify("ZWaveCommander Scene" ,
                                         "ZWaveCommander",
                                         "ZWaveScene",
                                         s.SceneName + " has just been activated.");
						break;
                    	}
            	    }
            	}
            	catch (Exception ex)
            	{
            	 	log.Error("Error in ZWaveSceneActivation", ex);
            	}
            }
   		}
   		
		/// <summary>
		/// Sets a zone based on zoneId to a certain level.
		/// </summary>
		/// <param name="ZoneId">the Zone Id stored in the zone properties</param>
		/// <param name="LevelIn">Level to set (0 to 99 or 255 in this system)</param>
   		public void ZWaveZoneActivation(byte ZoneId, byte LevelIn)
   		{
   		 	log.DebugFormat("Setting ZoneWrapper with ZoneId [{0}] to [{1}] level.", ZoneId, LevelIn);
   			if (controller.IsConnected)
   			{
   				try
   				{
   				    byte level = LevelIn;
   				    // Zones cap at 99: 100 and above become 255, whereas ZWaveDeviceLevel keeps
   				    // 100 as its own value. Example: 100 here is sent as 255.
   				    if (level > 99)
   				    {
   				        level = 255;
   				    }
   				    if (level < 0)
   				    {
   				        level = 0;
   				    }

            		// Every device whose ZoneId matches gets the level. Unlike ZWaveDeviceLevel,
            		// this broadcasts no update to TCP clients and makes no quick contact closure
            		// pulse.
            		foreach (ZWaveDeviceWrapper w in devices)
            		{
   		                try
   		                {
   		                   	if (ZoneId == w.Properties.ZoneId)
   		                   	{
   		                    	w.Level = level;
   		                   	}
   		                }
   		                catch (Exception exc)
   		                {
   		                	log.Debug("ZoneWrapper " + exc.Message);
   		                }
                    }
                    
                    foreach (ZoneWrapper z in preferences.Zones)
               	    {
               	   	    if (z.ZoneId == ZoneId)
            	   	    {
                            growl.Notify("ZWaveCommander Zone" ,
                                         "ZWaveCommander",
                                         "ZWaveZone",
                                         z.ZoneName + " has just been activated.");
						break;
                        }
                    }
            	}
    			catch (Exception ex)
    			{
           			log.Error("ZWaveZoneActivation: ", ex);
    			}
    		}           	
   		}

   		/// <summary>
   		/// Get the version of the ZWaveController dll on file system.
   		/// </summary>
   		/// <returns>the version as a string</returns>
   		public static string ZWaveVersion()
   		{
   			string v = "Unknown";
         	// The version reported is that of the assembly holding the controller type, formatted
         	// as name, a space, then version.
         	Assembly asm = System.Reflection.Assembly.GetAssembly(controller.GetType());
         	if (asm != null)
         	{
            	AssemblyName name = asm.GetName();
            	v = string.Format("{0} {1}", name.Name, name.Version);
            	log.Info(v);
            	log.InfoFormat("CLR Version: {0}", System.Environment.Version);
         	}
         	return v;
   		}
    		
		#endregion
		
    	#region Bonjour Zeroconf Announcement
    	
		private void StartZeroconfAnnounce()
		{
			System.Version version = DNSService.DaemonVersion;
			log.InfoFormat("Bonjour Support Daemon Version: {0}", version);

			string domain = "";
			string type = "_zwavecontrol._tcp.";
			string name = "ZWaveCommander " + System.Environment.MachineName;
			int port = preferences.TcpPort;
			
			// Both services share one name. The TCP command port is announced first and kept in
			// tcpNetService, then netService is reused for the HTTP port. Close stops both.
			netService = new NetService(domain, type, name, port);

			// Publish callbacks may arrive on other threads; the handlers only log.
			netService.AllowMultithreadedCallbacks = true;
			netService.DidPublishService += new ZeroconfService.NetService.ServicePublished(netService_didPublishService);
			netService.DidNotPublishService += new ZeroconfService.NetService.ServiceNotPublished(netService_didNotPublishService);
			
			Hashtable conf = new Hashtable();
			conf.Add("status", "Starting up");
			conf.Add("name", name);
			conf.Add("machine", Environment.MachineName);
			conf.Add("os_version", Environment.OSVersion.ToString());
			conf.Add("ip_address", Preferences.LocalIpAddress);
			conf.Add("version", Preferences.Version());
			
			netService.TXTRecordData = NetService.DataFromTXTRecordDictionary(conf);
			netService.Publish();
			tcpNetService = netService;
			
			type = "_http._tcp.";
			name = "ZWaveCommander " + System.Environment.MachineName;
			port = preferences.HttpPort;
			
			netService = new NetService(domain, type, name, port);

			netService.AllowMultithreadedCallbacks = true;
			netService.DidPublishService += new ZeroconfService.NetService.ServicePublished(netService_didPublishService);
			netService.DidNotPublishService += new ZeroconfService.NetService.ServiceNotPublished(netService_didNotPublishService);
			
			conf = new Hashtable();
			conf.Add("status", "Starting up");
			conf.Add("name", name);
			conf.Add("machine", Environment.MachineName);
			conf.Add("os_version", Environment.OSVersion.ToString());
			conf.Add("ip_address", Preferences.LocalIpAddress);
			conf.Add("version", Preferences.Version());
			
			netService.TXTRecordData = NetService.DataFromTXTRecordDictionary(conf);
			netService.Publish();			
		}
		
		private void netService_didPublishService(NetService service)
		{
			log.Info(String.Format("Published Bonjour Service: domain({0}) type({1}) name({2})", service.Domain, service.Type, service.Name));
		}
		
		private void netService_didNotPublishService(NetService service, DNSServiceException ex)
		{
			log.Info(String.Format("Bonjour Publish Error: {0}", ex.Message));
		}
		
		#endregion
	}
}
