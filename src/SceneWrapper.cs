/*
 * Holds a scene's id, name and display flag behind plain get/set properties, which XmlSerializer
 * uses to store and reload the scene list. It can also render itself as a short comma-separated
 * text message prefixed with "!".
 */
using System;
using System.Reflection;
using log4net;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Wrapper class is just a way to hold a scene id and its name.
	/// </summary>
	public class SceneWrapper
	{
		#region Fields

		private static readonly ILog LOG = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private byte sceneId;
		private string sceneName;
		private bool display;

		#endregion

		#region Properties

		public byte SceneId
		{
			get { return sceneId; }
			set { sceneId = value; }
		}

		public string SceneName
		{
			get { return sceneName; }
			set { sceneName = value; }
		}

		public bool Display
		{
			get { return display; }
			set { display = value; }
		}

		#endregion

		#region Public Constructors
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to rebuild scenes when reading
		/// XML.
		/// </summary>
		public SceneWrapper() 
		{
			sceneId = 0;
			sceneName = null;
			display = false;
		}
		#endregion

		public override string ToString()
		{
			return Convert.ToString(SceneId) + " - " + sceneName;
		}
		
		public string ToSocketString()
		{
			// For example, name "Scene 003" with id 3 gives "!Scene 003,3". A null name gives
			// "!,3", because string concatenation treats null as empty.
			string msg = "!" + (SceneName) + "," + Convert.ToString(SceneId);
			LOG.Debug(msg);
			return msg;
		}
	}
}
