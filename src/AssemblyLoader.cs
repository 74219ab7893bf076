using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EmbeddedAssemblyLoading
{
	/// <summary>
	/// The bundled-library loader: resolves a library the exe references from the exe's own
	/// resource named after the library's DLL file, so the exe runs without the DLLs beside it.
	/// </summary>
	internal static class AssemblyLoader
	{
		private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();
		private static bool initialized;

		/// <summary>
		/// Runs when the exe is loaded: Mono loads the types that Main names while it compiles Main,
		/// before AppEntry's static constructor.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Initialize()
		{
			if (!initialized)
			{
				initialized = true;
				AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
			}
		}

		private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			string resource = new AssemblyName(args.Name).Name + ".dll";
			lock (loaded)
			{
				Assembly assembly;
				if (!loaded.TryGetValue(resource, out assembly))
				{
					using (Stream stream = typeof(AssemblyLoader).Assembly.GetManifestResourceStream(resource))
					{
						if (stream == null)
						{
							return null;
						}
						MemoryStream data = new MemoryStream();
						stream.CopyTo(data);
						assembly = Assembly.Load(data.ToArray());
						loaded.Add(resource, assembly);
					}
				}
				return assembly;
			}
		}
	}
}

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Marks a module initializer; net48 does not define it, the compiler needs only the name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
	}
}
