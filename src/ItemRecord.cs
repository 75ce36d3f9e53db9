/*
 * Serializable record of one item: id, name, position and y rotation, value, optional data,
 * battery charge and flags.
 */
namespace PersistentMoons;

[System.Serializable]
public class ItemRecord
{
    public int  id;
    public string name;
    public float x, y, z, ry;
    public int  value;
    public bool hasData;
    public int  data;
    public bool inside;
    public bool battery;
    public float charge;
    public bool empty;
    public int  mesh = -1, mat = -1;
}
