/*
 * Serializable position as three floats, built from a Vector3 and read back as a new one through
 * V.
 */
using UnityEngine;

namespace PersistentMoons;

[System.Serializable]
public class Spot
{
    public float x, y, z;

    public Spot() { }

    public Spot(Vector3 v)
    {
        x = v.x;
        y = v.y;
        z = v.z;
    }

    public Vector3 V => new Vector3(x, y, z);
}
