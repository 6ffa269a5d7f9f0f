// The eight items used as a player uses them, through the game's own use calls.
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Random = UnityEngine.Random;

public class ItemUseTests
{
    const ulong Steam = 76561198000000001;

    /// <summary>
    /// Writes the upgrade for the Steam id through UpgradeManager; each test sets only the upgrades
    /// its numbers depend on.
    /// </summary>
    static void Upgrade(PlayerUpgradeType type, float value) => UpgradeManager.Instance.SetUpgradeData(Steam, type, value);

    [Fact]
    public void CursedCoinAppliesTheGoldenChipForThreeUsesThenIsSpent()
    {
        var world = Play.Start();
        Upgrade(PlayerUpgradeType.GOLDEN, 2f);
        // With the stub's System.Random, seed 0 sends the coin's roll to the golden chip, and seed
        // 1 in the next test sends it to the curse.
        Random.InitState(0);
        var coin = Play.Hold(world, "Cursed Coin");

        Host.Use(world, coin);
        // The first use sets a 500 bet and takes the multiplier 2 straight from the GOLDEN
        // upgrade; the tooltip then counts down from three uses.
        Assert.Equal(500, (double)world.slots.bet);
        Assert.Equal(2f, world.slots.goldenChipMultiplier);
        Assert.Equal("<color=#00ffcc>2 Uses Left</color>", coin.TooltipMessage);
        Host.Use(world, coin);
        // Items are checked through Unity's equality, where a destroyed object equals null, so
        // "coin == null" means the item was spent.
        Assert.True(coin != null);
        Host.Use(world, coin);
        Assert.True(coin == null);
        // The chip changes the bet and multiplier but leaves the 1000 balance untouched.
        Assert.Equal(1000, (double)world.money.balance);
    }

    [Fact]
    public void CursedCoinCurseTakesOneAndAHalfMaxBetAndDestroysIt()
    {
        var world = Play.Start();
        Upgrade(PlayerUpgradeType.GOLDEN, 2f);
        Random.InitState(1);
        var coin = Play.Hold(world, "Cursed Coin");

        Host.Use(world, coin);

        // The 500 bet times multiplier 2 is 1000, and 1.5 times that is 1500, so the 1000 balance
        // ends at -500.
        Assert.Equal(1000 - 1.5 * 500 * 2, (double)world.money.balance);
        Assert.Equal(0f, world.slots.goldenChipMultiplier);
        Assert.True(coin == null);
    }

    [Fact]
    public void PillsRestoreAMissingPartOrRemoveOneButNeverALoneEyeWhileMouthOrBodyRemain()
    {
        var world = Play.Start();
        // The left eye is removed so the pills have a part to restore; seed 1 leads to restoring
        // it.
        OrganManager.Instance.ServerToggleOrgan(world.organs, OrganType.LeftEye, false);
        Random.InitState(1);
        var pills = Play.Hold(world, "Experimental Pills");
        Host.Use(world, pills);
        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));
        Assert.True(pills == null);

        OrganManager.Instance.ServerToggleOrgan(world.organs, OrganType.LeftEye, false);
        Random.InitState(0);
        Host.Use(world, Play.Hold(world, "Experimental Pills"));
        // Seed 0 leads to removing a part; with the left eye already gone, the only accepted
        // results drop the body or the mouth and keep the lone right eye.
        Assert.Contains(Host.Organs(world.organs), new[] { "RightEye, Body", "RightEye, Mouth" });
    }

    [Fact]
    public void PillsWithNothingMissingDoNothingAndStay()
    {
        var world = Play.Start();
        var pills = Play.Hold(world, "Experimental Pills");

        Host.Use(world, pills);

        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));
        Assert.True(pills != null);
    }

    [Fact]
    public void PillsAndTheRKeyUsedInHomeSceneAreConsumedWithNoEffect()
    {
        var world = Play.Start();
        OrganManager.Instance.ServerToggleOrgan(world.organs, OrganType.Body, false);
        // The scene switch comes before the items are held, so both are used in HomeScene, where
        // they must be spent without effect.
        SceneManager.LoadScene("HomeScene");
        var pills = Play.Hold(world, "Experimental Pills");
        Host.Use(world, pills);
        var key = Play.Hold(world, "R Key");
        Host.Use(world, key);

        Assert.True(pills == null && key == null);
        Assert.Equal("LeftEye, RightEye, Mouth", Host.Organs(world.organs));
        Assert.Equal(1000, (double)world.money.balance);
        Assert.Equal(50, world.money.ticketBalance);
        // An empty savedGame shows the R Key saved nothing.
        Assert.Equal("", SaveManager.Instance.savedGame);
    }

    [Fact]
    public void BlindLuckHeldForASecondTakesBothEyesForAMoneyBuff()
    {
        var world = Play.Start();
        Upgrade(PlayerUpgradeType.Quota, 2f);
        var blind = Play.Hold(world, "Blind Luck");

        Host.Use(world, blind);

        Assert.Equal("Body, Mouth", Host.Organs(world.organs));
        // A Money buff of 3 with Quota upgrade 2, against the 1 asserted when the item fails.
        Assert.Equal(3f, world.buff.GetValue(PlayerBuffType.Money));
        Assert.True(blind == null);
    }

    [Fact]
    public void BlindLuckReleasedEarlyOrWithoutBothEyesDoesNothing()
    {
        var world = Play.Start();
        var blind = Play.Hold(world, "Blind Luck");
        // Press, hold 0.6 s (30 frames of 0.02 s), release before the full second, then run 2 s
        // more to show nothing fires late.
        blind.OnUseItem(true);
        HostLoop.Run(0.6f);
        blind.OnUseItem(false);
        HostLoop.Run(2f);
        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));

        OrganManager.Instance.ServerToggleOrgan(world.organs, OrganType.RightEye, false);
        Host.Use(world, blind);

        // The private fail sound is read by reflection; with one eye left, using the item plays it
        // and takes nothing.
        Assert.NotEqual(0, ((SFXComponent)Play.Field(blind, "cantDrinkSfx")).timesPlayed);
        Assert.Equal("LeftEye, Body, Mouth", Host.Organs(world.organs));
        Assert.Equal(1f, world.buff.GetValue(PlayerBuffType.Money));
        Assert.True(blind != null);
    }

    [Fact]
    public void VoodooDollTakesAllOrgansOrPaysTheQuotaOnce()
    {
        var world = Play.Start();
        // Seed 0 leads the doll to take every organ; seed 4 below leads it to pay.
        Random.InitState(0);
        var doll = Play.Hold(world, "Voodoo Doll");
        Host.Use(world, doll);
        Assert.Equal("none", Host.Organs(world.organs));
        Assert.True(doll == null);

        Play.SetOrgans(world, true);
        Upgrade(PlayerUpgradeType.Quota, 2f);
        Random.InitState(4);
        doll = Play.Hold(world, "Voodoo Doll");
        // A second press 0.2 s later without a release must not pay twice.
        doll.OnUseItem(true);
        HostLoop.Run(0.2f);
        doll.OnUseItem(true);
        HostLoop.Run(2f);
        // 1000 start plus the 5000 quota times Quota upgrade 2 gives 11000.
        Assert.Equal(1000 + 5000 * 2, (double)world.money.balance);
        Assert.Equal("LeftEye, RightEye, Body, Mouth", Host.Organs(world.organs));
        Assert.True(doll == null);
    }

    [Fact]
    public void VoodooDollWithNoOrgansLeftDoesNothingAndStays()
    {
        var world = Play.Start();
        Play.SetOrgans(world, false);
        var doll = Play.Hold(world, "Voodoo Doll");

        Host.Use(world, doll);

        Assert.Equal(1000, (double)world.money.balance);
        Assert.True(doll != null);
    }

    [Fact]
    public void TaxFraudCutsTheQuotaByTheStakeholderShareAndRefreshesTheKeypads()
    {
        var world = Play.Start();
        Upgrade(PlayerUpgradeType.Stakeholder, 1.5f);
        Random.InitState(0);
        var tax = Play.Hold(world, "Tax Fraud");

        Host.Use(world, tax);

        // The quota drops from 5000 to 3500: a cut of 1000 scaled by Stakeholder 1.5; the keypads'
        // text must follow the new quota.
        Assert.Equal(3500, (double)world.game.currentQuota, 3);
        Assert.Equal("35 - 350", world.slots.GetComponent<Keypad>().minMaxBetText);
        Assert.Equal(1000, (double)world.money.balance);
        Assert.True(tax == null);

        // A quick click, press and release together, cuts the quota once.
        world = Play.Start();
        Play.Click(Play.Hold(world, "Tax Fraud"));
        Assert.Equal(4000, (double)world.game.currentQuota, 3);
    }

    [Fact]
    public void TaxFraudAuditTakesTheWholeBalance()
    {
        var world = Play.Start();
        Random.InitState(14);

        Host.Use(world, Play.Hold(world, "Tax Fraud"));

        // Seed 14 leads to the audit, which zeroes the balance and leaves the quota at 4000.
        Assert.Equal(0, (double)world.money.balance);
        Assert.Equal(4000, (double)world.game.currentQuota, 3);
    }

    [Fact]
    public void EnergyDrinkSpeedsTheFloorUpFor90SecondsThenPutsTheTimingsBack()
    {
        var world = Play.Start();
        var drink = Play.Hold(world, "Energy Drink");

        Host.Use(world, drink);

        Assert.True(drink == null);
        // Each timing is divided by three and the slot spin count tripled: 3 to 1, 20 to 60, 6 to
        // 2, 4 to 4/3.
        Assert.Equal(1f, (float)Play.Field(world.slots, "spinDuration"));
        Assert.Equal(60, (int)Play.Field(world.slots, "spinCount"));
        Assert.Equal(2f, (float)Play.Field(world.wheel, "spinDuration"));
        Assert.Equal(2f, (float)Play.Field(world.roulette, "spinDuration"));
        Assert.Equal(4f / 3f, (float)Play.Field(world.roulette, "ballDropDuration"), 4);
        // 90 s is 4500 frames; afterwards each game has its original timings back.
        HostLoop.Run(90f);
        Assert.Equal(3f, (float)Play.Field(world.slots, "spinDuration"));
        Assert.Equal(20, (int)Play.Field(world.slots, "spinCount"));
        Assert.Equal(6f, (float)Play.Field(world.wheel, "spinDuration"));
        Assert.Equal(4f, (float)Play.Field(world.roulette, "ballDropDuration"));
    }

    [Fact]
    public void ASecondEnergyDrinkReplacesTheBoostAndTheGamesStillGetTheirOwnTimingsBack()
    {
        var world = Play.Start();
        Host.Use(world, Play.Hold(world, "Energy Drink"));
        HostLoop.Run(30f);
        Host.Use(world, Play.Hold(world, "Energy Drink"));

        // At 100 s the boost still holds, though the first drink alone would have ended at 90 s,
        // so the timer restarted from the second drink.
        HostLoop.Run(70f);
        Assert.Equal(2f, (float)Play.Field(world.wheel, "spinDuration"));
        HostLoop.Run(25f);
        // At 125 s the originals return (6, 3, 4), not the boosted values in place when the second
        // drink was used.
        Assert.Equal(6f, (float)Play.Field(world.wheel, "spinDuration"));
        Assert.Equal(3f, (float)Play.Field(world.slots, "spinDuration"));
        Assert.Equal(4f, (float)Play.Field(world.roulette, "ballDropDuration"));
    }

    [Fact]
    public void PickingUpAnEnergyDrinkSkipsTheMicrophonesOwnPickup()
    {
        var world = Play.Start();
        var drink = Play.Hold(world, "Energy Drink");
        var microphone = new GameObject("Microphone").AddComponent<Microphone>();
        world.inventory.PickUp(microphone);

        // Picking up the microphone turns on only the microphone; the held drink's private flag
        // stays off.
        Assert.False((bool)Play.Field(drink, "_isOn"));
        Assert.True((bool)Play.Field(microphone, "_isOn"));
    }

    [Fact]
    public void DebtContractPaysAQuarterOfTheQuotaNowAndTakesHalfAgainMoreAtTheNextQuota()
    {
        var world = Play.Start();
        Upgrade(PlayerUpgradeType.Stakeholder, 1.2f);
        Play.SetOrgans(world, false);
        var contract = Play.Hold(world, "Debt Contract");

        Host.Use(world, contract);
        // A quarter of the 5000 quota times Stakeholder 1.2 is 1500; organs are all removed first,
        // and the contract still pays.
        Assert.Equal(1000 + 1500, (double)world.money.balance, 3);
        Assert.Equal("none", Host.Organs(world.organs));
        Assert.True(contract == null);

        world.game.ProgressNextQuota();
        // The next quota collects half again the payout, 1.5 × 1500 = 2250; a second quota takes
        // nothing more.
        Assert.Equal(2500 - 2250, (double)world.money.balance, 3);
        world.game.ProgressNextQuota();
        Assert.Equal(250, (double)world.money.balance, 3);

        // A quick click, press and release together, pays and books the debt once.
        world = Play.Start();
        Play.Click(Play.Hold(world, "Debt Contract"));
        Assert.Equal(1000 + 1250, (double)world.money.balance, 3);
        world.game.ProgressNextQuota();
        // Without the upgrade, the payout is 1250 and the debt 1.5 × 1250 = 1875.
        Assert.Equal(2250 - 1875, (double)world.money.balance, 3);
    }

    [Fact]
    public void RKeyTakesAFifthOfMoneyAndTicketsSavesANewSeedAndRestartsAtHome()
    {
        var world = Play.Start();
        var key = Play.Hold(world, "R Key");

        Host.Use(world, key);

        // A fifth is taken: 1000 becomes 800 and 50 tickets become 40, and the save records the
        // new nonzero seed with both balances.
        Assert.Equal(800, (double)world.money.balance, 3);
        Assert.Equal(40, world.money.ticketBalance);
        Assert.Equal($"seed {SeededRandomManager.Instance.seed}, money 800, tickets 40", SaveManager.Instance.savedGame);
        Assert.NotEqual(0, SeededRandomManager.Instance.seed);
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);

        // A quick click, press and release together, restarts once.
        world = Play.Start();
        Play.Click(Play.Hold(world, "R Key"));
        Assert.Equal(800, (double)world.money.balance, 3);
        Assert.Equal(40, world.money.ticketBalance);
    }
}
