using System;
using System.Linq;
using HarmonyLib;

namespace DiagLayer
{
    // The game's network manager has no events to subscribe to, so its methods are patched to
    // start ReportUpload's handlers with the world and each peer and to log connection events.
    internal static class DiagnosticsPatch
    {
        internal const string AcceptRpc = "DiagLayer.ReportAccept.v1";

        static readonly Harmony harmony = new Harmony(Plugin.Guid);

        /// <summary>
        /// The ZNet method, the patch method here, and whether it runs as a prefix. Verify checks
        /// the same list.
        /// </summary>
        static readonly (string Target, string Patch, bool Prefix)[] patches =
        {
            ("Awake", nameof(AwakePostfix), false),
            ("OnNewConnection", nameof(NewConnectionPostfix), false),
            ("RPC_PeerInfo", nameof(PeerInfoPostfix), false),
            ("Disconnect", nameof(DisconnectPrefix), true),
        };

        internal static bool Enabled { get; private set; }

        internal static void Install()
        {
            bool all = true;
            foreach (var (target, patch, prefix) in patches)
            {
                try
                {
                    var original = AccessTools.Method(typeof(ZNet), target) ?? throw new MissingMethodException("ZNet", target);
                    var method = new HarmonyMethod(AccessTools.Method(typeof(DiagnosticsPatch), patch));
                    harmony.Patch(original, prefix ? method : null, prefix ? null : method);
                }
                catch (Exception exception)
                {
                    // The other patches still go in, so the connection rows keep coming, but
                    // uploads stay off.
                    all = false;
                    DiagLog.Error($"DiagLayer: could not patch ZNet.{target}; report uploads are off. {exception}");
                }
            }
            Enabled = all;
        }

        /// <summary>
        /// Another plugin's Awake may have removed or replaced a patch after Install, so this runs
        /// again once every plugin has started.
        /// </summary>
        internal static void Verify()
        {
            foreach (var (target, _, prefix) in patches)
            {
                var original = AccessTools.Method(typeof(ZNet), target);
                var info = original == null ? null : Harmony.GetPatchInfo(original);
                if (info != null && (prefix ? info.Prefixes : info.Postfixes).Any(patch => patch.owner == Plugin.Guid)) continue;
                DiagLog.Error($"DiagLayer: ZNet.{target} " + (original == null ? "was not found" : "no longer carries DiagLayer's patch") + "; report uploads are off.");
                Enabled = false;
            }
        }

        internal static void Reset()
        {
            harmony.UnpatchAll(Plugin.Guid);
            Enabled = false;
        }

        static void AwakePostfix()
        {
            try { ReportUpload.WorldStarted(); }
            catch (Exception exception) { ChestDiagnostics.Fault("DiagnosticsPatch.Awake", exception); }
        }

        // Parameters are bound by position (__0), so the patches don't depend on the game's
        // parameter names.
        static void NewConnectionPostfix(ZNet __instance, ZNetPeer __0)
        {
            try
            {
                ReportUpload.PeerAdded(__0);
                DiagnosticReport.PeerAdded(__0);
                // A client's only connection is its server, which alone sends the accept answer.
                if (!__instance.IsServer()) __0.m_rpc.Register<ZPackage>(AcceptRpc, ReceiveAccept);
                ChestDiagnostics.RecordText("peer-connected", "peer=" + __0.m_uid);
            }
            catch (Exception exception) { ChestDiagnostics.Fault("DiagnosticsPatch.OnNewConnection", exception); }
        }

        /// <summary>
        /// The server answers here rather than on connection because only now is the peer ready,
        /// which ReportUpload.Receive requires.
        /// </summary>
        static void PeerInfoPostfix(ZNet __instance, ZRpc __0)
        {
            try
            {
                if (!__instance.IsServer()) return;
                var peer = __instance.GetPeers().Find(value => value.m_rpc == __0);
                var package = new ZPackage();
                package.Write(ReportUpload.Accepting);
                __0.Invoke(AcceptRpc, package);
                ChestDiagnostics.RecordText("peer-ready", "peer=" + peer.m_uid + ";player=" + peer.m_playerName);
            }
            catch (Exception exception) { ChestDiagnostics.Fault("DiagnosticsPatch.RPC_PeerInfo", exception); }
        }

        static void ReceiveAccept(ZRpc rpc, ZPackage package)
        {
            try { ReportUpload.ServerAccepts = package.ReadBool(); }
            catch (Exception exception) { ChestDiagnostics.Fault("DiagnosticsPatch.ReceiveAccept", exception); }
        }

        // A prefix, so the peer is still in the peer list while the row is written.
        static void DisconnectPrefix(ZNetPeer __0)
        {
            try
            {
                ReportUpload.PeerGone(__0.m_uid);
                ChestDiagnostics.RecordText("peer-disconnected", "peer=" + __0.m_uid + ";player=" + __0.m_playerName);
            }
            catch (Exception exception) { ChestDiagnostics.Fault("DiagnosticsPatch.Disconnect", exception); }
        }
    }
}
