using System.Collections.Generic;

namespace PersistentMoons;

/// <summary>
/// One remembered moon: the interior's generator inputs from its first day, and what the crew left there.
/// Public fields only, so it is stored with the save.
/// </summary>
[System.Serializable]
public class MoonRecord
{
    public int levelId;
    public string levelName;
    public string flowName;
    public int dunSeed;
    public float length;
    public int mapSeed;
    public int tiles;
    public int firstDay;
    public int visits;
    public string doors;
    public string bigDoors;
    public List<Spot> spentMines = new();
    public bool apparatusPulled;
    public List<ItemRecord> items = new();
    public List<RemainsRecord> remains = new();
}
