// How the custom items present themselves once the game has done its own part, and how they land when thrown.
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class PresentationTests
{
    /// <summary>
    /// Formats each action as name, key and hold flag, comma-joined in list order, so a single
    /// string compares the whole action list; for example "Poke Left Click True".
    /// </summary>
    static string Actions(Item item) => string.Join(", ", item.itemActions.Select(a => $"{a.actionName} {a.key} {a.isHold}"));

    [Fact]
    public void OnWakeCustomItemsTakeTheirOwnLabelsWhileOrdinaryItemsKeepTheGames()
    {
        // Spawning items by name depends on the plug-in having registered them, which Start
        // ensures.
        Play.Start();

        // These values are read straight after spawning, before any game time runs, so they are
        // the labels the items take when they wake.
        Assert.Equal("Restart", Host.Spawn("R Key").itemActions[0].actionName);
        Assert.Equal("Drink", Host.Spawn("Energy Drink").itemActions[0].actionName);
        var blind = Host.Spawn("Blind Luck");
        Assert.Equal("Only works if you have both eyes", blind.TooltipMessage);
        // Blind Luck's first action gets its own name, while the Throw action keeps the base name;
        // neither action is a hold.
        Assert.Equal("Scoop your eyes Left Click False, Throw Q False", Actions(blind));
        Assert.Equal("<color=#00ffcc>3 Uses</color>", Host.Spawn("Cursed Coin").TooltipMessage);
        var pills = Host.Spawn("Experimental Pills");
        Assert.Equal(("Only works if you are missing body parts", "Take a pill"), (pills.TooltipMessage, pills.itemActions[0].actionName));
        var tax = Host.Spawn("Tax Fraud");
        Assert.Equal(("Lose all cash when audited", "Falsify Taxes"), (tax.TooltipMessage, tax.itemActions[0].actionName));
        var contract = Host.Spawn("Debt Contract");
        Assert.Equal(("Interest is 50%", "Sign"), (contract.TooltipMessage, contract.itemActions[0].actionName));
        var doll = Host.Spawn("Voodoo Doll");
        Assert.Equal("Only works if you have body parts to lose", doll.TooltipMessage);
        // Unlike the plain Coordinator below, both of the Voodoo Doll's actions are holds.
        Assert.Equal("Poke Left Click True, Throw Q True", Actions(doll));

        // Plain game items are added directly rather than spawned through the registry, and they
        // must keep the game's own text, so the custom labels stay confined to custom items.
        var coordinator = new GameObject("Coordinator").AddComponent<Coordinator>();
        Assert.Equal(("Points out a game", "Point Left Click False, Mark Right Click False, Throw Q False"), (coordinator.TooltipMessage, Actions(coordinator)));
        var drink = new GameObject("Drink").AddComponent<Drink>();
        Assert.Equal(("Hold to drink", "Drink Left Click False, Throw Q False"), (drink.TooltipMessage, Actions(drink)));
    }

    [Fact]
    public void AfterTheGamesLocalizationCustomItemsShowTheirOwnNameAndTooltip()
    {
        Play.Start();
        var coin = Host.Spawn("Cursed Coin");
        var drink = Host.Spawn("Energy Drink");
        var coordinator = new GameObject("Coordinator").AddComponent<Coordinator>();

        // A tenth of a second of game time lets the game's localization step run; the asserts
        // check that custom names and tooltips survive it.
        HostLoop.Run(0.1f);

        Assert.Equal(("Cursed Coin", "<color=#00ffcc>3 Uses</color>"), (coin.InteractableName, coin.TooltipMessage));
        Assert.Equal(("Energy Drink", "Talk to the whole casino"), (drink.InteractableName, drink.TooltipMessage));
        Assert.Equal(("Coordinator", "Points out a game"), (coordinator.InteractableName, coordinator.TooltipMessage));
    }

    [Fact]
    public void TheDescriptionOfACustomItemEndsAsItsOwn()
    {
        Play.Start();
        var manager = new GameObject("Descriptions").AddComponent<ItemDescriptionDisplayManager>();
        var canvas = new GameObject("Canvas");
        var text = canvas.AddComponent<TextMeshProUGUI>();
        var coordinator = new GameObject("Coordinator").AddComponent<Coordinator>();

        // The description routine is a coroutine, so the text is read only after the host loop has
        // run it.
        manager.StartCoroutine(manager.UpdateDescriptionTextRoutine(canvas, Host.Spawn("Tax Fraud")));
        HostLoop.Run(0.1f);
        // The custom item gets its own description, while the plain Coordinator below gets the
        // default form of name, newline, tooltip.
        Assert.Equal("<color=#23e82e>Decrease</color> quota by 20%\n<color=#BC0508>5%</color> chance to get audited", text.text);

        manager.StartCoroutine(manager.UpdateDescriptionTextRoutine(canvas, coordinator));
        HostLoop.Run(0.1f);
        Assert.Equal("Coordinator\nPoints out a game", text.text);
    }

    [Fact]
    public void ItemsTheElevatorHandsOutGetTheCustomSettingsAfterEachStep()
    {
        Play.Start();
        // The ordinary prefab is deactivated before its component is added, so Awake runs only on
        // the clones the elevator hands out, not on the template.
        var elevator = new GameObject("Elevator Guy").AddComponent<ElevatorGuy>();
        var ordinary = new GameObject("Golden Chip");
        ordinary.SetActive(false);
        ordinary.AddComponent<GoldenChip>();
        elevator.itemPrefabs.Add(Play.Prefab("Cursed Coin"));
        elevator.itemPrefabs.Add(ordinary);

        elevator.StartCoroutine(elevator.ItemInitializeRoutine());
        // Two seconds of game time let the routine finish its steps before the spawned list is
        // read.
        HostLoop.Run(2f);

        var handedOut = ItemManager.Instance.spawnedItemInstances.Cast<Item>().ToList();
        // The coin handed out by the elevator shows "3 Uses" without the color tags a directly
        // spawned coin has, while the Golden Chip keeps the game's tooltip.
        Assert.Equal("3 Uses", handedOut.Single(i => i.name == "Cursed Coin(Clone)").TooltipMessage);
        Assert.Equal("Boosts the next bet of a game", handedOut.Single(i => i.name == "Golden Chip(Clone)").TooltipMessage);
    }

    [Fact]
    public void AThrownVoodooDollOrBlindLuckStaysWholeWhileOtherCoordinatorsAndDrinksBreak()
    {
        Play.Start();
        // The casts show that Voodoo Doll is a Coordinator and Blind Luck a Drink, so the
        // comparison sets the custom subclasses against their own base types.
        var doll = (Coordinator)Host.Spawn("Voodoo Doll");
        var blind = (Drink)Host.Spawn("Blind Luck");
        var coordinator = new GameObject("Coordinator").AddComponent<Coordinator>();
        var drink = new GameObject("Drink").AddComponent<Drink>();

        doll.ServerThrow();
        blind.ServerThrow();
        coordinator.ServerThrow();
        drink.ServerThrow();

        // _isBreakable is private, so it is read by reflection through Play.Field.
        Assert.False((bool)Play.Field(doll, "_isBreakable"));
        Assert.False((bool)Play.Field(blind, "_isBreakable"));
        Assert.True((bool)Play.Field(coordinator, "_isBreakable"));
        Assert.True((bool)Play.Field(drink, "_isBreakable"));
    }
}
