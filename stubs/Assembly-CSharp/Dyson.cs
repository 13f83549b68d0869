// Stand-in for the game's Dyson sphere and swarm (Assembly-CSharp): orbits that take solar sails,
// and nodes that take rockets until their order is filled. No simulation of flight.
using System.Collections.Generic;
using UnityEngine;

public struct SailOrbit
{
    public int id;
    public bool enabled;
    public float radius;
    public Vector3 up;
}

public struct SailBullet
{
    public int orbitId;
    public float maxt;
    public Vector3 lBegin, uEndVel;
    public VectorLF3 uBegin, uEnd;
}

public struct DysonRocket
{
    public int planetId, nodeId;
    public VectorLF3 uPos;
    public Quaternion uRot;
    public float uSpeed;
    public Vector3 launch, uVel;
}

public class DysonNode
{
    public int id, spMax, spOrdered;
}

public class DysonSwarm
{
    public DysonSphere dysonSphere;
    public SailOrbit[] orbits = new SailOrbit[20];
    public int orbitCursor = 1;
    public List<SailBullet> bullets = new List<SailBullet>();

    public int NewOrbit(float radius, Vector3 up)
    {
        int id = orbitCursor++;
        orbits[id] = new SailOrbit { id = id, enabled = true, radius = radius, up = up };
        return id;
    }

    /// <summary>Launches a sail toward the orbit; returns the bullet's id.</summary>
    public int AddBullet(SailBullet bullet, int orbitId)
    {
        bullet.orbitId = orbitId;
        bullets.Add(bullet);
        return bullets.Count;
    }
}

public class DysonSphere
{
    public StarData starData;
    public double gravity = 1.5e10;
    public DysonSwarm swarm;
    public List<DysonNode> nodes = new List<DysonNode>();
    public List<DysonRocket> rockets = new List<DysonRocket>();

    public DysonSphere() { swarm = new DysonSwarm { dysonSphere = this }; }

    private List<DysonNode> Accepting() => nodes.FindAll(n => n.spOrdered < n.spMax);

    public int GetAutoNodeCount() => Accepting().Count;

    /// <summary>The accepting node at cursor (wrapping), or null when none accepts a rocket.</summary>
    public DysonNode GetAutoDysonNode(int cursor)
    {
        var open = Accepting();
        return open.Count == 0 ? null : open[cursor % open.Count];
    }

    public int AddDysonRocket(DysonRocket rocket, DysonNode node)
    {
        rocket.nodeId = node.id;
        node.spOrdered++;
        rockets.Add(rocket);
        return rockets.Count;
    }
}
