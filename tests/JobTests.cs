/*
 * One test for each job of the add-on, through the plug-in as the loader starts it, then the rules
 * the jobs rest on.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlraRen;
using HarmonyLib;
using NumberRow;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test derives from Host, so Dispose tears down the plug-in, the session and the static game
/// state afterwards; tests that never call Start leave plugin null, and Dispose then returns at
/// once.
/// </summary>
public class JobTests : Host
{
    /// <summary>
    /// Gets the Harmony patch record for ZNet.Awake, which is null when nothing patches it; the
    /// load and unload tests look for Plugin.Guid among its Owners.
    /// </summary>
    static Patches ZNetAwake() { return Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "Awake")); }

    /// <summary>
    /// A slot's key label is the text component on its child named "binding".
    /// </summary>
    static string Label(GameObject go) { return go.transform.Find("binding").GetComponent<TMP_Text>().text; }

    [Fact]
    public void LoadWritesSettingsPatchesAndLogs()
    {
        // An empty settings file means the file written back holds the defaults: 12 columns, with
        // slot twelve bound to Equals.
        Start();
        var cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("Columns = 12", cfg);
        Assert.Contains("Slot12 = Equals", cfg);
        Assert.Contains(Plugin.Guid, ZNetAwake().Owners);
        Assert.Contains("inventory 12 columns", log.ToString());
    }

    [Fact]
    public void PlayerGetsConfiguredWidthOnlyWhenOn()
    {
        Start("[General]\nColumns = 10");
        Assert.Equal(10, me.GetInventory().GetWidth());
        // The player that already spawned is left alone; only a newly spawned player is expected
        // at the base width of 8.
        Edit("[General]\nEnabled = false");
        Assert.Equal(8, Spawn().GetInventory().GetWidth());
    }

    [Fact]
    public void KeysUseCellsNineToTwelve()
    {
        // Column index 9 is the tenth column, so Alpha0, the tenth key in the row, equips the item
        // there.
        Start();
        var item = Put(9, 0);
        Frame(KeyCode.Alpha0);
        Assert.True(item.m_equipped);
    }

    [Fact]
    public void LabelsShowKeysAndBlankForGamepad()
    {
        Start();
        var bar = new HotkeyBar();
        var grid = new InventoryGrid { m_inventory = me.GetInventory() };
        bar.UpdateIcons(me);
        grid.UpdateGui(me, null);
        // Skip(7) starts at the eighth slot, so the five labels are those of slots 8 to 12; on the
        // grid, Take(5) keeps the check to the first row.
        Assert.Equal("8 9 0 - =", string.Join(" ", bar.m_elements.Skip(7).Select(e => Label(e.m_go))));
        Assert.Equal("8 9 0 - =", string.Join(" ", grid.m_elements.Skip(7).Take(5).Select(Label)));
        ZInput.m_gamepadActive = true;
        bar.UpdateIcons(me);
        Assert.Equal("", Label(bar.m_elements[11].m_go));
    }

    [Fact]
    public void RadialListReachesTheWidth()
    {
        Start();
        var item = Put(11, 0);
        Assert.Same(item, me.GetInventory().GetHotbar(true)[11]);
        // A standalone 12-wide inventory is still expected to give 8 entries, while the player's
        // inventory reaches index 11.
        Assert.Equal(8, new Inventory(12, 4).GetHotbar(true).Count);
    }

    [Fact]
    public void WidthFollowsSettingAndMovesLostColumns()
    {
        Start();
        var item = Put(11, 0);
        Edit("[General]\nColumns = 10");
        // At 10 columns, column 11 is gone; the item moves to (0,0), the first free cell.
        Assert.Equal(new Vector2i(0, 0), item.m_gridPos);
        var other = Put(9, 3);
        Edit("[General]\nEnabled = false");
        Assert.Equal(8, me.GetInventory().GetWidth());
        // The item from (9,3) lands at (1,0) because the earlier item already holds (0,0).
        Assert.Equal(new Vector2i(1, 0), other.m_gridPos);
    }

    [Fact]
    public void EditedFileIsReloadedAndSentToPeers()
    {
        Start();
        File.WriteAllText(plugin.Config.ConfigFilePath, "[General]\nColumns = 9");
        // The file is written without calling Reload, so frames run every 20 ms for up to 3000 ms
        // until the width turns 9 by itself; the new values then go out as "1|9" to target 0.
        for (var clock = Stopwatch.StartNew(); me.GetInventory().GetWidth() != 9 && clock.ElapsedMilliseconds < 3000; System.Threading.Thread.Sleep(20)) Frame();
        Assert.Equal((0L, "NumberRow_Config", "1|9"), Sent());
    }

    [Fact]
    public void SaveParksWideColumnsAndLoadPutsThemBack()
    {
        Start();
        var item = Put(10, 1);
        var pkg = new ZPackage();
        me.Save(pkg);
        // The live item stays at column 10 after saving; only the package holds the parked
        // position.
        Assert.Equal(10, item.m_gridPos.x);
        var plain = new Inventory(8, 4);
        plain.Load(new ZPackage(pkg.GetArray()));
        // An 8-wide inventory reading the same package finds the item at column 0.
        Assert.Equal(0, plain.m_inventory[0].m_gridPos.x);
        Spawn().Load(new ZPackage(pkg.GetArray()));
        Assert.Equal(new Vector2i(10, 1), me.GetInventory().m_inventory[0].m_gridPos);
        Assert.Contains("1 item(s) of columns 9-12 back in their cells.", log.ToString());
        // At 9 columns, column 10 no longer exists, so the load leaves the item parked at (0,0).
        Edit("[General]\nColumns = 9");
        Spawn().Load(new ZPackage(pkg.GetArray()));
        Assert.Equal(new Vector2i(0, 0), me.GetInventory().m_inventory[0].m_gridPos);
    }

    [Fact]
    public void GraveKeepsTheWidthOfItsItems()
    {
        Start();
        Put(10, 2);
        var grave = me.CreateTombStone().GetComponent<Container>();
        // Width 11 is one more than the item's column index of 10, and it holds after Respawn.
        Assert.Equal(11, grave.m_inventory.GetWidth());
        grave.Respawn();
        Assert.Equal(11, grave.m_inventory.GetWidth());
        Assert.Equal(10, grave.m_inventory.m_inventory[0].m_gridPos.x);
    }

    [Fact]
    public void ChestPanelFitsWideContainersUntilItFails()
    {
        Start();
        var gui = new InventoryGui { m_currentContainer = me.CreateTombStone().GetComponent<Container>() };
        var inventory = gui.m_currentContainer.m_inventory;
        inventory.m_width = 11;
        gui.UpdateContainer(me);
        // 11 columns give 780 and 8 give 570, so the three extra columns add 210, or 70 each.
        Assert.Equal(780f, gui.m_container.sizeDelta.x);
        inventory.m_width = 8;
        gui.UpdateContainer(me);
        Assert.Equal(570f, gui.m_container.sizeDelta.x);
        // With no panel, fitting fails and is logged; after that, a new panel at 11 columns stays
        // at 0, so the panel is no longer fitted.
        gui.m_container = null;
        gui.UpdateContainer(me);
        Assert.Contains("Chest window not fitted", log.ToString());
        gui.m_container = new RectTransform();
        inventory.m_width = 11;
        gui.UpdateContainer(me);
        Assert.Equal(0f, gui.m_container.sizeDelta.x);
    }

    [Fact]
    public void HostSendsItsValuesAndClientUsesThemForItsSession()
    {
        Start();
        ZNet.instance.RPC_PeerInfo(new ZRpc(), 42);
        Assert.Equal((42L, "NumberRow_Config", "1|12"), Sent());
        // Session(7) makes peer 7 the server and spawns the player again, which sends one ask with
        // empty text.
        Session(7);
        Assert.Equal((7L, "NumberRow_Ask", ""), Sent());
        ZRoutedRpc.instance.Deliver(7, "NumberRow_Config", "1|9");
        Frame();
        Assert.Equal(9, me.GetInventory().GetWidth());
        // A new session with server 8 drops the values received from 7, and the width goes back to
        // the local 12.
        Session(8);
        Frame();
        Assert.Equal(12, me.GetInventory().GetWidth());
    }

    [Fact]
    public void UnloadRemovesThePatches()
    {
        Start();
        Object.Destroy(plugin.gameObject);
        // A missing patch record also passes, through ?. and == true.
        Assert.False(ZNetAwake()?.Owners.Contains(Plugin.Guid) == true);
    }

    [Fact]
    public void HostTextsAreClampedOrRejected()
    {
        // 15 is clamped down to 12 and 3 up to 8; the flag is written as 1 or 0.
        Assert.Equal("1|12", HostSync.Write(true, 15));
        Assert.Equal("0|8", HostSync.Write(false, 3));
        Assert.True(HostSync.Read("0|10", out bool on, out int columns) && !on && columns == 10);
        // Rejected in turn: more than 12 columns, a flag other than 0 or 1, a column count that is
        // not a number, no separator, and null.
        foreach (var text in new[] { "1|13", "2|10", "1|x", "1", null })
            Assert.False(HostSync.Read(text, out on, out columns));
    }

    [Fact]
    public void ClientAsksOnceIgnoresOtherPeersAndLogsWhatItCannotRead()
    {
        Start();
        Session(7);
        me.OnSpawned();
        // Spawning again in the same session adds no second ask.
        Assert.Single(ZRoutedRpc.instance.m_outbox);
        // Values from peer 5 are ignored because the server is 7, and 7's "1|13" is out of range,
        // so the width stays 12.
        ZRoutedRpc.instance.Deliver(5, "NumberRow_Config", "1|9");
        ZRoutedRpc.instance.Deliver(7, "NumberRow_Config", "1|13");
        Frame();
        Assert.Equal(12, me.GetInventory().GetWidth());
        Assert.Contains("not understood: 1|13", log.ToString());
    }

    [Fact]
    public void GraveWidthCoversItsItemsUpToTwelve()
    {
        // The result never falls below the width passed in, and column 14 raises 8 only as far as
        // the cap of 12.
        Assert.Equal(10, Wide.Graves.Width(10, new() { new ItemDrop.ItemData { m_gridPos = new Vector2i(3, 0) } }));
        Assert.Equal(12, Wide.Graves.Width(8, new() { new ItemDrop.ItemData { m_gridPos = new Vector2i(14, 0) } }));
    }

    [Fact]
    public void FullColumnsKeepWideItemsInPlaceOnSaveAndDropThemWhenLost()
    {
        Start();
        // This fills all 32 cells of the 8-by-4 area, so no narrow cell is left to park the wide
        // item.
        for (int cell = 0; cell < 32; cell++) Put(cell % 8, cell / 8);
        var wide = Put(9, 0);
        var pkg = new ZPackage();
        me.Save(pkg);
        var saved = new Inventory(12, 4);
        saved.Load(new ZPackage(pkg.GetArray()));
        Assert.Empty(saved.GetItemAt(9, 0).m_customData);
        Edit("[General]\nColumns = 8");
        // At 8 columns the wide item has nowhere to go and becomes the only dropped item in the
        // world.
        Assert.Same(wide, ItemDrop.s_instances.Single().m_itemData);
    }

    [Fact]
    public void KeysBeyondTheWidthOrWithoutInputDoNothing()
    {
        // At 9 columns, Alpha0 names a tenth column that does not exist; with the menu open,
        // Alpha9 is ignored as well.
        Start("[General]\nColumns = 9");
        var ten = Put(9, 0);
        Frame(KeyCode.Alpha0);
        Player.m_menuOpen = true;
        var nine = Put(8, 0);
        Frame(KeyCode.Alpha9);
        Assert.False(ten.m_equipped || nine.m_equipped);
    }
}
