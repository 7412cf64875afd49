/*
 * Keeps mod data in a separate file next to each game save. Chunks are registered per namespace in
 * one static table. SaveLifecycle adds a Harmony postfix to GameSave.SaveCurrentGame that writes
 * all namespaces after each successful save. ReadForSaveName parses the whole file but feeds only
 * one namespace's chunks. The file holds the namespace count, then for each namespace its name and
 * chunk count, then for each chunk its id, version, count, byte length and bytes. Chunks must be
 * registered before a save or load for their data to be written or read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace PelleRex.Framework.Save
{
    /// <summary>
    /// One block of mod data in the sidecar. Read gets the version the block was written with.
    /// </summary>
    public interface IModSaveChunk
    {
        string Id { get; }
        int Version { get; }
        int Count { get; }
        void Write(BinaryWriter writer);
        void Read(BinaryReader reader, int version);
        void Clear();
    }

    /// <summary>
    /// 旁车存档：每个命名空间登记的数据块写进游戏存档旁边的一个文件（块 id、版本、条数、数据）。
    /// </summary>
    public static class ModSave
    {
        public const string Extension = ".modsave";
        public static Action<string> LogInfo;
        public static Action<string> LogWarn;
        /// <summary>
        /// Chunks keep their registration order within a namespace. A chunk registered twice is
        /// written twice.
        /// </summary>
        private static readonly Dictionary<string, List<IModSaveChunk>> Chunks = new Dictionary<string, List<IModSaveChunk>>();

        public static void Register(string ns, IModSaveChunk chunk)
        {
            List<IModSaveChunk> list;
            if (!Chunks.TryGetValue(ns, out list)) { list = new List<IModSaveChunk>(); Chunks[ns] = list; }
            list.Add(chunk);
        }

        public static string SidecarPath(string saveName)
        {
            // The sidecar path is the game's save path with ".modsave" added.
            return GameSave.SavePath(saveName) + Extension;
        }

        /// <summary>
        /// Writes every registered chunk of every namespace.
        /// </summary>
        internal static void WriteForSaveName(string saveName)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(SidecarPath(saveName))))
            {
                writer.Write(Chunks.Count);
                foreach (KeyValuePair<string, List<IModSaveChunk>> entry in Chunks)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value.Count);
                    foreach (IModSaveChunk chunk in entry.Value)
                    {
                        // Each chunk writes into its own buffer, so its byte length can go before
                        // the data and a reader can skip chunks it does not know.
                        MemoryStream data = new MemoryStream();
                        using (BinaryWriter chunkWriter = new BinaryWriter(data)) chunk.Write(chunkWriter);
                        byte[] bytes = data.ToArray();
                        writer.Write(chunk.Id);
                        writer.Write(chunk.Version);
                        writer.Write(chunk.Count);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                        // Logging is optional, and a null delegate skips it.
                        LogInfo?.Invoke("[ModSave] 写入 " + entry.Key + "/" + chunk.Id + " v" + chunk.Version + "，" + chunk.Count + " 条");
                    }
                }
            }
        }

        /// <summary>
        /// Hands each chunk of the namespace its data and version. A missing sidecar, or a chunk the
        /// sidecar does not hold, is cleared instead.
        /// </summary>
        public static void ReadForSaveName(string saveName, string ns)
        {
            List<IModSaveChunk> list;
            // For an unregistered namespace nothing is read and no chunk is cleared.
            if (!Chunks.TryGetValue(ns, out list)) return;
            string path = SidecarPath(saveName);
            Dictionary<string, KeyValuePair<int, byte[]>> found = new Dictionary<string, KeyValuePair<int, byte[]>>();
            if (File.Exists(path))
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    int spaces = reader.ReadInt32();
                    for (int i = 0; i < spaces; i++)
                    {
                        string space = reader.ReadString();
                        int count = reader.ReadInt32();
                        for (int j = 0; j < count; j++)
                        {
                            string id = reader.ReadString();
                            int version = reader.ReadInt32();
                            // The stored count is only informational and is skipped on reading.
                            reader.ReadInt32();
                            // The length prefix lets other namespaces' chunks be read past without
                            // understanding their data.
                            byte[] bytes = reader.ReadBytes(reader.ReadInt32());
                            // If one id appears twice in the namespace, the later entry wins.
                            if (space == ns) found[id] = new KeyValuePair<int, byte[]>(version, bytes);
                        }
                    }
                }
            }
            else
            {
                LogInfo?.Invoke("[ModSave] 没有旁车：" + path);
            }

            foreach (IModSaveChunk chunk in list)
            {
                KeyValuePair<int, byte[]> data;
                if (!found.TryGetValue(chunk.Id, out data)) { chunk.Clear(); continue; }
                // The stored version goes with the bytes, so Read can decode data written with an
                // older layout.
                using (BinaryReader chunkReader = new BinaryReader(new MemoryStream(data.Value))) chunk.Read(chunkReader, data.Key);
            }
        }
    }

    /// <summary>
    /// Hooks the game's save so the sidecar is written after every successful save.
    /// </summary>
    public static class SaveLifecycle
    {
        public static bool Install()
        {
            var target = AccessTools.Method(typeof(GameSave), "SaveCurrentGame", new[] { typeof(string) });
            // Returns false and patches nothing when no SaveCurrentGame(string) overload exists.
            if (target == null) return false;
            // Harmony runs AfterSave after the original, fills __result with its return value, and
            // matches saveName to the original's parameter by name.
            new Harmony("PelleRex.Framework.Save").Patch(target, postfix: new HarmonyMethod(typeof(SaveLifecycle), nameof(AfterSave)));
            return true;
        }

        private static void AfterSave(string saveName, bool __result)
        {
            // A failed game save writes no sidecar, so an older sidecar is left as it was.
            if (!__result) return;
            // A failed sidecar write is logged; the game's own save stands.
            try { ModSave.WriteForSaveName(saveName); }
            catch (Exception e) { ModSave.LogWarn?.Invoke("[ModSave] 写旁车失败：" + e.Message); }
        }
    }
}
