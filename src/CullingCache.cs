/*
 * Keeps each room's culling data (target rooms with their required open doors, the
 * non-audio-occluded rooms and the door-check set) in memory and in a binary file chosen by a hash
 * of the city's identity. A Harmony prefix on NewRoom.GenerateCullingTree looks up the room id,
 * and when the record's floor id matches and every referenced room resolves, Apply fills the
 * room's collections and marks it complete so the game skips its own calculation. Tick, under a
 * small time budget, pre-fills cached trees into rooms ahead of need, reads trees the game
 * computed itself into the cache, and saves at most once every 60 seconds. EnsureKey must run
 * before any lookup: it derives the key, resets all state when the name+seed identity changes, and
 * loads the matching file. Background saves get a snapshot array and their own copies of path and
 * key rather than the live fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SODPerformance;

// Persists the per-room culling tree on disk so that arriving in a city never pays for it.
//
// NewRoom.GenerateCullingTree is written to disk keyed by the city name, seed, size, build
// and game version, and on the next arrival the result is applied instead of recalculated.
internal static class CullingCache
{
    /// <summary>
    /// Written into the file header and mixed into the key, so raising it makes older files fail
    /// the header check and also live under a different file name.
    /// </summary>
    const int FileVersion = 1;

    internal static bool Enabled
    {
        get { return PerfConfig.CullingCache.Value; }
    }
    internal static int Count
    {
        get { return cache.Count; }
    }
    internal static string Key
    {
        // Shows "-" while no city key has been derived yet.
        get { return key ?? "-"; }
    }

    /// <summary>
    /// Room id to record. LoadFile fills it from disk and Tick adds rooms the game computed;
    /// records are only ever replaced, never modified, in this class, which lets a background save
    /// share them.
    /// </summary>
    static readonly Dictionary<int, RoomRec> cache = new Dictionary<int, RoomRec>();
    // Rooms whose tree has been applied or observed this session. Each one is read at most once.
    static readonly HashSet<int> captured = new HashSet<int>();

    static string key;
    static string identity;
    static string path;
    /// <summary>
    /// Set when Tick captures a new record; SaveNow clears it when it takes a snapshot, so captures
    /// made during a write mark it again.
    /// </summary>
    static bool dirty;
    /// <summary>
    /// In the same units as Tick's now argument; starts at 0, so the first dirty state saves as
    /// soon as now is not negative.
    /// </summary>
    static float nextSave;
    /// <summary>
    /// captureCursor wraps round the room directory, while prefillCursor only moves forward, so
    /// pre-fill visits each directory slot once until the session is reset.
    /// </summary>
    static int captureCursor;
    static int prefillCursor;
    /// <summary>
    /// Volatile because Write clears it from a worker thread; SaveNow does nothing while it is set.
    /// </summary>
    static volatile bool saving;
    /// <summary>
    /// Limits the read-back verification in Apply to the first 40 applied rooms.
    /// </summary>
    static int selfChecks;

    // Room id -> IL2CPP object pointer for every room in the city's directories; the id map is
    // rebuilt only when the directory counts change.
    static readonly Dictionary<int, IntPtr> idMap = new Dictionary<int, IntPtr>();
    /// <summary>
    /// Signatures built from counts are never negative, so -1 forces a rebuild on the next Apply.
    /// </summary>
    static long idMapSig = -1;

    /// <summary>
    /// Counters and Status are for display and logging only; nothing in this class branches on them
    /// except NotReady, which limits logging.
    /// </summary>
    internal static int Loaded;
    internal static int Captured;
    internal static int Hits;
    internal static int HitsDuringLoad;
    internal static int Misses;
    internal static int Prefilled;
    internal static int ApplyErrors;
    internal static int SelfCheckOk;
    internal static int SelfCheckBad;
    internal static int Saves;
    internal static int CaptureErrors;
    internal static int NotReady;
    internal static double LastSaveMs;
    /// <summary>
    /// Accumulated Stopwatch ticks, not milliseconds.
    /// </summary>
    internal static double ApplyTicks;
    internal static int IdMapSize;
    internal static int ResolvedViaMap;
    internal static string Status = "waiting for city";

    /// <summary>
    /// Targets[i] pairs with Doors[i]. A target id can occur more than once, each occurrence
    /// standing for one CullTreeEntry of that target; Occ and DoorCheck are plain id lists.
    /// </summary>
    internal sealed class RoomRec
    {
        public int FloorId;
        public int[] Targets;
        public int[][] Doors;
        public int[] Occ;
        public int[] DoorCheck;
    }

    internal static void Install(Harmony harmony)
    {
        LoadProfiler.TryPatch(harmony, typeof(NewRoom), "GenerateCullingTree", nameof(GenPrefix), nameof(GenPostfix), typeof(CullingCache), 800);
    }

    public static bool GenPrefix(NewRoom __instance, bool __0)
    {
        // GenBegin runs before any early return; Harmony still runs the postfix when a prefix
        // returns false, so every GenBegin is paired with GenEnd.
        LoadProfiler.GenBegin();
        // Any true first argument, a disabled cache or a call off the main thread leaves the
        // original method to run.
        if (!Enabled || __0 || !LoadProfiler.OnMainThread)
        {
            return true;
        }
        try
        {
            EnsureKey();
            if (key == null || __instance == null)
            {
                return true;
            }
            RoomRec rec;
            // A record whose FloorId differs is treated as stale, e.g. cached floor 3 but the room
            // now reports floor 4 counts as a miss and the game recalculates.
            if (!cache.TryGetValue(__instance.roomID, out rec) || rec.FloorId != __instance.roomFloorID)
            {
                Misses++;
                return true;
            }
            long t0 = Stopwatch.GetTimestamp();
            bool done = Apply(__instance, rec);
            ApplyTicks += Stopwatch.GetTimestamp() - t0;
            // Apply returns false when a referenced room cannot be resolved yet; this counts
            // neither as hit nor miss, and the room is calculated normally.
            if (!done)
            {
                return true;
            }
            Hits++;
            if (LoadProfiler.Loading)
            {
                HitsDuringLoad++;
            }
            // Returning false from a Harmony prefix skips GenerateCullingTree itself.
            return false;
        }
        catch (Exception e)
        {
            // Leave the game to its own calculation rather than break a room outright.
            ApplyErrors++;
            Runner.ReportError("culling-cache", e);
            return true;
        }
    }

    public static void GenPostfix()
    {
        LoadProfiler.GenEnd();
    }

    // ---------------- key / file ----------------

    static void EnsureKey()
    {
        // Without CityData there is nothing to key on, so an existing key stays as it is.
        CityData cd = CityData.Instance;
        if (cd == null)
        {
            return;
        }
        string cityName = cd.cityName;
        string seed = cd.seed;
        string built = cd.cityBuiltWith;

        // While the city fields read blank, keep whatever key we have and only change it when
        // the name+seed identity actually does.
        if (string.IsNullOrEmpty(cityName) && string.IsNullOrEmpty(seed))
        {
            return;
        }
        // Only name and seed decide whether the session changed; size, build and game version are
        // folded into the key only when it is first derived.
        string ident = cityName + "|" + seed;
        if (key != null)
        {
            if (ident == identity)
            {
                return;
            }
            // A different city while a key exists: pending data is saved under the old path before
            // everything is cleared.
            ResetForNewSession();
        }
        identity = ident;

        Vector2 size = cd.citySize;
        // Every part is joined with "|" and hashed, so the same city under a different game
        // version or build gets a separate file instead of reusing an incompatible one.
        key = Hash(cityName + "|" + seed + "|" + size.x + "x" + size.y + "|" + built + "|" + Application.version + "|v" + FileVersion);

        string dir = Path.Combine(Paths.CachePath, "SODPerformance");
        Directory.CreateDirectory(dir);
        // The cleaned city name only makes the file recognisable; the hashed key is what separates
        // files.
        path = Path.Combine(dir, "culling-" + Safe(cityName) + "-" + key + ".bin");

        LoadFile();
        Status = "city '" + cityName + "': " + cache.Count + " rooms cached";
        Plugin.L.LogInfo("Culling cache for '" + cityName + "' (" + key + "): " + cache.Count + " rooms loaded from " + path);
    }

    // Switching live between two cities stores the same rooms under two identities, and the
    // second city then reports twice the room count it actually has.
    internal static void ResetForNewSession()
    {
        if (dirty)
        {
            // Synchronous so the write uses the old path and key before they are set to null
            // below.
            SaveNow(true);
        }
        key = null;
        identity = null;
        path = null;
        cache.Clear();
        captured.Clear();
        // Both walks start again from the first directory slot of the next city.
        captureCursor = prefillCursor = 0;
        Loaded = 0;
        Status = "waiting for city";
    }

    internal static string Hash(string s)
    {
        // FNV-1a 64: stable across runs and processes, unlike string.GetHashCode.
        ulong h = 14695981039346656037UL;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            h = (h ^ b) * 1099511628211UL;
        }
        // Formatted as 16 zero-padded lowercase hex digits.
        return h.ToString("x16");
    }

    static string Safe(string n)
    {
        if (string.IsNullOrEmpty(n))
        {
            return "city";
        }
        // Each non-letter, non-digit becomes '_' and the result is cut to 32 characters, e.g.
        // "Port Vale 2" gives "Port_Vale_2".
        return new string(n.Select(c => char.IsLetterOrDigit(c) ? c : '_').Take(32).ToArray());
    }

    static void LoadFile()
    {
        // Cleared first, so a missing or rejected file leaves an empty cache.
        cache.Clear();
        captured.Clear();
        if (path == null || !File.Exists(path))
        {
            return;
        }
        try
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                // The fixed magic value, the format version and the stored key must all match; any
                // mismatch returns with an empty cache, and the file is overwritten at the next
                // save.
                if (br.ReadInt32() != 0x43444F53 || br.ReadInt32() != FileVersion || br.ReadString() != key)
                {
                    return;
                }
                // Layout after the header: record count, then per room its id, floor id, target
                // count, each target id followed by a length-prefixed door list, then Occ and
                // DoorCheck as length-prefixed arrays. Write emits exactly this order.
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int id = br.ReadInt32();
                    RoomRec r = new RoomRec { FloorId = br.ReadInt32() };
                    int tn = br.ReadInt32();
                    r.Targets = new int[tn];
                    r.Doors = new int[tn][];
                    for (int t = 0; t < tn; t++)
                    {
                        r.Targets[t] = br.ReadInt32();
                        int dn = br.ReadInt32();
                        int[] d = new int[dn];
                        for (int k = 0; k < dn; k++)
                        {
                            d[k] = br.ReadInt32();
                        }
                        r.Doors[t] = d;
                    }
                    r.Occ = ReadInts(br);
                    r.DoorCheck = ReadInts(br);
                    cache[id] = r;
                }
                Loaded = cache.Count;
            }
        }
        catch (Exception e)
        {
            // A truncated or otherwise unreadable file is simply discarded: the cache is
            // rebuilt the ordinary way and rewritten at the next checkpoint.
            Plugin.L.LogWarning("Culling cache file unreadable, starting fresh: " + e.Message);
            // Drops records read before the failure; Loaded is not updated because the line
            // setting it was not reached.
            cache.Clear();
        }
    }

    static int[] ReadInts(BinaryReader br)
    {
        int n = br.ReadInt32();
        int[] a = new int[n];
        for (int i = 0; i < n; i++)
        {
            a[i] = br.ReadInt32();
        }
        return a;
    }

    static void SaveNow(bool sync)
    {
        // Nothing is written for an empty cache, and dirty is left unchanged in every early
        // return.
        if (path == null || saving || cache.Count == 0)
        {
            return;
        }
        // Copying the pairs into an array lets the main thread keep adding to the dictionary while
        // a worker writes.
        KeyValuePair<int, RoomRec>[] snapshot = cache.ToArray();
        string p = path;
        string k = key;
        dirty = false;
        saving = true;
        if (sync)
        {
            Write(snapshot, p, k);
        }
        else
        {
            // Fire-and-forget: completion is only visible through Saves, LastSaveMs and the saving
            // flag.
            Task.Run(() => Write(snapshot, p, k));
        }
    }

    static void Write(KeyValuePair<int, RoomRec>[] snapshot, string p, string k)
    {
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // Writing to a side file and then moving it over the target means an interrupted write
            // leaves a .tmp file rather than a truncated cache file.
            string tmp = p + ".tmp";
            using (BinaryWriter bw = new BinaryWriter(File.Create(tmp)))
            {
                bw.Write(0x43444F53);
                bw.Write(FileVersion);
                bw.Write(k);
                bw.Write(snapshot.Length);
                foreach (KeyValuePair<int, RoomRec> kv in snapshot)
                {
                    RoomRec r = kv.Value;
                    bw.Write(kv.Key);
                    bw.Write(r.FloorId);
                    bw.Write(r.Targets.Length);
                    for (int t = 0; t < r.Targets.Length; t++)
                    {
                        bw.Write(r.Targets[t]);
                        bw.Write(r.Doors[t].Length);
                        foreach (int d in r.Doors[t])
                        {
                            bw.Write(d);
                        }
                    }
                    WriteInts(bw, r.Occ);
                    WriteInts(bw, r.DoorCheck);
                }
            }
            if (File.Exists(p))
            {
                File.Delete(p);
            }
            File.Move(tmp, p);
            Saves++;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("Culling cache save failed: " + e.Message);
        }
        finally
        {
            LastSaveMs = sw.Elapsed.TotalMilliseconds;
            // Cleared even after a failed write so later saves are not blocked for the rest of the
            // session.
            saving = false;
        }
    }

    static void WriteInts(BinaryWriter bw, int[] a)
    {
        bw.Write(a.Length);
        foreach (int x in a)
        {
            bw.Write(x);
        }
    }

    internal static void ForgetCity()
    {
        // Unlike ResetForNewSession, this also drops the id map and zeroes the session counters.
        idMap.Clear();
        idMapSig = -1;
        ResetForNewSession();
        Captured = Hits = HitsDuringLoad = Misses = Prefilled = 0;
        SelfCheckOk = SelfCheckBad = NotReady = 0;
        ResolvedViaMap = 0;
        selfChecks = 0;
        ApplyTicks = 0;
    }

    // ---------------- apply / capture ----------------

    // roomDictionary does not hold every room, so room ids are also mapped to pointers through
    // roomDirectory, gameLocationDirectory and streetDirectory, which between them reference the
    // rooms of the city. The map is rebuilt only when the directory counts change.

    static void RebuildIdMapIfChanged()
    {
        CityData cd = CityData.Instance;
        if (cd == null)
        {
            return;
        }
        // Only the three directory counts are compared. Example: 500 rooms, 120 locations and 30
        // streets give 500×1000003 + 120×1009 + 30 = 500122610; any count change gives a different
        // value and a rebuild.
        long sig = ((long)(cd.roomDirectory?.Count ?? 0) * 1000003) + ((long)(cd.gameLocationDirectory?.Count ?? 0) * 1009) + (cd.streetDirectory?.Count ?? 0);
        if (sig == idMapSig)
        {
            return;
        }
        idMapSig = sig;
        idMap.Clear();
        // The first pointer seen for an id is kept, in the order room directory, locations,
        // streets.
        void AddRoom(NewRoom t)
        {
            if (t != null && !idMap.ContainsKey(t.roomID))
            {
                idMap[t.roomID] = t.Pointer;
            }
        }
        var rd = cd.roomDirectory;
        if (rd != null)
        {
            for (int i = 0; i < rd.Count; i++)
            {
                AddRoom(rd[i]);
            }
        }
        var gl = cd.gameLocationDirectory;
        if (gl != null)
        {
            for (int i = 0; i < gl.Count; i++)
            {
                NewGameLocation g = gl[i];
                if (g == null)
                {
                    continue;
                }
                // nullRoom is added alongside each location's and street's room list, since cached
                // trees can reference those rooms too.
                AddRoom(g.nullRoom);
                var gr = g.rooms;
                if (gr != null)
                {
                    for (int j = 0; j < gr.Count; j++)
                    {
                        AddRoom(gr[j]);
                    }
                }
            }
        }
        var sd = cd.streetDirectory;
        if (sd != null)
        {
            for (int i = 0; i < sd.Count; i++)
            {
                StreetController s = sd[i];
                if (s == null)
                {
                    continue;
                }
                AddRoom(s.nullRoom);
                var gr = s.rooms;
                if (gr != null)
                {
                    for (int j = 0; j < gr.Count; j++)
                    {
                        AddRoom(gr[j]);
                    }
                }
            }
        }
        IdMapSize = idMap.Count;
    }

    // Resolution order: roomDictionary first, then the directory map.
    static NewRoom Resolve(int id, Il2CppSystem.Collections.Generic.Dictionary<int, NewRoom> dict)
    {
        // A dictionary entry holding null falls through to the directory map.
        if (dict != null && dict.ContainsKey(id))
        {
            NewRoom m = dict[id];
            if (m != null)
            {
                return m;
            }
        }
        if (idMap.TryGetValue(id, out IntPtr p) && p != IntPtr.Zero)
        {
            ResolvedViaMap++;
            // The map stores raw pointers, so a new managed wrapper is created around the IL2CPP
            // object.
            return new NewRoom(p);
        }
        return null;
    }

    static void NotFound(int id)
    {
        NotReady++;
        // Only the first five misses are logged; the counter keeps counting after that.
        if (NotReady <= 5)
        {
            Plugin.L.LogInfo("Culling cache: room " + id + " not found yet (map " + IdMapSize + " rooms); the game calculates this tree itself.");
        }
    }

    // Builds the room's culling tree from the cached ids and marks it done, so the game does not
    // calculate it. Every id is resolved before anything is assigned, so a single missing room
    // leaves the room to the game unchanged.
    static bool Apply(NewRoom room, RoomRec rec)
    {
        // Returns false without touching the room when CityData is missing or any referenced id
        // cannot be resolved.
        CityData cd = CityData.Instance;
        if (cd == null)
        {
            return false;
        }
        var dict = cd.roomDictionary;
        RebuildIdMapIfChanged();

        NewRoom[] targets = new NewRoom[rec.Targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            NewRoom m = Resolve(rec.Targets[i], dict);
            if (m == null) { NotFound(rec.Targets[i]); return false; }
            targets[i] = m;
        }
        NewRoom[] occ = new NewRoom[rec.Occ.Length];
        for (int i = 0; i < occ.Length; i++)
        {
            NewRoom m = Resolve(rec.Occ[i], dict);
            if (m == null) { NotFound(rec.Occ[i]); return false; }
            occ[i] = m;
        }

        // Existing collections are cleared and refilled rather than replaced when present.
        var ct = room.cullingTree;
        if (ct == null)
        {
            room.cullingTree = ct = new Il2CppSystem.Collections.Generic.Dictionary<NewRoom, Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry>>();
        }
        else
        {
            ct.Clear();
        }
        for (int i = 0; i < targets.Length; i++)
        {
            Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry> l;
            // A repeated target id appends another entry to the same list, rebuilding multiple
            // entries per target exactly as Read flattened them.
            if (ct.ContainsKey(targets[i]))
            {
                l = ct[targets[i]];
            }
            else
            {
                l = new Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry>();
                ct.Add(targets[i], l);
            }
            Il2CppSystem.Collections.Generic.List<int> doors = new Il2CppSystem.Collections.Generic.List<int>();
            foreach (int d in rec.Doors[i])
            {
                doors.Add(d);
            }
            l.Add(new NewRoom.CullTreeEntry(doors));
        }

        var o = room.nonAudioOccludedRooms;
        if (o == null)
        {
            room.nonAudioOccludedRooms = o = new Il2CppSystem.Collections.Generic.HashSet<NewRoom>();
        }
        else
        {
            o.Clear();
        }
        foreach (NewRoom r in occ)
        {
            o.Add(r);
        }

        var dc = room.doorCheckSet;
        if (dc == null)
        {
            room.doorCheckSet = dc = new Il2CppSystem.Collections.Generic.HashSet<int>();
        }
        else
        {
            dc.Clear();
        }
        foreach (int d in rec.DoorCheck)
        {
            dc.Add(d);
        }

        // Marks the room as done; Tick's pre-fill skips rooms with this flag set, and adding the
        // id to captured keeps the observer from reading the tree straight back.
        room.completedTreeCull = true;
        captured.Add(room.roomID);
        if (selfChecks < 40)
        {
            selfChecks++;
            // Reads the freshly built tree back and compares it with the record; a mismatch only
            // increments SelfCheckBad and the applied tree stays.
            RoomRec back = Read(room);
            if (back != null && Same(back, rec))
            {
                SelfCheckOk++;
            }
            else
            {
                SelfCheckBad++;
            }
        }
        return true;
    }

    static RoomRec Read(NewRoom room)
    {
        // Returns null only when the room has no tree at all.
        var ct = room.cullingTree;
        if (ct == null)
        {
            return null;
        }
        List<int> tg = new List<int>();
        List<int[]> dr = new List<int[]>();
        // Flattens the tree: each CullTreeEntry becomes one (target, doors) pair, so a target with
        // two entries appears twice in Targets.
        foreach (var kv in ct)
        {
            NewRoom target = kv.Key;
            Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry> list = kv.Value;
            if (target == null || list == null)
            {
                continue;
            }
            int id = target.roomID;
            for (int i = 0; i < list.Count; i++)
            {
                Il2CppSystem.Collections.Generic.List<int> d = list[i]?.requiredOpenDoors;
                // An entry with no door list is stored as an empty array so Write can always take
                // Length.
                int[] a = d == null ? System.Array.Empty<int>() : new int[d.Count];
                for (int j = 0; j < a.Length; j++)
                {
                    a[j] = d[j];
                }
                tg.Add(id);
                dr.Add(a);
            }
        }
        List<int> occ = new List<int>();
        var o = room.nonAudioOccludedRooms;
        if (o != null)
        {
            foreach (var x in o)
            {
                if (x != null)
                {
                    occ.Add(x.roomID);
                }
            }
        }
        List<int> doorCheck = new List<int>();
        var dc = room.doorCheckSet;
        if (dc != null)
        {
            foreach (int x in dc)
            {
                doorCheck.Add(x);
            }
        }
        return new RoomRec
        {
            FloorId = room.roomFloorID,
            Targets = tg.ToArray(),
            Doors = dr.ToArray(),
            Occ = occ.ToArray(),
            DoorCheck = doorCheck.ToArray()
        };
    }

    static bool Same(RoomRec a, RoomRec b)
    {
        // The two RoomRecs are read from dictionaries with different enumeration orders, so
        // comparing list by list would report a mismatch on trees that are in fact identical.
        // A room has only a handful of targets, so sorting a copy costs nothing.
        if (a.Targets.Length != b.Targets.Length)
        {
            return false;
        }
        // Each pair becomes a text key such as "12:3,7" (doors sorted), and the keys are sorted,
        // so pairs are compared regardless of position.
        var ka = Enumerable.Range(0, a.Targets.Length).Select(i => a.Targets[i] + ":" + string.Join(",", a.Doors[i].OrderBy(x => x))).OrderBy(x => x);
        var kb = Enumerable.Range(0, b.Targets.Length).Select(i => b.Targets[i] + ":" + string.Join(",", b.Doors[i].OrderBy(x => x))).OrderBy(x => x);
        return ka.SequenceEqual(kb)
            && a.Occ.OrderBy(x => x).SequenceEqual(b.Occ.OrderBy(x => x))
            && a.DoorCheck.OrderBy(x => x).SequenceEqual(b.DoorCheck.OrderBy(x => x));
    }
    // ---------------- pre-filler / observer ----------------

    internal static void Tick(bool optimizationsOn, bool playing, float now)
    {
        // Every step runs inside a try, so a failure is reported and the next call simply tries
        // again.
        if (!Enabled)
        {
            return;
        }
        try
        {
            EnsureKey();
            if (key == null)
            {
                return;
            }
            var rooms = CityData.Instance?.roomDirectory;
            if (rooms == null || rooms.Count == 0)
            {
                return;
            }

            int n = rooms.Count;
            // Pre-fill and capture share one deadline: 6 ms while loading, 1.5 ms otherwise. With
            // a Stopwatch frequency of 10000000, 1.5 ms is 15000 ticks.
            double budgetMs = LoadProfiler.Loading ? 6 : 1.5;
            long deadline = Stopwatch.GetTimestamp() + (long)(budgetMs * Stopwatch.Frequency / 1000);

            // Pre-fill, walking a cursor over the directory.
            if (optimizationsOn && playing && cache.Count > 0 && prefillCursor < n)
            {
                // The room currently being calculated on the worker thread must be left alone:
                // the game is writing cullingTree on it from the other side.
                GeometryCullingController gcc = GeometryCullingController.Instance;
                // Only the head of toCalculateList counts as busy, and only while the asynchronous
                // culling is active.
                NewRoom busy = null;
                if (gcc != null && gcc.asyncCullingTreeActive && gcc.toCalculateList != null && gcc.toCalculateList.Count > 0)
                {
                    busy = gcc.toCalculateList[0];
                }
                while (prefillCursor < n && Stopwatch.GetTimestamp() < deadline)
                {
                    NewRoom r = rooms[prefillCursor++];
                    if (r == null || r.completedTreeCull)
                    {
                        continue;
                    }
                    // Compared by pointer because two wrappers of the same IL2CPP room are
                    // different managed objects.
                    if (busy != null && r.Pointer == busy.Pointer)
                    {
                        continue;
                    }
                    if (cache.TryGetValue(r.roomID, out RoomRec rec) && rec.FloorId == r.roomFloorID)
                    {
                        long t0 = Stopwatch.GetTimestamp();
                        if (Apply(r, rec))
                        {
                            Prefilled++;
                        }
                        ApplyTicks += Stopwatch.GetTimestamp() - t0;
                    }
                }
            }

            // Observe whatever the game has computed itself (rooms on screen arrive this way).
            // Only on gameplay screens: reading a tree also allocates.
            if (playing)
            {
                int steps = 0;
                // steps < n limits one call to a single full pass even when the deadline is far
                // off.
                while (steps < n && Stopwatch.GetTimestamp() < deadline)
                {
                    if (captureCursor >= n)
                    {
                        captureCursor = 0;
                    }
                    NewRoom r = rooms[captureCursor++];
                    steps++;
                    if (r == null || !r.completedTreeCull)
                    {
                        continue;
                    }
                    int id = r.roomID;
                    // captured holds applied rooms and rooms already observed, so each room is
                    // read at most once per session; rooms already in the cache are marked but not
                    // read again.
                    if (captured.Contains(id))
                    {
                        continue;
                    }
                    captured.Add(id);
                    if (!cache.ContainsKey(id))
                    {
                        RoomRec rec;
                        try
                        {
                            rec = Read(r);
                        }
                        catch (Exception e)
                        {
                            CaptureErrors++;
                            if (CaptureErrors <= 3)
                            {
                                Runner.ReportError("culling-capture", e);
                            }
                            continue;
                        }
                        if (rec != null)
                        {
                            cache[id] = rec;
                            Captured++;
                            dirty = true;
                        }
                    }
                }
            }

            // At most one background save every 60 units of now, and only when something new was
            // captured.
            if (dirty && now >= nextSave)
            {
                nextSave = now + 60f;
                SaveNow(false);
            }
            Status = cache.Count + " rooms cached (" + Loaded + " from disk, " + Captured + " new), " + Hits + " used, " + Prefilled + " pre-filled";
        }
        catch (Exception e)
        {
            Runner.ReportError("culling-cache-tick", e);
        }
    }
}
