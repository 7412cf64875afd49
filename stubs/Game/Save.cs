// Stand-in for the game (Assembly-CSharp): the save folder and the save/load of the running game, written from how src/ calls them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Saving writes a fixed header number and the game tick before GameData.Export, and loading checks
/// that header, frees the running data, calls GameMain.Prepare and imports into a new GameData
/// before restoring tick and time at 60 ticks a second. SaveIO writes struct arrays field by field,
/// taking public instance fields in metadata-token order, and reads them back into arrays 8 slots
/// longer than the stored count.
/// </summary>
public static class GameConfig
{
    // STARPORT_SAVE_DIR, else a folder under the temp path; made when first asked for.
    public static string gameSaveFolder
    {
        get
        {
            string folder = Environment.GetEnvironmentVariable("STARPORT_SAVE_DIR");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "starport-saves");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

public static class GameSave
{
    private const int Magic = 0x56415344;

    public static string SavePath(string saveName) => Path.Combine(GameConfig.gameSaveFolder, saveName + ".sav");

    // The tick, then the world data (seed, player, factories).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        GameData data = GameMain.data;
        if (data == null || string.IsNullOrEmpty(saveName)) return false;
        using (BinaryWriter w = new BinaryWriter(File.Create(SavePath(saveName))))
        {
            w.Write(Magic);
            w.Write(GameMain.gameTick);
            data.Export(w);
        }
        return true;
    }

    // Replaces the running game with the saved one (GameData.Import makes the galaxy again and reads the world back).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        string path = SavePath(saveName);
        if (string.IsNullOrEmpty(saveName) || !File.Exists(path)) return false;
        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
        {
            if (r.ReadInt32() != Magic) return false;
            long tick = r.ReadInt64();
            GameMain.isRunning = false;
            if (GameMain.data != null) GameMain.data.Free();
            GameMain.Prepare();
            GameData data = new GameData();
            GameMain.data = data;
            data.Import(r);
            GameMain.gameTick = tick;
            GameMain.gameTime = tick / 60.0;
            if (GameMain.instance == null) GameMain.instance = new GameMain();
            data.UpdateRelative();
            GameMain.isRunning = true;
        }
        return true;
    }
}

// Writes and reads arrays of plain structs field by field (numbers, flags, enums, vectors, nested structs).
public static class SaveIO
{
    private static FieldInfo[] Fields(Type t) =>
        t.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();

    public static void WriteArray<T>(BinaryWriter w, T[] array, int count)
    {
        w.Write(count);
        for (int i = 0; i < count; i++) WriteValue(w, array[i], typeof(T));
    }

    public static T[] ReadArray<T>(BinaryReader r, out int count)
    {
        count = r.ReadInt32();
        T[] array = new T[count + 8];
        for (int i = 0; i < count; i++) array[i] = (T)ReadValue(r, typeof(T));
        return array;
    }

    private static void WriteValue(BinaryWriter w, object v, Type t)
    {
        if (t.IsEnum) w.Write(Convert.ToInt32(v));
        else if (t == typeof(int)) w.Write((int)v);
        else if (t == typeof(short)) w.Write((short)v);
        else if (t == typeof(long)) w.Write((long)v);
        else if (t == typeof(float)) w.Write((float)v);
        else if (t == typeof(double)) w.Write((double)v);
        else if (t == typeof(bool)) w.Write((bool)v);
        else foreach (FieldInfo f in Fields(t)) WriteValue(w, f.GetValue(v), f.FieldType);
    }

    private static object ReadValue(BinaryReader r, Type t)
    {
        if (t.IsEnum) return Enum.ToObject(t, r.ReadInt32());
        if (t == typeof(int)) return r.ReadInt32();
        if (t == typeof(short)) return r.ReadInt16();
        if (t == typeof(long)) return r.ReadInt64();
        if (t == typeof(float)) return r.ReadSingle();
        if (t == typeof(double)) return r.ReadDouble();
        if (t == typeof(bool)) return r.ReadBoolean();
        object o = Activator.CreateInstance(t);
        foreach (FieldInfo f in Fields(t)) f.SetValue(o, ReadValue(r, f.FieldType));
        return o;
    }
}
