/*
 * The host's part, played from the console: loads the plug-in as the loader does, starts a solo
 * session, spawns the player, then runs one game event a line from standard input and a frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using NumberRow;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

// Each input line becomes one command for Run, followed by one Frame, which runs every live
// behaviour's Update, refreshes the hotbar and grids for the local player and prints the routed
// calls sent. Session and Spawn replace the network object and the player, and Show prints the
// inventory, labels and drops as they stand.
const string Help = "commands: put NAME X Y | press KEY | pad on|off | show | wait SECONDS | save | load | die | open | close | host | join UID | client SERVERUID | recv SENDER TEXT | quit";
var hotbar = new HotkeyBar();
var grid = new InventoryGrid();
var gui = new InventoryGui();
GameObject session = null, player = null;
TombStone grave = null;
string game = args.Length > 0 ? args[0] : "game", save = Path.Combine(game, "player.dat");
// Set before the plug-in is added, because its base constructor builds the config file path from
// this folder.
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
var plugin = new GameObject("BepInEx_Manager");
plugin.AddComponent<Plugin>();
Session(0);
Spawn();
Console.WriteLine(Help);
for (string line; (line = Console.ReadLine()) != null && line != "quit"; Frame())
{
    // At most three parts, so the last keeps its spaces: "put axe 9 0" gives put, axe and "9 0",
    // which is split again for the cell.
    var word = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try { if (word.Length > 0) Run(word, Player.m_localPlayer); }
    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException) { Console.WriteLine(Help); }
}
Object.Destroy(plugin);

void Run(string[] word, Player me)
{
    switch (word[0])
    {
        case "put":
            var xy = word[2].Split(' ');
            me.GetInventory().m_inventory.Add(new ItemDrop.ItemData { m_name = word[1], m_gridPos = new Vector2i(int.Parse(xy[0]), int.Parse(xy[1])) });
            break;
        // Case is ignored, so "press alpha9" works; the key stays down only through the next
        // Frame, which clears it.
        case "press": ZInput.m_keysDown.Add(Enum.Parse<KeyCode>(word[1], true)); break;
        case "pad": ZInput.m_gamepadActive = word[1] == "on"; break;
        case "show": Show(me.GetInventory()); break;
        case "wait":
            // Runs a frame every 50 ms until the time is up, so "wait 1" runs about 20.
            for (var end = Time.unscaledTime + float.Parse(word[1]); Time.unscaledTime < end; Thread.Sleep(50)) Frame();
            break;
        case "save":
            var pkg = new ZPackage();
            me.Save(pkg);
            File.WriteAllBytes(save, pkg.GetArray());
            break;
        case "load":
            // A fresh player gets the 8 by 4 inventory from Awake before the saved items are read
            // into it.
            Spawn();
            Player.m_localPlayer.Load(new ZPackage(File.ReadAllBytes(save)));
            break;
        case "die": grave = me.CreateTombStone(); break;
        case "open":
            gui.m_currentContainer = grave.GetComponent<Container>();
            // Rebuilds the grave's inventory at the container's 8 columns and reads back its
            // stored items, as when the world loads it again.
            gui.m_currentContainer.Respawn();
            break;
        case "close": gui.m_currentContainer = null; break;
        case "host": Session(0); break;
        // Only a server session takes the peer in.
        case "join": ZNet.instance.RPC_PeerInfo(new ZRpc(), long.Parse(word[1])); break;
        case "client": Session(long.Parse(word[1])); break;
        // Goes to the handler registered under that name, with the text as its one argument; with
        // none registered, nothing happens.
        case "recv": ZRoutedRpc.instance.Deliver(long.Parse(word[1]), "NumberRow_Config", word[2]); break;
        default: throw new ArgumentException(word[0]);
    }
}

// A new session replaces the old one; the local player stays.
void Session(long server)
{
    // Destroying the old network object sends it OnDestroy; on the first call it is null and this
    // does nothing.
    Object.Destroy(session);
    // Set before the component is added, because ZNet's Awake reads it at once, and 0 makes a
    // server.
    ZNet.m_serverUid = server;
    session = new GameObject("_NetworkManager");
    session.AddComponent<ZNet>();
    // The existing player is spawned again into the new session; on the first call there is none.
    if (player) player.GetComponent<Player>().OnSpawned();
}

void Spawn()
{
    Object.Destroy(player);
    player = new GameObject("Player");
    player.AddComponent<Player>().OnSpawned();
    grid.m_inventory = Player.m_localPlayer.GetInventory();
}

void Frame()
{
    MonoBehaviour.UpdateAll();
    var me = Player.m_localPlayer;
    hotbar.UpdateIcons(me);
    grid.UpdateGui(me, null);
    if (gui.m_currentContainer) gui.UpdateContainer(me);
    // Cleared after every Update has run, so a pressed key counts for exactly one frame.
    ZInput.m_keysDown.Clear();
    foreach (var (target, method, args) in ZRoutedRpc.instance.m_outbox) Console.WriteLine("sent to " + target + ": " + method + " " + string.Join(" ", args));
    ZRoutedRpc.instance.m_outbox.Clear();
}

void Show(Inventory inventory)
{
    for (int y = 0; y < inventory.GetHeight(); y++)
        Console.WriteLine(string.Join(" ", Enumerable.Range(0, inventory.GetWidth()).Select(x => Name(inventory.GetItemAt(x, y)))));
    Console.WriteLine("hotbar: " + string.Join(" ", hotbar.m_elements.Select(e => Label(e.m_go))));
    Console.WriteLine("grid row 0: " + string.Join(" ", grid.m_elements.Take(inventory.GetWidth()).Select(Label)));
    Console.WriteLine("radial: " + string.Join(" ", inventory.GetHotbar(true).Select(Name)));
    Console.WriteLine("beside you: " + string.Join(" ", ItemDrop.s_instances.Select(d => Name(d.m_itemData))));
    if (gui.m_currentContainer) Console.WriteLine("chest panel: " + gui.m_container.sizeDelta.x + " wide, " + string.Join(" ", gui.m_currentContainer.m_inventory.m_inventory.Select(i => Name(i) + "@" + i.m_gridPos.x + "," + i.m_gridPos.y)));
}

static string Name(ItemDrop.ItemData item)
{
    return item == null ? "." : item.m_name + (item.m_equipped ? "*" : "");
}

static string Label(GameObject element)
{
    var text = element.transform.Find("binding").GetComponent<TMP_Text>().text;
    // Cells with no key show as _ so that every column stays visible.
    return text == "" ? "_" : text;
}
