// Stand-in for the game (Assembly-CSharp): the player, the mecha and item storage, written from how src/ calls them.
using System;
using System.IO;
using UnityEngine;

public enum EMovementState { Walk, Drift, Fly, Sail }

public class Player
{
    public GameObject gameObject;
    public PlayerController controller;
    public Mecha mecha;
    public StorageComponent package;
    public VectorLF3 uPosition, uVelocity;
    public Quaternion uRotation = Quaternion.identity;
    public int planetId;
    public EMovementState movementState;
    public float warpState;
    public bool warpCommand;
    public bool isAlive = true;

    public Transform transform => gameObject.transform;
    public bool sailing => movementState == EMovementState.Sail;
    public bool warping => warpState > 0f;

    public static Player Create(GameData data)
    {
        Player player = new Player { gameObject = new GameObject("Player") };
        player.mecha = new Mecha(player);
        // The package here always gets a fixed 80 slots, while in the game its size grows with
        // upgrades.
        player.package = new StorageComponent(80);
        player.controller = player.gameObject.AddComponent<PlayerController>();
        player.controller.player = player;
        return player;
    }

    public void Free()
    {
        if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
    }

    public void Export(BinaryWriter w)
    {
        SaveIO.WriteArray(w, new[] { uPosition, uVelocity }, 2);
        SaveIO.WriteArray(w, new[] { uRotation }, 1);
        w.Write(planetId);
        w.Write((int)movementState);
        w.Write(warpState);
        SaveIO.WriteArray(w, package.grids, package.size);
        SaveIO.WriteArray(w, mecha.warpStorage.grids, mecha.warpStorage.size);
    }

    public void Import(BinaryReader r)
    {
        VectorLF3[] motion = SaveIO.ReadArray<VectorLF3>(r, out _);
        uPosition = motion[0];
        uVelocity = motion[1];
        uRotation = SaveIO.ReadArray<Quaternion>(r, out _)[0];
        planetId = r.ReadInt32();
        movementState = (EMovementState)r.ReadInt32();
        warpState = r.ReadSingle();
        package.grids = SaveIO.ReadArray<StorageComponent.Grid>(r, out package.size);
        mecha.warpStorage.grids = SaveIO.ReadArray<StorageComponent.Grid>(r, out mecha.warpStorage.size);
    }
}

public class Mecha
{
    public StorageComponent warpStorage = new StorageComponent(1);
    public float maxWarpSpeed = 1000000f;
    /// <summary>
    /// These speeds are fixed values in this stub, while in the game upgrades raise the mecha's
    /// walking and sailing speeds.
    /// </summary>
    public float walkSpeed = 8f, maxSailSpeed = 2000f;

    public Mecha(Player player) { }
}

// Slots of up to an item's stack size each.
public class StorageComponent
{
    public struct Grid { public int itemId, count, inc; }

    public Grid[] grids;
    public int size;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new Grid[size];
    }

    private static int StackOf(int itemId)
    {
        ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
        return item != null ? item.StackSize : 1000;
    }

    public int GetItemCount(int itemId)
    {
        int count = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) count += grids[i].count;
        return count;
    }

    // Fills slots holding the item first, then empty ones; returns how many went in.
    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        int stack = StackOf(itemId), added = 0;
        for (int pass = 0; pass < 2 && added < count; pass++)
            for (int i = 0; i < size && added < count; i++)
            {
                if (pass == 0 ? grids[i].itemId != itemId : grids[i].itemId != 0) continue;
                int n = Math.Min(stack - grids[i].count, count - added);
                if (n <= 0) continue;
                int share = count > 0 ? (int)((long)inc * n / count) : 0;
                grids[i].itemId = itemId;
                grids[i].count += n;
                grids[i].inc += share;
                added += n;
            }
        remainInc = count > 0 ? inc - (int)((long)inc * added / count) : inc;
        return added;
    }

    // Takes up to count from the last slots first; returns how many came out.
    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0;
        inc = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId) continue;
            int n = Math.Min(grids[i].count, count - taken);
            int share = grids[i].count > 0 ? (int)((long)grids[i].inc * n / grids[i].count) : 0;
            grids[i].count -= n;
            grids[i].inc -= share;
            inc += share;
            taken += n;
            if (grids[i].count == 0) grids[i] = default;
        }
        return taken;
    }
}
