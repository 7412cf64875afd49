/*
 * Saves station state in a mod save chunk and rebuilds stations while a save loads. Write emits
 * live stations followed by retired planets. Read parses both into StationMeta records and hands
 * them to StarportPersistence as pending. The LoadCurrentGame prefix reads the chunk, the
 * CreateGalaxy postfix builds placeholder planets from pending, and the Import prefix clears
 * session state but keeps pending while a load is marked. The LoadCurrentGame postfix, on success,
 * runs Finish to attach runtime stations, link parents and clear the temporary lists; new games
 * and GameData.Destroy reset all of it.
 */
using System;
using System.Collections.Generic;
using PelleRex.Framework.Save;
using PelleRex.Starport.World;
using HarmonyLib;

namespace PelleRex.Starport.Persistence
{
    /// <summary>
    /// Flat record of one station or retired planet as read. Retired entries fill only AstroId,
    /// StarId and Retired. Entity ids default to -1, which version-1 records keep.
    /// </summary>
    internal sealed class StationMeta
    {
        public int AstroId, StarId, Sequence, Level;
        public bool InfrastructureReady, IsSubstation, Retired;
        public float DeckHalf, OrbitRadiusAu, OrbitPhase;
        public string Label;
        public double EnergyGj;
        public int PlasmaAmmo, ParentAstroId;
        public int SolarEntity = -1, ShieldEntity = -1;
        public List<int> PlasmaTurrets = new List<int>();
    }

    /// <summary>
    /// Read must take fields in exactly the order Write emits them. Changing the layout needs a new
    /// Version: version 2 adds each station's infrastructure entity ids.
    /// </summary>
    internal sealed class StarportChunk : IModSaveChunk
    {
        public const string ChunkId = "STAT";
        public string Id { get { return ChunkId; } }
        public int Version { get { return 2; } }
        /// <summary>
        /// Counts retired planets as well as live stations.
        /// </summary>
        public int Count { get { return StarportManager.Starports.Count + StarportManager.RetiredPlanets.Count; } }

        public void Write(System.IO.BinaryWriter writer)
        {
            List<StarportPlanet> list = StarportManager.Starports;
            writer.Write(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                StarportPlanet station = list[i];
                // A missing planet or star is written as 0, and BuildPlaceholders skips records
                // whose AstroId or StarId is not positive.
                writer.Write(station.Planet != null ? station.Planet.id : 0);
                writer.Write(station.Star != null ? station.Star.id : 0);
                writer.Write(station.Sequence);
                writer.Write(station.Level);
                writer.Write(station.InfrastructureReady);
                writer.Write(station.IsSubstation);
                writer.Write(station.DeckHalf);
                writer.Write(station.OrbitRadiusAu);
                writer.Write(station.OrbitPhase);
                // A null label is written as an empty string, because BinaryWriter.Write(string)
                // rejects null.
                writer.Write(station.Label ?? "");
                writer.Write(station.EnergyStoredGj);
                writer.Write(station.PlasmaAmmoReserve);
                // The parent link is stored as the parent's astro id, or 0 for none, and Finish
                // turns it back into a reference.
                writer.Write(station.Parent != null && station.Parent.Planet != null ? station.Parent.Planet.id : 0);
                writer.Write(station.SolarEntity);
                writer.Write(station.ShieldEntity);
                // Turrets are written as a count followed by that many ids, which Read mirrors.
                writer.Write(station.PlasmaTurrets.Count);
                for (int j = 0; j < station.PlasmaTurrets.Count; j++) writer.Write(station.PlasmaTurrets[j]);
            }
            List<PlanetData> retired = StarportManager.RetiredPlanets;
            // The retired section holds two ints per planet: the planet id and its star id.
            writer.Write(retired.Count);
            for (int i = 0; i < retired.Count; i++)
            {
                PlanetData planet = retired[i];
                writer.Write(planet != null ? planet.id : 0);
                writer.Write(planet != null && planet.star != null ? planet.star.id : 0);
            }
        }

        public void Read(System.IO.BinaryReader reader, int version)
        {
            // Version 0 is rejected. Any version of 2 or above takes the entity-id branch below.
            if (version < 1) throw new System.IO.InvalidDataException("星港旁车块版本过旧：" + version);
            List<StationMeta> list = new List<StationMeta>();
            int count = reader.ReadInt32();
            // Caps the record count before any record is read.
            if (count < 0 || count > 10000) throw new System.IO.InvalidDataException("星港旁车站点数非法：" + count);
            for (int i = 0; i < count; i++)
            {
                StationMeta meta = new StationMeta
                {
                    AstroId = reader.ReadInt32(), StarId = reader.ReadInt32(), Sequence = reader.ReadInt32(), Level = reader.ReadInt32(),
                    InfrastructureReady = reader.ReadBoolean(), IsSubstation = reader.ReadBoolean(), DeckHalf = reader.ReadSingle(),
                    OrbitRadiusAu = reader.ReadSingle(), OrbitPhase = reader.ReadSingle(), Label = reader.ReadString(),
                    EnergyGj = reader.ReadDouble(), PlasmaAmmo = reader.ReadInt32(), ParentAstroId = reader.ReadInt32()
                };
                // Version 1 kept no entity ids: such stations build their infrastructure anew.
                if (version >= 2)
                {
                    meta.SolarEntity = reader.ReadInt32(); meta.ShieldEntity = reader.ReadInt32();
                    int turrets = reader.ReadInt32();
                    for (int j = 0; j < turrets; j++) meta.PlasmaTurrets.Add(reader.ReadInt32());
                }
                list.Add(meta);
            }
            int retiredCount = reader.ReadInt32();
            if (retiredCount < 0 || retiredCount > 10000) throw new System.IO.InvalidDataException("星港旁车退役站数非法：" + retiredCount);
            for (int i = 0; i < retiredCount; i++)
                list.Add(new StationMeta { AstroId = reader.ReadInt32(), StarId = reader.ReadInt32(), Retired = true });
            // Parsed records are only stored here; the world is unchanged until BuildPlaceholders
            // and Finish run.
            StarportPersistence.SetPending(list, ChunkId);
        }

        public void Clear() { StarportPersistence.ClearPending(); }
    }

    internal static class StarportPersistence
    {
        public const string Namespace = "PelleRex.Starport";
        /// <summary>
        /// Holds the records from the last Read until Finish or a reset clears them.
        /// </summary>
        private static List<StationMeta> pending;
        /// <summary>
        /// Set by ReadEarly so that OnImportPrefix keeps pending during a load.
        /// </summary>
        private static bool restoring;
        private sealed class Placeholder { public StationMeta Meta; public PlanetData Planet; }
        private static readonly List<Placeholder> Placeholders = new List<Placeholder>();
        /// <summary>
        /// Lets other code find a placeholder planet by astro id between galaxy creation and the
        /// next Import.
        /// </summary>
        private static readonly Dictionary<int, PlanetData> PlaceholderById = new Dictionary<int, PlanetData>();

        internal static void SetPending(List<StationMeta> list, string source)
        {
            pending = list;
            Plugin.Log.LogInfo("[Starport] 旁车 " + source + " 读到 " + (list != null ? list.Count : 0) + " 条站点记录");
        }

        internal static void ClearPending() { pending = null; }
        internal static bool TryGetPlaceholder(int astroId, out PlanetData planet) { return PlaceholderById.TryGetValue(astroId, out planet); }

        /// <summary>
        /// A failed registration is logged rather than thrown. A failed lifecycle install only
        /// warns.
        /// </summary>
        public static void Install()
        {
            try
            {
                ModSave.Register(Namespace, new StarportChunk());
                if (!SaveLifecycle.Install()) Plugin.Log.LogWarning("[Starport] 存档生命周期补丁安装失败，星港数据不会写进旁车");
            }
            catch (Exception e) { Plugin.Log.LogError("[Starport] 注册旁车失败：" + e); }
        }

        internal static void ReadEarly(string saveName)
        {
            // The load is marked before the name check, so an empty save name still starts a
            // restore with nothing pending.
            restoring = true; pending = null;
            if (string.IsNullOrEmpty(saveName)) return;
            // A read that throws before Read calls SetPending leaves pending null, and the load
            // continues without stations.
            try { ModSave.ReadForSaveName(saveName, Namespace); }
            catch (Exception e) { Plugin.Log.LogWarning("[Starport] 读取星港旁车失败：" + e.Message); }
        }

        internal static void BuildPlaceholders(GalaxyData galaxy)
        {
            // Clearing first means each galaxy creation starts from an empty placeholder set.
            Placeholders.Clear(); PlaceholderById.Clear();
            if (pending == null || pending.Count == 0 || galaxy == null || galaxy.stars == null) return;
            for (int i = 0; i < pending.Count; i++)
            {
                StationMeta meta = pending[i];
                try
                {
                    // StarId is 1-based: star 1 maps to stars[0], and a StarId equal to the array
                    // length maps to the last star.
                    if (meta.AstroId <= 0 || meta.StarId <= 0 || meta.StarId > galaxy.stars.Length) { Plugin.Log.LogWarning("[Starport] 跳过非法站点记录 astro=" + meta.AstroId + " star=" + meta.StarId); continue; }
                    StarData star = galaxy.stars[meta.StarId - 1];
                    if (star == null) continue;
                    // Retired records also get a planet here; Finish hides those planets.
                    PlanetData planet = StarportPlanetFactory.BuildPlanet(galaxy, star, meta.AstroId, meta.Sequence, meta.OrbitRadiusAu, meta.OrbitPhase, meta.DeckHalf);
                    if (planet == null) continue;
                    Placeholders.Add(new Placeholder { Meta = meta, Planet = planet });
                    PlaceholderById[meta.AstroId] = planet;
                }
                catch (Exception e) { Plugin.Log.LogError("[Starport] 重建伪星球失败 astro=" + meta.AstroId + "：" + e); }
            }
            Plugin.Log.LogInfo("[Starport] 读档重建伪星球 " + Placeholders.Count + "/" + pending.Count + " 座");
        }

        internal static void Finish()
        {
            if (Placeholders.Count == 0) { pending = null; restoring = false; return; }
            List<KeyValuePair<StationMeta, StarportPlanet>> created = new List<KeyValuePair<StationMeta, StarportPlanet>>();
            // The finally block clears the temporary state even when attaching throws. The
            // exception still propagates, so the sequence restore below is skipped.
            try
            {
                for (int i = 0; i < Placeholders.Count; i++)
                {
                    StationMeta meta = Placeholders[i].Meta; PlanetData planet = Placeholders[i].Planet;
                    if (planet == null) continue;
                    // Retired records become hidden placeholders and never enter created.
                    if (meta.Retired) { RetirePlaceholder(planet); continue; }
                    StarportPlanet station;
                    // If attaching fails, the record is skipped, so any child naming it as parent
                    // stays unlinked.
                    if (!StarportPlanetFactory.AttachRuntime(planet, meta.Sequence, meta.DeckHalf, meta.Level, meta.EnergyGj, meta.PlasmaAmmo, meta.Label, out station)) continue;
                    station.IsSubstation = meta.IsSubstation; station.InfrastructureReady = meta.InfrastructureReady;
                    station.SolarEntity = meta.SolarEntity; station.ShieldEntity = meta.ShieldEntity; station.PlasmaTurrets.AddRange(meta.PlasmaTurrets);
                    created.Add(new KeyValuePair<StationMeta, StarportPlanet>(meta, station));
                }
                // Parents are linked in a second pass because a parent may come after its child in
                // the list. A parent id with no attached station leaves Parent unset.
                for (int i = 0; i < created.Count; i++)
                {
                    int parentAstro = created[i].Key.ParentAstroId;
                    if (parentAstro <= 0) continue;
                    for (int j = 0; j < created.Count; j++) if (created[j].Key.AstroId == parentAstro) { created[i].Value.Parent = created[j].Value; break; }
                }
                // Names are applied only after every station exists and is linked.
                for (int i = 0; i < created.Count; i++) StarportManager.ApplyStationName(created[i].Value, created[i].Key.Label);
            }
            finally { Placeholders.Clear(); PlaceholderById.Clear(); pending = null; restoring = false; }
            // Takes the highest Sequence among the current stations, or 0 when there are none.
            // Stations numbered 1, 4 and 2 give 4.
            int seq = 0;
            for (int i = 0; i < StarportManager.Starports.Count; i++) { StarportPlanet station = StarportManager.Starports[i]; if (station != null && station.Sequence > seq) seq = station.Sequence; }
            StarportManager.ApplyRestoredSequence(seq);
            StarportManager.SelectRestored();
            Plugin.Log.LogInfo("[Starport] 已恢复星港 " + StarportManager.Starports.Count + " 座，退役占位 " + StarportManager.RetiredPlanets.Count + " 座");
        }

        /// <summary>
        /// Hides the planet's objects, marks its astro entry as type None with the same id, and
        /// clears its factory slot. It then adds the planet to RetiredPlanets, so the next Write
        /// saves it again as retired.
        /// </summary>
        private static void RetirePlaceholder(PlanetData planet)
        {
            if (planet == null) return;
            if (planet.factoryModel != null && planet.factoryModel.gameObject != null) planet.factoryModel.gameObject.SetActive(false);
            if (planet.gameObject != null) planet.gameObject.SetActive(false);
            GalaxyData galaxy = planet.galaxy;
            AstroData[] astros = galaxy != null ? galaxy.astrosData : null;
            if (astros != null && planet.id >= 0 && planet.id < astros.Length)
            {
                // The entry is changed on a local copy and then written back into the array.
                AstroData astro = astros[planet.id]; astro.id = planet.id; astro.type = EAstroType.None; astros[planet.id] = astro;
            }
            if (galaxy != null && galaxy.astrosFactory != null && planet.id >= 0 && planet.id < galaxy.astrosFactory.Length) galaxy.astrosFactory[planet.id] = null;
            StarportManager.RetiredPlanets.Add(planet);
        }

        /// <summary>
        /// Session state is always cleared. Pending survives only when ReadEarly marked a load.
        /// </summary>
        internal static void OnImportPrefix() { StarportManager.ClearSessionState(true); PlaceholderById.Clear(); if (!restoring) pending = null; }
        /// <summary>
        /// A new game drops every trace of a previous session, loaded or not.
        /// </summary>
        internal static void OnNewGame() { restoring = false; pending = null; Placeholders.Clear(); PlaceholderById.Clear(); StarportManager.ClearSessionState(true); }
        internal static void OnTeardown() { restoring = false; pending = null; Placeholders.Clear(); PlaceholderById.Clear(); StarportManager.ClearSessionState(true); }
    }

    [HarmonyPatch(typeof(GameData), "Destroy")]
    internal static class Patch_StarportTeardown { private static void Prefix() { StarportPersistence.OnTeardown(); } }
    [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
    internal static class Patch_StarportReadSidecar { private static void Prefix(string saveName) { StarportPersistence.ReadEarly(saveName); } }
    [HarmonyPatch(typeof(UniverseGen), "CreateGalaxy")]
    internal static class Patch_StarportCreatePlaceholders { private static void Postfix(GalaxyData __result) { StarportPersistence.BuildPlaceholders(__result); } }
    [HarmonyPatch(typeof(GameData), "Import")]
    internal static class Patch_StarportResetOnImport { private static void Prefix() { StarportPersistence.OnImportPrefix(); } }
    [HarmonyPatch(typeof(GameMain), "Start")]
    internal static class Patch_StarportResetOnNewGame { private static void Prefix() { StarportPersistence.OnNewGame(); } }
    /// <summary>
    /// Runs after the load on the same LoadCurrentGame call. On failure, placeholders and pending
    /// stay until the next reset.
    /// </summary>
    [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
    internal static class Patch_StarportFinish { private static void Postfix(bool __result) { if (!__result) return; StarportPersistence.Finish(); } }
}
