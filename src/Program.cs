/*
 * Sets up embedded assembly loading and log4net, then hands the command-line arguments to
 * NotificationIcon.Main. Both setup steps run twice: once in the static constructor and again in
 * Main.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using Solbelia.ZWaveCommander;

internal class AppEntry
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    [STAThread]
    public static void Main(string[] args)
    {
        EmbeddedAssemblyLoading.AssemblyLoader.Initialize();
        Bootstrapper.Initialize();

        NotificationIcon.Main(args);
    }

    /// <summary>
    /// The static constructor runs before Main. Bootstrapper's Configured check means the second
    /// call in Main does not configure log4net again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static AppEntry()
    {
        EmbeddedAssemblyLoading.AssemblyLoader.Initialize();
        Bootstrapper.Initialize();
    }
}

/// <summary>
/// Configures log4net from the exe's .config, once.
/// </summary>
internal class Bootstrapper
{
    internal static void Initialize()
    {
        if (!LogManager.GetRepository().Configured)
        {
            XmlConfigurator.Configure();
        }
    }
}

internal class KeyIndex
{
    internal static Dictionary<string, int> Indexes;
}
