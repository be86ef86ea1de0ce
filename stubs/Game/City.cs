// Stand-in for the game's city: its generation and load over several frames, the rooms with
// their culling trees, visibility and contents, the addresses and floors with their breakers,
// and the interactables. Plain bodies that do the work their names say, on the city generated
// from the name, seed and size given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Il2List = Il2CppSystem.Collections.Generic;

public sealed class CityData : MonoBehaviour
{
    public static CityData Instance { get; internal set; }

    public string cityName;
    public string seed;
    public string cityBuiltWith = "stand-in generator 1";
    public Vector2 citySize;

    public Il2List.List<Citizen> citizenDirectory = new Il2List.List<Citizen>();
    public Il2List.List<Interactable> interactableDirectory = new Il2List.List<Interactable>();
    public Il2List.List<NewRoom> roomDirectory = new Il2List.List<NewRoom>();
    public Il2List.List<NewGameLocation> gameLocationDirectory = new Il2List.List<NewGameLocation>();
    public Il2List.List<StreetController> streetDirectory = new Il2List.List<StreetController>();
    /// <summary>The rooms of addresses only; street rooms are reached through the directories.</summary>
    public Il2List.Dictionary<int, NewRoom> roomDictionary = new Il2List.Dictionary<int, NewRoom>();

    internal readonly List<Company> Companies = new List<Company>();
    internal readonly List<Door> Doors = new List<Door>();
    internal int NextInteractableId = 1;
}

/// <summary>A door between two rooms; some are locked and block the view.</summary>
internal sealed class Door
{
    public int Id;
    public NewRoom A, B;
    public bool Open => IsOpen(Id);
    internal static bool IsOpen(int id) => id % 7 != 0;
    public NewRoom Other(NewRoom r) => r.Pointer == A.Pointer ? B : A;
}

public class NewGameLocation : MonoBehaviour
{
    public NewRoom nullRoom;
    public Il2List.List<NewRoom> rooms = new Il2List.List<NewRoom>();
}

public sealed class StreetController : NewGameLocation { }

[NativeFields("floor", "breakerSecurityID", "breakerDoorsID", "breakerLightsID", "breakerSecurity", "breakerDoors", "breakerLights")]
public sealed class NewAddress : NewGameLocation
{
    private static readonly int oFloor = FieldOffset<NewAddress>("floor");
    private static readonly int[] oId = { FieldOffset<NewAddress>("breakerSecurityID"), FieldOffset<NewAddress>("breakerDoorsID"), FieldOffset<NewAddress>("breakerLightsID") };
    private static readonly int[] oRef = { FieldOffset<NewAddress>("breakerSecurity"), FieldOffset<NewAddress>("breakerDoors"), FieldOffset<NewAddress>("breakerLights") };

    public NewFloor floor { get => GetRef<NewFloor>(oFloor); set => SetRef(oFloor, value); }
    public int breakerSecurityID { get => GetInt(oId[0]); set => SetInt(oId[0], value); }
    public int breakerDoorsID { get => GetInt(oId[1]); set => SetInt(oId[1], value); }
    public int breakerLightsID { get => GetInt(oId[2]); set => SetInt(oId[2], value); }
    public Interactable breakerSecurity { get => GetRef<Interactable>(oRef[0]); set => SetRef(oRef[0], value); }
    public Interactable breakerDoors { get => GetRef<Interactable>(oRef[1]); set => SetRef(oRef[1], value); }
    public Interactable breakerLights { get => GetRef<Interactable>(oRef[2]); set => SetRef(oRef[2], value); }

    public Interactable GetBreakerSecurity() => Breaker(0);
    public Interactable GetBreakerDoors() => Breaker(1);
    public Interactable GetBreakerLights() => Breaker(2);

    // The cached breaker; else a search of the city's interactables for the address's own id,
    // cached once found; else the floor's.
    private Interactable Breaker(int kind)
    {
        var cached = GetRef<Interactable>(oRef[kind]);
        if (cached != null) return cached;
        int id = GetInt(oId[kind]);
        if (id > 0)
        {
            var found = Interactable.Search(id);
            if (found != null) { SetRef(oRef[kind], found); return found; }
        }
        var f = floor;
        return f == null ? null : kind == 0 ? f.GetBreakerSecurity() : kind == 1 ? f.GetBreakerDoors() : f.GetBreakerLights();
    }
}

[NativeFields("breakerSecurityID", "breakerDoorsID", "breakerLightsID", "breakerSecurity", "breakerDoors", "breakerLights")]
public sealed class NewFloor : MonoBehaviour
{
    private static readonly int[] oId = { FieldOffset<NewFloor>("breakerSecurityID"), FieldOffset<NewFloor>("breakerDoorsID"), FieldOffset<NewFloor>("breakerLightsID") };
    private static readonly int[] oRef = { FieldOffset<NewFloor>("breakerSecurity"), FieldOffset<NewFloor>("breakerDoors"), FieldOffset<NewFloor>("breakerLights") };

    public NewFloor() { }
    public NewFloor(IntPtr pointer) : base(pointer) { }

    public int breakerSecurityID { get => GetInt(oId[0]); set => SetInt(oId[0], value); }
    public int breakerDoorsID { get => GetInt(oId[1]); set => SetInt(oId[1], value); }
    public int breakerLightsID { get => GetInt(oId[2]); set => SetInt(oId[2], value); }
    public Interactable breakerSecurity { get => GetRef<Interactable>(oRef[0]); set => SetRef(oRef[0], value); }
    public Interactable breakerDoors { get => GetRef<Interactable>(oRef[1]); set => SetRef(oRef[1], value); }
    public Interactable breakerLights { get => GetRef<Interactable>(oRef[2]); set => SetRef(oRef[2], value); }

    public Interactable GetBreakerSecurity() => Breaker(0);
    public Interactable GetBreakerDoors() => Breaker(1);
    public Interactable GetBreakerLights() => Breaker(2);

    private Interactable Breaker(int kind)
    {
        var cached = GetRef<Interactable>(oRef[kind]);
        if (cached != null) return cached;
        int id = GetInt(oId[kind]);
        var found = id > 0 ? Interactable.Search(id) : null;
        if (found != null) SetRef(oRef[kind], found);
        return found;
    }
}

[NativeFields("id")]
public sealed class Interactable : Il2CppSystem.Object
{
    private static readonly int oId = FieldOffset<Interactable>("id");
    private string preset;
    private GameObject spawned;

    public Interactable() { }
    public Interactable(IntPtr pointer) : base(pointer) { }

    internal static Interactable Create(string preset)
    {
        var cd = CityData.Instance;
        var it = new Interactable { id = cd.NextInteractableId++ };
        it.preset = preset;
        cd.interactableDirectory.Add(it);
        return it;
    }

    private Interactable O => (Interactable)Original;
    public int id { get => GetInt(oId); set => SetInt(oId, value); }
    public string name => O.preset;

    /// <summary>The game's own search: a scan of every interactable in the city.</summary>
    internal static Interactable Search(int id)
    {
        var dir = CityData.Instance?.interactableDirectory;
        if (dir == null) return null;
        for (int i = 0; i < dir.Count; i++)
        {
            var it = dir[i];
            if (it != null && it.id == id) return it;
        }
        return null;
    }

    public void LoadInteractableToWorld()
    {
        var o = O;
        if (o.spawned != null) return;
        o.spawned = new GameObject(o.preset);
        o.spawned.AddComponent<MeshRenderer>();
        o.spawned.AddComponent<InteractableController>();
    }

    public void UnloadInteractable()
    {
        var o = O;
        if (o.spawned == null) return;
        UnityEngine.Object.Destroy(o.spawned);
        o.spawned = null;
    }

    /// <summary>Removes it from the world and from the city's directory.</summary>
    internal void Delete()
    {
        UnloadInteractable();
        CityData.Instance?.interactableDirectory.Remove(this);
    }
}

public sealed class FurnitureClusterLocation : Il2CppSystem.Object
{
    internal NewRoom Room;
    internal int Pieces;
    internal readonly List<GameObject> Spawned = new List<GameObject>();
    public bool loadedGeometry;

    /// <summary>Builds the cluster's furniture; some pieces are interactables, some lamps.</summary>
    public void LoadFurnitureToWorld(bool forceInstant)
    {
        if (loadedGeometry) return;
        var at = Room.middleRoomPosition;
        for (int i = 0; i < Pieces; i++)
        {
            var go = new GameObject("Furniture " + Room.roomID + "-" + i + "(Clone)");
            go.transform.position = at + new Vector3(i * 0.5f, 0, 0);
            go.transform.parent = Room.transform;
            go.AddComponent<MeshRenderer>();
            if (i % 3 == 0) go.AddComponent<Rigidbody>().sleeping = i % 2 == 0;
            if (i % 2 == 1) ObjectPoolingController.Instance.Spawn(Interactable.Create("Item"));
            if (i == 2) NewRoom.AddLamp(go, Room);
            Spawned.Add(go);
        }
        loadedGeometry = true;
    }
}

public sealed class Company : Il2CppSystem.Object
{
    internal NewAddress Address;
    internal int Staff, OpenFrom, OpenTo;

    public void UpdateOpenHoursBasedOnStaff()
    {
        OpenFrom = Staff > 3 ? 7 : 9;
        OpenTo = Math.Min(24, OpenFrom + 4 + Staff * 2);
    }
}

public sealed class SoCustomComparison : Il2CppSystem.Object
{
    public string presetName;
    public bool Equals(SoCustomComparison other) => other != null && other.presetName == presetName;
}

public sealed class NewRoom : MonoBehaviour
{
    public sealed class CullTreeEntry : Il2CppSystem.Object
    {
        public Il2List.List<int> requiredOpenDoors;
        public CullTreeEntry(Il2List.List<int> requiredOpenDoors) { this.requiredOpenDoors = requiredOpenDoors; }
    }

    // Everything a room holds; a wrapper made from a pointer reads the original's.
    private sealed class State
    {
        public int roomID, roomFloorID;
        public Vector3 worldPos, middleRoomPosition, size;
        public bool isVisible, completedTreeCull, geometryLoaded, contentsLoaded;
        public NewGameLocation location;
        public Il2List.List<FurnitureClusterLocation> furniture = new Il2List.List<FurnitureClusterLocation>();
        public Il2List.Dictionary<NewRoom, Il2List.List<CullTreeEntry>> cullingTree;
        public Il2List.HashSet<NewRoom> nonAudioOccludedRooms;
        public Il2List.HashSet<int> doorCheckSet;
        public readonly List<Door> doors = new List<Door>();
        public readonly List<Renderer> renderers = new List<Renderer>();
        public readonly List<LightController> lights = new List<LightController>();
        public int lampCount, cameraCount;
    }

    private readonly State own = new State();
    private State S => ((NewRoom)Original).own;

    public NewRoom() { }
    public NewRoom(IntPtr pointer) : base(pointer) { }

    public int roomID { get => S.roomID; set => S.roomID = value; }
    public int roomFloorID { get => S.roomFloorID; set => S.roomFloorID = value; }
    public Vector3 worldPos { get => S.worldPos; set => S.worldPos = value; }
    public Vector3 middleRoomPosition { get => S.middleRoomPosition; set => S.middleRoomPosition = value; }
    public bool isVisible { get => S.isVisible; set => S.isVisible = value; }
    public bool completedTreeCull { get => S.completedTreeCull; set => S.completedTreeCull = value; }
    public Il2List.List<FurnitureClusterLocation> furniture { get => S.furniture; set => S.furniture = value; }
    public Il2List.Dictionary<NewRoom, Il2List.List<CullTreeEntry>> cullingTree { get => S.cullingTree; set => S.cullingTree = value; }
    public Il2List.HashSet<NewRoom> nonAudioOccludedRooms { get => S.nonAudioOccludedRooms; set => S.nonAudioOccludedRooms = value; }
    public Il2List.HashSet<int> doorCheckSet { get => S.doorCheckSet; set => S.doorCheckSet = value; }
    internal NewGameLocation Location { get => S.location; set => S.location = value; }
    internal Vector3 Size { get => S.size; set => S.size = value; }
    internal List<Door> Doors => S.doors;
    internal List<Renderer> Renderers => S.renderers;
    internal List<LightController> Lights => S.lights;
    internal bool GeometryLoaded { get => S.geometryLoaded; set => S.geometryLoaded = value; }
    internal bool ContentsLoaded => S.contentsLoaded;
    internal int LampCount { get => S.lampCount; set => S.lampCount = value; }
    internal int CameraCount { get => S.cameraCount; set => S.cameraCount = value; }
    internal bool Inside(Vector3 p) =>
        Math.Abs(p.x - middleRoomPosition.x) <= Size.x / 2 + 0.05f && Math.Abs(p.z - middleRoomPosition.z) <= Size.z / 2 + 0.05f
        && Math.Abs(p.y - middleRoomPosition.y) <= Size.y / 2 + 0.05f;

    /// <summary>Shows or hides the room; a shown room with its contents not loaded is queued for them.</summary>
    public void SetVisible(bool visible, bool forceUpdate, bool immediateLoad, bool immediateLoadRoomStuff)
    {
        var s = S;
        if (visible == s.isVisible && !forceUpdate) return;
        s.isVisible = visible;
        if (visible && !s.geometryLoaded) GenerationController.Instance.LoadGeometryRoom(this);
        foreach (var r in s.renderers) r.enabled = visible;
        foreach (var l in s.lights) l.lightComponent.enabled = visible;
        if (visible && !s.contentsLoaded)
        {
            if (immediateLoadRoomStuff)
            {
                foreach (var c in s.furniture) c.LoadFurnitureToWorld(true);
                LoadRoomStuff(true);
            }
            else ObjectPoolingController.Instance.roomStuffQueuedToLoad.Add(this);
        }
    }

    /// <summary>Spawns the room's lights, cameras and door locks, which find their address's breakers.</summary>
    public void LoadRoomStuff(bool forceInstant)
    {
        var s = S;
        if (s.contentsLoaded) return;
        s.contentsLoaded = true;
        var address = s.location as NewAddress;
        for (int i = 0; i < s.lampCount; i++)
        {
            var go = new GameObject("Ceiling light " + roomID + "-" + i);
            go.transform.position = middleRoomPosition + new Vector3(i, Size.y / 2, 0);
            go.transform.parent = transform;
            var lc = go.AddComponent<LightController>();
            lc.Setup(this, address, i == 0);
        }
        for (int i = 0; i < s.cameraCount; i++)
        {
            var go = new GameObject("Security camera " + roomID);
            go.transform.parent = transform;
            go.AddComponent<SecuritySystem>().breaker = address?.GetBreakerSecurity();
        }
        foreach (var d in s.doors)
            if (!d.Open && address != null)
                Interactable.Create("Door lock " + d.Id).LoadInteractableToWorld();
        if (address != null && s.doors.Count > 0) address.GetBreakerDoors();
        ExecuteStaticBatching();
    }

    internal int StaticBatches;

    /// <summary>Counts the renderers that go into the room's static batch.</summary>
    public void ExecuteStaticBatching()
    {
        var s = S;
        int batched = 0;
        foreach (var r in s.renderers) if (r.enabled) batched++;
        foreach (var c in s.furniture) batched += c.Spawned.Count;
        ((NewRoom)Original).StaticBatches = batched;
    }

    internal static void AddLamp(GameObject go, NewRoom room)
    {
        go.name = "Table lamp(Clone)";
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.Soft;
        go.AddComponent<HDAdditionalLightData>();
    }

    // ---------------- culling tree ----------------

    internal const int TreeDepth = 4;
    internal const int RaysPerSide = 6;
    private static int generating;

    /// <summary>
    /// Works out which rooms can be seen from this one: every room within a few doors whose
    /// line of sight passes only through the rooms on the way, with the doors that must be
    /// open for it. Rooms next to this one that are not calculated yet are calculated too.
    /// </summary>
    public void GenerateCullingTree(bool forceRegen)
    {
        var s = S;
        generating++;
        try
        {
            var tree = new Il2List.Dictionary<NewRoom, Il2List.List<CullTreeEntry>>();
            var occluders = new Il2List.HashSet<NewRoom>();
            var doorChecks = new Il2List.HashSet<int>();
            foreach (var d in s.doors) doorChecks.Add(d.Id);

            var parent = new Dictionary<IntPtr, (NewRoom room, Door door)>();
            var depth = new Dictionary<IntPtr, int> { [Pointer] = 0 };
            var queue = new Queue<NewRoom>();
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var r = queue.Dequeue();
                int dr = depth[r.Pointer];
                if (dr >= TreeDepth) continue;
                foreach (var d in r.Doors)
                {
                    var o = d.Other(r);
                    if (depth.ContainsKey(o.Pointer)) continue;
                    depth[o.Pointer] = dr + 1;
                    parent[o.Pointer] = (r, d);
                    queue.Enqueue(o);
                }
            }
            foreach (var kv in parent)
            {
                var target = (NewRoom)Il2CppInterop.Runtime.NativeHeap.At(kv.Key);
                var path = new List<NewRoom> { target };
                var doors = new Il2List.List<int>();
                for (var at = kv.Key; parent.TryGetValue(at, out var step); at = step.room.Pointer)
                {
                    doors.Insert(0, step.door.Id);
                    path.Add(step.room);
                }
                if (depth[kv.Key] > 1 && !LineOfSight(this, target, path)) continue;
                var entries = new Il2List.List<CullTreeEntry>();
                entries.Add(new CullTreeEntry(doors));
                tree.Add(target, entries);
                if (depth[kv.Key] == 1) occluders.Add(target);
            }
            s.cullingTree = tree;
            s.nonAudioOccludedRooms = occluders;
            s.doorCheckSet = doorChecks;
            s.completedTreeCull = true;

            if (generating == 1)
                foreach (var d in s.doors)
                {
                    var n = d.Other(this);
                    if (!n.completedTreeCull) n.GenerateCullingTree(false);
                }
        }
        finally { generating--; }
    }

    // Rays between sample points of the two rooms, each checked every 0.25 m against the rooms
    // on the path; the target is seen when one ray stays inside them all the way.
    private static bool LineOfSight(NewRoom from, NewRoom to, List<NewRoom> path)
    {
        var box = new float[path.Count * 6];
        for (int k = 0; k < path.Count; k++)
        {
            var m = path[k].middleRoomPosition;
            var h = path[k].Size * 0.5f + new Vector3(0.05f, 0.05f, 0.05f);
            box[k * 6] = m.x - h.x; box[k * 6 + 1] = m.x + h.x;
            box[k * 6 + 2] = m.y - h.y; box[k * 6 + 3] = m.y + h.y;
            box[k * 6 + 4] = m.z - h.z; box[k * 6 + 5] = m.z + h.z;
        }
        bool seen = false;
        for (int i = 0; i < RaysPerSide * RaysPerSide; i++)
        {
            var a = Sample(from, i);
            for (int j = 0; j < RaysPerSide; j++)
            {
                var b = Sample(to, i * 7 + j * 13);
                var delta = b - a;
                int steps = Math.Max(1, (int)(delta.magnitude / 0.25f));
                int outside = 0;
                for (int k = 1; k < steps; k++)
                {
                    float t = (float)k / steps;
                    float x = a.x + delta.x * t, y = a.y + delta.y * t, z = a.z + delta.z * t;
                    bool inPath = false;
                    for (int q = 0; q < box.Length && !inPath; q += 6)
                        inPath = x >= box[q] && x <= box[q + 1] && y >= box[q + 2] && y <= box[q + 3] && z >= box[q + 4] && z <= box[q + 5];
                    if (!inPath) outside++;
                }
                if (outside == 0) seen = true;
            }
        }
        return seen;
    }

    private static Vector3 Sample(NewRoom r, int i)
    {
        float u = (i % RaysPerSide + 0.5f) / RaysPerSide - 0.5f, v = (i / RaysPerSide % RaysPerSide + 0.5f) / RaysPerSide - 0.5f;
        var m = r.middleRoomPosition;
        return new Vector3(m.x + u * r.Size.x * 0.9f, m.y, m.z + v * r.Size.z * 0.9f);
    }
}

public sealed class GenerationController : MonoBehaviour
{
    public static GenerationController Instance { get; internal set; }

    /// <summary>Builds the room's floor, ceiling and walls.</summary>
    public void LoadGeometryRoom(NewRoom room)
    {
        if (room.GeometryLoaded) return;
        string[] parts = { "Floor", "Ceiling", "Wall N", "Wall S", "Wall E", "Wall W" };
        foreach (var part in parts)
        {
            var go = new GameObject(part + " " + room.roomID);
            go.transform.parent = room.transform;
            go.transform.position = room.middleRoomPosition;
            var mr = go.AddComponent<MeshRenderer>();
            mr.enabled = room.isVisible;
            room.Renderers.Add(mr);
        }
        room.GeometryLoaded = true;
    }
}

public sealed class CityConstructor : MonoBehaviour
{
    public enum LoadState { none, generateStreets, generateBuildings, generateRooms, generateCitizens, connectRooms, setupBreakers, calculateCulling, prepareScene, done }

    public static CityConstructor Instance { get; internal set; }

    public LoadState loadState = LoadState.none;
    public string loadingText = "";
    internal string CityName, Seed;
    internal int CitizenCount, RoomCount;
    private List<NewRoom> cullingAtLoad;

    /// <summary>
    /// The game's "new game" button: a fresh scene with its controllers, and the city of that
    /// name, seed and size loaded over the next frames.
    /// </summary>
    public static CityConstructor NewGame(string cityName, string seed, int citizens, int rooms)
    {
        Scene.Create();
        var cc = Instance;
        cc.CityName = cityName;
        cc.Seed = seed;
        cc.CitizenCount = Math.Max(1, citizens);
        cc.RoomCount = Math.Max(4, rooms);
        cc.LoadCityStartNewGame();
        return cc;
    }

    public void LoadCityStartNewGame() => StartLoading();
    public void LoadSaveGame() => StartLoading();

    public void StartLoading()
    {
        SessionData.Instance.play = false;
        loadState = LoadState.generateStreets;
    }

    public void SetLoadingText(string text) => loadingText = text;

    /// <summary>One load step a frame.</summary>
    public void Update()
    {
        if (loadState == LoadState.none || loadState == LoadState.done) return;
        SetLoadingText("Loading: " + loadState);
        switch (loadState)
        {
            case LoadState.generateStreets:
                GenerateNewCity();
                break;
            case LoadState.generateBuildings:
                Generator.Buildings(this);
                break;
            case LoadState.generateRooms:
                Generator.Furnish();
                break;
            case LoadState.generateCitizens:
                Generator.Citizens(this);
                break;
            case LoadState.connectRooms:
                Generator.Lamps();
                break;
            case LoadState.setupBreakers:
                Generator.Breakers();
                break;
            case LoadState.calculateCulling:
                cullingAtLoad ??= Generator.RoomsNear(Player.Instance.currentRoom, 2);
                for (int i = 0; i < 2 && cullingAtLoad.Count > 0; i++)
                {
                    var r = cullingAtLoad[0];
                    cullingAtLoad.RemoveAt(0);
                    if (!r.completedTreeCull) r.GenerateCullingTree(false);
                }
                if (cullingAtLoad.Count > 0) return;
                break;
            case LoadState.prepareScene:
                Player.Instance.EnterRoom(Player.Instance.currentRoom, true);
                CitizenBehaviour.Instance.RoutineCheck();
                SessionData.Instance.play = true;
                break;
        }
        loadState++;
    }

    /// <summary>The city's name, size and streets; the rest follows in the later steps.</summary>
    public void GenerateNewCity() => Generator.Streets(this);
}
