/*
 * Tests how items are saved at take-off and put back on the next landing. Day leaves items on the
 * moon, State.Find(0).items holds what was saved, and Game.Land rebuilds them with battery charge,
 * mesh variant, save data and value. The same landing rolls a reduced round of new scrap that is
 * kept off the saved spots.
 */
namespace Tests;

public class ItemsTests : World
{
    /// <summary>
    /// Finds the single item within 1 cm of p, since a squared distance under 1e-4 means under 0.01
    /// m.
    /// </summary>
    private static GrabbableObject At(Vector3 p) => All<GrabbableObject>().Single(g => (g.transform.position - p).sqrMagnitude < 1e-4f);
    /// <summary>
    /// Marks every item already present as in the ship room, so the saved list holds only items
    /// these tests drop afterwards.
    /// </summary>
    private static void Clear() { foreach (var g in All<GrabbableObject>()) g.isInShipRoom = true; }

    [Fact]
    public void ItemsComeBackAsLeftAndNewScrapIsCutAndKeptOffTheirSpots()
    {
        Day(0, 1, () =>
        {
            Clear();
            Game.Drop("Flashlight", new Vector3(22f, -200f, 3f)).insertedBattery = new Battery(false, 0.4f);
            var mug = Game.Drop("Mug", new Vector3(0.5f, -200f, -1f), 35);
            mug.GetComponent<MeshFilter>().sharedMesh = mug.itemProperties.meshVariants[2];
            mug.LoadItemSaveData(7);
            var falling = Game.Drop("Brass bell", new Vector3(30f, -197f, 0f), 50);
            // The bell is still falling, so it is expected back at its target floor spot and not
            // where it hangs.
            falling.reachedFloorTarget = falling.hasHitGround = false;
            falling.targetFloorPosition = new Vector3(30f, -200f, 0f);
        });
        var saved = State.Find(0).items;
        Game.Land(0, 2);

        // Restored items sit 0.05 above the spot where they were dropped.
        Assert.Equal(0.4f, At(new Vector3(22f, -199.95f, 3f)).insertedBattery.charge);
        var mug = At(new Vector3(0.5f, -199.95f, -1f));
        Assert.Equal(("Mug (striped)", 7, 35), (mug.GetComponent<MeshFilter>().sharedMesh.name, mug.GetItemDataToSave(), mug.scrapValue));
        Assert.Equal(50, At(new Vector3(30f, -199.95f, 0f)).scrapValue);

        var fresh = All<GrabbableObject>().Where(g => g is not LungProp && !g.isInShipRoom && g.transform.position.y == -200f).ToList();
        // Counts spawn points with no saved item within 1.5 m, because 2.25 is 1.5 squared.
        int free = All<RandomScrapSpawn>().Count(s => !saved.Any(i => (new Vector3(i.x, i.y, i.z) - s.transform.position).sqrMagnitude < 2.25f));
        // New scrap is a quarter of those free spawns, rounded; for example, 12 free spawns give 3
        // items.
        Assert.Equal((int)System.Math.Round(free * 0.25), fresh.Count);
        Assert.True(All<RandomScrapSpawn>().Length > free && fresh.Count > 0);
        Assert.DoesNotContain(fresh, g => saved.Any(i => (new Vector3(i.x, i.y, i.z) - g.transform.position).sqrMagnitude < 2.25f));
        // The level's total is the new scrap plus every saved value except the flashlight's.
        Assert.Equal(fresh.Sum(g => g.scrapValue) + saved.Where(i => i.name != "Flashlight").Sum(i => i.value), RoundManager.Instance.totalScrapValueInLevel);
    }

    [Fact]
    public void OnlyWhatLiesOnTheMoonIsSavedAtMost400ScrapAndValueFirst()
    {
        Day(0, 1, () =>
        {
            Clear();
            var p = new Vector3(3f, -200f, 3f);
            Game.Drop("Mug", p, 1).isHeld = true;
            Game.Drop("Mug", p, 1).isInElevator = true;
            Game.Drop("Mug", p, 1).deactivated = true;
            Game.Drop("Mug", new Vector3(0f, -2000f, 0f), 1);
            Game.Drop("Mug", p, 1).transform.SetParent(new GameObject("Cruiser").AddComponent<VehicleController>().transform, true);
            Game.Kill(0, p, 0f);
            // Drops 405 items at p: an even i gives a Flashlight and an odd i a Large axle, each
            // with value i.
            for (int i = 0; i < 405; i++) Game.Drop(i % 2 == 0 ? "Flashlight" : "Large axle", p, i);
        }, playersDead: 1);
        var items = State.Find(0).items;
        Assert.Equal(400, items.Count);
        // The held, in-elevator, deactivated, far-below and vehicle-parented mugs, the body and
        // the apparatus are all left out.
        Assert.DoesNotContain(items, i => i.name == "Mug" || i.name == "Body" || i.name == "Apparatus");
        // The 202 axles (odd i up to 403) come first, from value 403 down to 1, even though
        // flashlights carry values up to 404; the remaining 198 slots go to flashlights.
        Assert.Equal(Enumerable.Range(0, 202).Select(i => 403 - 2 * i), items.Take(202).Select(i => i.value));
        Assert.All(items.Skip(202), i => Assert.Equal("Flashlight", i.name));
    }

    [Fact]
    public void ItemWithNoFloorGoesToTheNearestFloorThenTheMainEntrance()
    {
        Day(0, 1, () =>
        {
            Clear();
            Game.Drop("Large axle", new Vector3(3f, -200f, 3f), 40);
            Game.Drop("Brass bell", new Vector3(5f, -200f, 5f), 50);
        });
        var items = State.Find(0).items;
        // Raises the first saved item 10 m and moves the second far off the map, so that each
        // fallback is used.
        items[0].y = -190f;
        items[1].x = 5000f;
        Game.Land(0, 2);
        Assert.Equal(40, At(new Vector3(3f, -199.75f, 3f)).scrapValue);
        // The axle settles on the floor below at -199.75, and the bell is placed at the main
        // entrance point.
        Assert.Equal(50, At(new Vector3(-7f, -199.95f, 0f)).scrapValue);
    }
}
