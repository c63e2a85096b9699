// The host's part for trying DiagLayer here: a small world for the peer, the plug-in loading that
// BepInEx's chainloader does, the network started as a server or a client, and each line typed
// on standard input run as a chat line, with the frame loop that Unity would run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example;

public static class Host
{
    private static readonly List<BaseUnityPlugin> plugins = new();
    private static Player player;
    private static ZNet net;

    public static int Main(string[] args)
    {
        Start(args);
        ConcurrentQueue<string> typed = new();
        bool ended = false;
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line);
            ended = true;
        }) { IsBackground = true }.Start();
        while (!ended || !typed.IsEmpty)
        {
            while (typed.TryDequeue(out string line)) Type(line);
            Pump();
            Thread.Sleep(20);
        }
        Stop();
        return 0;
    }

    public static void Start(string[] args)
    {
        string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        bool server = args.Contains("--server");
        string root = Path.GetFullPath(Option("--root") ?? ".");
        Paths.GameRootPath = root;
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        Application.platform = server ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer;

        // The world is made once a process; a second start reuses it, as a reloaded plug-in would.
        if (player == null) BuildWorld();
        player.m_playerName = Option("--name") ?? "";
        player.m_playerID = ZDOMan.GetSessionID();
        Player.m_localPlayer = server ? null : player;

        // As the chainloader does: every plug-in is made and woken, dependencies first, then started.
        foreach (Type type in new[] { typeof(CrossModCompat.Plugin), typeof(DiagLayer.Plugin) })
        {
            var plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            plugins.Add(plugin);
        }
        plugins.ForEach(plugin => Send(plugin, "Start"));

        ZNet.m_isServer = server;
        ZNet.m_port = int.Parse(Option("--port") ?? "2456");
        ZNet.m_serverHost = Option("--connect");
        ZNet.m_platformId = Option("--id") ?? "";
        net = new GameObject("_NetworkManager").AddComponent<ZNet>();
    }

    // One frame.
    public static void Pump()
    {
        plugins.ForEach(plugin => Send(plugin, "Update"));
        Send(net, "Update");
    }

    public static void Type(string line)
    {
        try
        {
            if (line.StartsWith("/")) Chat.instance.TryRunCommand(line);
            else if (line.StartsWith("error ")) Debug.LogError(line.Substring(6));
            else if (line.Length > 0) Chat.instance.AddString(player.m_playerName + ": " + line);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public static void Stop()
    {
        foreach (var plugin in Enumerable.Reverse(plugins)) Send(plugin, "OnDestroy");
        plugins.Clear();
        Send(net, "OnDestroy");
    }

    // Unity calls these messages by name, whatever their access.
    private static void Send(MonoBehaviour target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

    public static T Place<T>(string name, float x, float y, float z, Transform parent = null) where T : Component, new()
    {
        var gameObject = new GameObject(name + "(Clone)", parent);
        gameObject.transform.position = new Vector3(x, y, z);
        gameObject.AddComponent<ZNetView>();
        return gameObject.AddComponent<T>();
    }

    private static void Fill(Inventory inventory, params (string Name, int Stack)[] items)
    {
        foreach (var (name, stack) in items) inventory.AddItem(name, stack);
    }

    // The player beside two chests in range and one out of it, under a workbench's base area, with
    // creatures around, a terrain edit under foot and a synced boat.
    private static void BuildWorld()
    {
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("Heightmap").AddComponent<Heightmap>();
        Place<TerrainComp>("_TerrainCompiler", 0, 0, 0).RaiseTerrain(new Vector3(1, 0, 1), 4, 1.5f);
        Place<SpawnSystem>("_ZoneCtrl", 0, 0, 0);

        player = Place<Player>("Player", 0, 4.7f, 0);
        Fill(player.GetInventory(), ("Wood", 20), ("Stone", 5), ("Copper", 4), ("Tin", 2));
        Fill(Place<Container>("piece_chest_wood", 3, 3.5f, 0).GetInventory(), ("Wood", 10));
        Fill(Place<Container>("piece_chest_wood", -4, 2.8f, 2).GetInventory(), ("Stone", 3), ("Resin", 2));
        Fill(Place<Container>("piece_chest", 40, 7.2f, 0).GetInventory(), ("Flint", 7));

        var workbench = Place<CraftingStation>("piece_workbench", 6, 3.8f, 6);
        var area = new GameObject("PlayerBase", workbench.transform);
        area.AddComponent<SphereCollider>().radius = 20;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        Place<Character>("Boar", 10, 4.2f, 5).m_tamed = true;
        Place<Character>("Greyling", -8, -3, 4);
        player.m_hoveringCreature = Place<Character>("Neck", 5, 3.7f, -6);

        var boat = Place<ZSyncTransform>("Karve", 12, 30, -10);
        boat.gameObject.AddComponent<Rigidbody>().sleeping = true;
        boat.gameObject.AddComponent<Floating>().m_haveLiquidLevel = true;
        new GameObject("_ZNetScene").AddComponent<ZNetScene>().m_prefabs.Add(new GameObject("Karve"));
    }
}
