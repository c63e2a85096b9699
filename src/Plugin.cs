/*
 * Entry point of the BepInEx plugin: Awake routes DiagLog messages to the plugin logger and reads
 * the Diagnostics config section. Only when diagnostics are enabled, and ChestDiagnostics stays
 * enabled after being configured, does it start report listening, install patches, attach the
 * compat bridge and register chat commands. Start, which Unity calls after Awake, repeats the
 * Enabled check before verifying patches and prewarming reports. OnDestroy tears the same pieces
 * down and releases the static instance.
 */
using System;
using System.IO;
using BepInEx;

namespace DiagLayer
{
    [BepInPlugin(Guid, "DiagLayer", "0.1.0")]
    [BepInDependency("CrossModCompat", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DeepNorthCompat", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "DiagLayer";
        internal const string DefaultDiagnosticsFolder = "DiagLayer";

        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            // The logging callbacks are set first, so messages from any later setup step reach the
            // BepInEx log.
            DiagLog.Info = message => Logger.LogInfo(message);
            DiagLog.Warning = message => Logger.LogWarning(message);
            DiagLog.Error = message => Logger.LogError(message);

            bool enabled = Config.Bind("Diagnostics", "Enabled", true,
                "Record chest, crafting, network and error events, and enable the " +
                "/dl_report and /dl_mark chat commands. Every setting in this section " +
                "needs it on. Restart after changing.").Value;
            string directory = Config.Bind("Diagnostics", "Directory", "",
                "Empty uses BepInEx/DiagLayer. Otherwise use an absolute directory path. " +
                "Restart after changing.").Value;

            // These three settings are stored before the Enabled check, so they are assigned even
            // when diagnostics are turned off.
            DiagnosticReport.ServerAccess = Config.Bind("Diagnostics", "Server report access",
                DiagnosticReport.Access.Admins,
                "Servers only. Who may fetch the server's report with /dl_report: " +
                "Nobody, Admins (adminlist.txt) or Everyone.").Value;
            ReportUpload.Send = Config.Bind("Diagnostics", "Send reports to server", true,
                "Clients only. /dl_mark and /dl_report also send your report to the server " +
                "you play on, which saves it for the server's operator. Folder paths and " +
                "network addresses are removed first. Turn off to keep reports on this " +
                "computer. Restart after changing.").Value;
            ReportUpload.Accept = Config.Bind("Diagnostics", "Accept player reports", true,
                "Servers only. Save the reports players send with /dl_mark and /dl_report in " +
                "the diagnostics folder's submissions folder. Turn off to refuse them. " +
                "Restart after changing.").Value;

            if (!enabled)
            {
                return;
            }

            // A blank or whitespace Directory becomes BepInEx's root path joined with "DiagLayer".
            // The last argument is 8 × 1024 × 1024 = 8,388,608.
            ChestDiagnostics.Configure(
                string.IsNullOrWhiteSpace(directory)
                    ? Path.Combine(BepInEx.Paths.BepInExRootPath, DefaultDiagnosticsFolder)
                    : directory,
                DiagLog.IsServer(),
                8L * 1024 * 1024);
            // Configure can leave diagnostics disabled. In that case no listener, patch, bridge or
            // command is set up here.
            if (!ChestDiagnostics.Enabled)
            {
                return;
            }

            DiagnosticReport.Listen();
            DiagnosticReport.PreservePrevious();
            DiagnosticsPatch.Install();
            CompatBridge.Attach();
            DiagnosticReport.RegisterCommands();
        }

        private void Start()
        {
            if (!ChestDiagnostics.Enabled)
            {
                return;
            }
            DiagnosticsPatch.Verify();
            // The bridge is attached again here, once Unity has moved past Awake, as well as in
            // Awake.
            CompatBridge.Attach();
            DiagnosticReport.Prewarm();
        }

        private void Update()
        {
            // Unlike Awake and Start, this runs every frame without checking
            // ChestDiagnostics.Enabled.
            DiagnosticReport.Tick();
        }

        private void OnDestroy()
        {
            CompatBridge.Detach();
            DiagnosticsPatch.Reset();
            ContainerTracker.Reset();
            DiagnosticReport.StopListening();
            ChestDiagnostics.Disable();
            // Instance is cleared only while it still points at this object, so a different
            // instance stored there is kept.
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }
    }
}
