/*
 * Tests bodies left on a moon. It checks the record kept at take-off, and the prop rebuilt on the
 * next landing with its scan text, pose and suit. It also checks the refund paid when the prop
 * reaches the ship.
 */
namespace Tests;

public class RemainsTests : World
{
    [Fact]
    public void BodyLeftBehindComesBackPosedAndIsPaidWhenCarriedToTheShip()
    {
        Vector3 head = default;
        // Game.Kill returns the body, and bodyParts[1] is the part later matched by the name head.
        Day(0, 1, () => head = Game.Kill(0, new Vector3(12f, 0f, 10f), 30f).bodyParts[1].position, playersDead: 1);
        var rec = State.Find(0).remains.Single();
        Assert.Equal(("Host", 1, 120), (rec.player, rec.suit, rec.refund));

        Game.Land(0, 2);
        var prop = All<RemainsProp>().Single();
        var scan = prop.GetComponentInChildren<ScanNodeProperties>(true);
        Assert.Equal(("Remains of Host", "Bring to ship: +$120"), (scan.headerText, scan.subText));
        var posed = prop.GetComponentsInChildren<Transform>(true).Single(t => t.name == "head").position;
        // The rebuilt head sits 0.05 above where it fell.
        Assert.True((posed - head - new Vector3(0f, 0.05f, 0f)).sqrMagnitude < 1e-6f);
        Assert.Equal("Green suit", prop.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.name);

        // Counts the prop as carried to the ship, so take-off pays the refund and logs it.
        prop.isInShipRoom = true;
        Game.TakeOff();
        Assert.Equal(920, Object.FindObjectOfType<Terminal>().groupCredits);
        Assert.Contains("[Tip] Remains recovered: Host +$120", Log.ToString());
    }

    [Fact]
    public void RefundIsWhatEachDeathCostBeyondTheInsuredRate()
    {
        Day(0, 1, () => { Game.Kill(0, new Vector3(5f, 0f, 5f), 0f); Game.Kill(1, new Vector3(9f, 0f, 5f), 0f); }, playersDead: 2);
        Assert.Equal(new[] { 120, 120 }, State.Find(0).remains.Select(r => r.refund));

        // With credits lowered to 100, the refunds drop to 12, 12 and 0 for the three deaths.
        Object.FindObjectOfType<Terminal>().groupCredits = 100;
        Day(1, 3, () => { for (int i = 0; i < 3; i++) Game.Kill(i % 2, new Vector3(4f * i, 0f, 5f), 0f); }, playersDead: 3);
        Assert.Equal(new[] { 12, 12, 0 }, State.Find(1).remains.Select(r => r.refund));
    }
}
