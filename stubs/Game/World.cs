// Stand-in for the game's world controllers: the session clock (pause and sleep), the player
// walking from room to room, room culling, sound occlusion, the room-contents queue, lights,
// shadows and light culling, trash, and the controllers the plug-in only names (bare). Also the
// scene a new game builds, and the city generator.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Il2List = Il2CppSystem.Collections.Generic;

/// <summary>
/// Advances a session clock each frame by deltaTime times the speed multiplier over 60, and on each
/// new hour fires the citizen day and hour hooks, the trash cleanup, the company hours and the
/// sound occlusion, with a weather change every third hour. The player moves through a door every
/// 60 frames, which sends the culling controller to count occluders, build the new room's tree,
/// refresh audio occlusion and show or hide every room. Room contents, spawns, range checks and
/// light culling are each spread over frames by per-frame limits and wrapping cursors. Every
/// component finds the others through its static Instance, so Scene.Create must run before any
/// Update. Generator's steps share one seeded random source and id counters that Streets resets, so
/// Streets must come first (it also sets the player's room), and the order of later calls fixes
/// which city a name and seed give.
/// </summary>
public sealed class Game : MonoBehaviour
{
    public static Game Instance { get; internal set; }

    public float shadowFadeDistanceMultiplier { get; set; } = 1f;
    public int maxUpdateDynamicShadowsPerFrame { get; set; } = 4;
    public int lastShadowsUpdatedCount { get; set; }
    public float lightFadeDistanceMultiplier { get; set; } = 1f;
    public int sunShadowUpdateFrequency { get; set; } = 2;
    public bool overrideLightControllerShadowMode { get; set; }
    public ShadowUpdateMode shadowModeOverride { get; set; } = ShadowUpdateMode.OnDemand;
    public int dynamicShadowUpdateFrames { get; set; } = 1;
    public bool enableCustomLightCulling { get; set; } = true;
    public bool noShadowsWhenPlayerIsInDifferentGoundmapLocation { get; set; } = true;
    public int shadowsOnCitizenLOD { get; set; } = 1;
    public bool flickeringLights { get; set; } = true;
    public ShadowCastingMode roomWallShadowMode { get; set; } = ShadowCastingMode.On;
    public ShadowCastingMode roomFloorShadowMode { get; set; } = ShadowCastingMode.Off;
    public ShadowCastingMode roomCeilingShadowMode { get; set; } = ShadowCastingMode.On;
    public ShadowCastingMode airDuctShadowMode { get; set; } = ShadowCastingMode.Off;
}

public sealed class GameplayControls : MonoBehaviour
{
    public static GameplayControls Instance { get; internal set; }
    public float routineUpdateFrequency = 2f;
    public float gameWorldUpdateFrequency = 5f;
}

/// <summary>The session clock: one real second is one game minute, times the speed.</summary>
public sealed class SessionData : MonoBehaviour
{
    public enum TimeSpeed { slow, normal, fast, veryFast }

    public static SessionData Instance { get; internal set; }
    internal const float SleepMultiplier = 30f;

    public bool play;
    public float currentTimeMultiplier = 1f;
    public TimeSpeed currentTimeSpeed = TimeSpeed.normal;
    public float gameTime = 7.8f;
    public int hour = 7, day = 1;
    public float weather, wetness, wind;
    internal bool Sleeping;
    internal byte[] FrameScratch;
    private float skyTarget, physicsSync;

    public void Update()
    {
        // The game allocates every frame (UI text, event data), so collections keep coming.
        FrameScratch = new byte[64 * 1024];
        if (!play) return;
        gameTime += Time.deltaTime * currentTimeMultiplier / 60f;
        SetSceneVisuals();
        ExecuteSyncPhysics();
        int h = (int)gameTime;
        if (h == hour) return;
        hour = h;
        if (hour % 24 == 0) { day++; CitizenBehaviour.Instance.OnDayChange(); }
        CitizenBehaviour.Instance.OnHourChange();
        CleanupController.Instance.TrashUpdate();
        foreach (var c in CityData.Instance.Companies) c.UpdateOpenHoursBasedOnStaff();
        AudioController.Instance.UpdateAllLoopingSoundOcclusion();
        SetSceneProfile();
        UpdateSkyboxGraidentTargets();
        if (hour % 3 == 0) { ExecuteWeatherChange(); ExecuteWetnessChange(); ExecuteWindChange(); }
    }

    internal void ToggleSleep()
    {
        Sleeping = !Sleeping;
        currentTimeMultiplier = Sleeping ? SleepMultiplier : 1f;
        currentTimeSpeed = Sleeping ? TimeSpeed.veryFast : TimeSpeed.normal;
    }

    public void ExecuteWeatherChange() => weather = (hour * 37 + day * 11) % 100 / 100f;
    public void ExecuteWetnessChange() => wetness = Math.Max(0, weather - 0.5f) * 2f;
    public void ExecuteWindChange() => wind = (hour * 13 + day * 7) % 100 / 100f;
    public void SetSceneVisuals() => skyTarget = (float)Math.Sin(gameTime / 24f * Math.PI * 2);
    public void UpdateSkyboxGraidentTargets() => skyTarget = Math.Clamp(skyTarget, -1f, 1f);
    public void ExecuteSyncPhysics() => physicsSync = Time.deltaTime;
    public void SetSceneProfile() => skyTarget *= 0.5f;
}

/// <summary>The game's own keys: Escape pauses and resumes, Z goes to sleep and wakes.</summary>
public sealed class InputController : MonoBehaviour
{
    public static InputController Instance { get; internal set; }
    public const KeyCode SleepKey = KeyCode.Z;

    public void Update()
    {
        var sd = SessionData.Instance;
        if (sd == null || CityConstructor.Instance.loadState != CityConstructor.LoadState.done) return;
        if (Input.GetKeyDown(KeyCode.Escape)) sd.play = !sd.play;
        if (Input.GetKeyDown(SleepKey) && sd.play) sd.ToggleSleep();
    }
}

/// <summary>The player walks to a neighbouring room every so many frames while playing and awake.</summary>
public sealed class Player : MonoBehaviour
{
    public static Player Instance { get; internal set; }
    internal const int FramesPerRoom = 60;

    public NewRoom currentRoom;
    private NewRoom previousRoom;
    private int framesInRoom;
    private bool immediate;
    internal System.Random Walk;

    public void Update()
    {
        var sd = SessionData.Instance;
        if (!sd.play || sd.Sleeping || currentRoom == null) return;
        if (++framesInRoom < FramesPerRoom) return;
        var doors = currentRoom.Doors;
        if (doors.Count == 0) return;
        var next = doors[Walk.Next(doors.Count)].Other(currentRoom);
        if (previousRoom != null && next.Pointer == previousRoom.Pointer && doors.Count > 1)
            next = doors[Walk.Next(doors.Count)].Other(currentRoom);
        EnterRoom(next, false);
    }

    public void LateUpdate() => transform.position = currentRoom != null ? currentRoom.middleRoomPosition : transform.position;

    internal void EnterRoom(NewRoom room, bool now)
    {
        previousRoom = currentRoom;
        currentRoom = room;
        framesInRoom = 0;
        transform.position = room.middleRoomPosition;
        immediate = now;
        UpdateCulling();
    }

    public void UpdateCulling() => GeometryCullingController.Instance.UpdateCullingForRoom(currentRoom, immediate);
}

public sealed class CameraController : MonoBehaviour
{
    public static CameraController Instance { get; internal set; }
    public void LateUpdate()
    {
        var p = Player.Instance;
        if (p != null) transform.position = p.transform.position + new Vector3(0, 0.6f, 0);
    }
}

public sealed class GeometryCullingController : MonoBehaviour
{
    public static GeometryCullingController Instance { get; internal set; }
    internal const int BackgroundEveryFrames = 30;

    public bool backgroundCachingEnabled = true;
    public int roomsCalculated;
    public Il2List.List<NewRoom> toCalculateList = new Il2List.List<NewRoom>();
    public bool asyncCullingTreeActive;
    internal NewRoom CurrentRoom;
    internal int DynamicOccluders;

    /// <summary>The background pass: another room's tree every so many frames while playing.</summary>
    public void Update()
    {
        if (!SessionData.Instance.play || !backgroundCachingEnabled || Time.frameCount % BackgroundEveryFrames != 0) return;
        while (toCalculateList.Count > 0)
        {
            var r = toCalculateList[0];
            toCalculateList.RemoveAt(0);
            if (r.completedTreeCull) continue;
            r.GenerateCullingTree(false);
            roomsCalculated++;
            break;
        }
    }

    public void UpdateCullingForRoom(NewRoom room, bool immediate)
    {
        CurrentRoom = room;
        GenerateDynamicCulling();
        if (!room.completedTreeCull) room.GenerateCullingTree(false);
        AudioController.Instance.UpdateAllLoopingSoundOcclusion();
        ExecuteCurrentCullingTree(immediate);
    }

    /// <summary>Counts the citizens in the current room's neighbours that block the view.</summary>
    public void GenerateDynamicCulling()
    {
        int n = 0;
        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++)
            if (dir[i].Room.Pointer == CurrentRoom.Pointer) n++;
        DynamicOccluders = n;
    }

    /// <summary>Shows the current room and the tree's rooms whose doors are open, and hides every other room.</summary>
    public void ExecuteCurrentCullingTree(bool immediate)
    {
        var room = CurrentRoom;
        if (room == null) return;
        var show = new HashSet<IntPtr> { room.Pointer };
        var tree = room.cullingTree;
        if (tree != null)
            foreach (var kv in tree)
                foreach (var entry in kv.Value)
                {
                    bool open = true;
                    foreach (var d in entry.requiredOpenDoors) open &= Door.IsOpen(d);
                    if (open) { show.Add(kv.Key.Pointer); break; }
                }
        var all = CityData.Instance.roomDirectory;
        for (int i = 0; i < all.Count; i++)
        {
            var r = all[i];
            bool want = show.Contains(r.Pointer);
            if (want != r.isVisible) r.SetVisible(want, false, immediate, immediate);
        }
    }
}

/// <summary>Looping sounds (one in every other room), muffled unless their room is open to the player's.</summary>
public sealed class AudioController : MonoBehaviour
{
    public static AudioController Instance { get; internal set; }
    internal sealed class Loop { public NewRoom Room; public float Occlusion; }
    internal readonly List<Loop> Loops = new List<Loop>();
    internal int Updates;

    public void UpdateAllLoopingSoundOcclusion()
    {
        var here = Player.Instance?.currentRoom;
        if (here == null) return;
        var open = here.nonAudioOccludedRooms;
        foreach (var l in Loops)
        {
            bool direct = l.Room.Pointer == here.Pointer || open != null && open.Contains(l.Room);
            float d = Vector3.Distance(l.Room.middleRoomPosition, here.middleRoomPosition);
            l.Occlusion = direct ? 0f : Math.Min(1f, 0.3f + d / 40f);
        }
        Updates++;
    }
}

/// <summary>Spawns objects a few a frame and loads queued rooms' contents, roomsLoadedPerFrame a frame.</summary>
public sealed class ObjectPoolingController : MonoBehaviour
{
    public static ObjectPoolingController Instance { get; internal set; }

    public bool useGradualSpawning = true;
    public int loadNewObjectPerFrame = 4;
    public int loadPooledObjectPerFrame = 8;
    public bool usePooling = true;
    public int maximumInteractablePoolCache = 500;
    public int interactablesCurrentlyPooled;
    public bool useRange = true;
    public int maximumRangeCheckingPerFrame = 50;
    public bool allowGradualRoomLoading = true;
    public int roomsLoadedPerFrame = 1;
    public int roomStuffToLoad;
    public bool roomCacheLimit = true;
    public int maxRoomCache = 30;
    public int interactablesToLoadCount;
    public Il2List.HashSet<NewRoom> roomStuffQueuedToLoad = new Il2List.HashSet<NewRoom>();
    private readonly List<Interactable> toSpawn = new List<Interactable>();
    private int rangeCursor;
    internal int InRange;

    internal void Spawn(Interactable it) => toSpawn.Add(it);

    public void LateUpdate()
    {
        ExecuteInteractableCheckingPool();
        ExecuteFurnitureCheckingPool();
        if (allowGradualRoomLoading)
            for (int n = 0; n < roomsLoadedPerFrame && roomStuffQueuedToLoad.Count > 0; n++)
            {
                NewRoom room = null;
                foreach (var r in roomStuffQueuedToLoad) { room = r; break; }
                foreach (var c in room.furniture) c.LoadFurnitureToWorld(false);
                room.LoadRoomStuff(false);
                roomStuffQueuedToLoad.Remove(room);
            }
        roomStuffToLoad = roomStuffQueuedToLoad.Count;
    }

    public void ExecuteInteractableCheckingPool()
    {
        int n = useGradualSpawning ? Math.Min(loadNewObjectPerFrame, toSpawn.Count) : toSpawn.Count;
        for (int i = 0; i < n; i++) toSpawn[i].LoadInteractableToWorld();
        toSpawn.RemoveRange(0, n);
        interactablesToLoadCount = toSpawn.Count;
    }

    /// <summary>Range checks: how many loaded rooms' furniture is near the camera, a slice a frame.</summary>
    public void ExecuteFurnitureCheckingPool()
    {
        var rooms = CityData.Instance?.roomDirectory;
        var cam = Camera.main;
        if (!useRange || rooms == null || rooms.Count == 0 || cam == null) return;
        var at = cam.transform.position;
        for (int i = 0; i < Math.Min(maximumRangeCheckingPerFrame, rooms.Count); i++)
        {
            var r = rooms[rangeCursor++ % rooms.Count];
            if (r.ContentsLoaded && Vector3.Distance(r.middleRoomPosition, at) < 40f) InRange++;
        }
    }
}

public sealed class LightController : MonoBehaviour
{
    public Light lightComponent;
    public HDAdditionalLightData hdrpLightData;
    public bool isSetup;
    public bool useShadows;
    internal NewRoom Room;
    internal Interactable Breaker;
    internal const float BaseShadowFade = 30f;
    internal bool Queued, Culled;

    internal void Setup(NewRoom room, NewAddress address, bool shadows)
    {
        Room = room;
        lightComponent = gameObject.AddComponent<Light>();
        lightComponent.type = LightType.Point;
        lightComponent.shadows = shadows ? LightShadows.Soft : LightShadows.None;
        useShadows = shadows;
        hdrpLightData = gameObject.AddComponent<HDAdditionalLightData>();
        hdrpLightData.shadowUpdateMode = ShadowUpdateMode.OnDemand;
        Breaker = address?.GetBreakerLights();
        isSetup = true;
        UpdateFadeDistances();
        room.Lights.Add(this);
        lightComponent.enabled = room.isVisible;
        var lcc = LightCullingController.Instance;
        lcc.lightsToCheck.Add(this);
        lcc.notCulled.Add(this);
    }

    public void UpdateFadeDistances() => hdrpLightData.shadowFadeDistance = BaseShadowFade * Game.Instance.shadowFadeDistanceMultiplier;

    /// <summary>Asks for a shadow map update while the camera is within the shadow fade distance.</summary>
    public void Update()
    {
        if (!useShadows || Queued || !lightComponent.enabled) return;
        var cam = Camera.main;
        if (cam == null || Vector3.Distance(cam.transform.position, transform.position) > hdrpLightData.shadowFadeDistance) return;
        Queued = true;
        CitizenBehaviour.Instance.lightUpdateQueue.Add(this);
    }
}

/// <summary>Checks lightsToCheckPerFrame lights a frame and turns off those in hidden or far rooms.</summary>
public sealed class LightCullingController : MonoBehaviour
{
    public static LightCullingController Instance { get; internal set; }
    public int lightsToCheckPerFrame = 10;
    public Il2List.List<LightController> lightsToCheck = new Il2List.List<LightController>();
    public Il2List.List<LightController> culledLights = new Il2List.List<LightController>();
    public Il2List.List<LightController> notCulled = new Il2List.List<LightController>();
    private int cursor;

    public void Update()
    {
        var cam = Camera.main;
        if (lightsToCheck.Count == 0 || cam == null) return;
        var at = cam.transform.position;
        for (int i = 0; i < Math.Min(lightsToCheckPerFrame, lightsToCheck.Count); i++)
        {
            var lc = lightsToCheck[cursor++ % lightsToCheck.Count];
            bool cull = !lc.Room.isVisible || Vector3.Distance(at, lc.transform.position) > 60f;
            if (cull == lc.Culled) continue;
            lc.Culled = cull;
            (cull ? notCulled : culledLights).Remove(lc);
            (cull ? culledLights : notCulled).Add(lc);
            lc.lightComponent.enabled = !cull;
        }
    }
}

/// <summary>Trash piles up as citizens drop it; the hourly cleanup deletes what is over the limit.</summary>
public sealed class CleanupController : MonoBehaviour
{
    public static CleanupController Instance { get; internal set; }
    internal const int Limit = 250;
    public Il2List.List<Interactable> trash = new Il2List.List<Interactable>();
    public int trashRemovedLastUpdate;

    public void TrashUpdate()
    {
        int excess = Math.Max(0, trash.Count - Limit);
        for (int i = 0; i < excess; i++)
        {
            trash[0].Delete();
            trash.RemoveAt(0);
        }
        trashRemovedLastUpdate = excess;
    }
}

public sealed class MurderController : MonoBehaviour { public void Update() { } }
public sealed class InteractionController : MonoBehaviour { public void Update() { } }
public sealed class InterfaceController : MonoBehaviour { public void Update() { } }
public sealed class FirstPersonItemController : MonoBehaviour { public void Update() { } }
public sealed class StatusController : MonoBehaviour { public void Update() { } }
public sealed class GameMessageController : MonoBehaviour { public void Update() { } }
public sealed class MapController : MonoBehaviour { public void Update() { } }
public sealed class CasePanelController : MonoBehaviour { public void Update() { } }
public sealed class MeshPoolingController : MonoBehaviour { public void Update() { } }
public sealed class MusicController : MonoBehaviour { public void Update() { } }
public sealed class PlayerApartmentController : MonoBehaviour { public void Update() { } }
public sealed class InteractableController : MonoBehaviour { public void Update() { } }
public sealed class SpeechController : MonoBehaviour { public void Update() { } }
public sealed class SpeechBubbleController : MonoBehaviour { public void Update() { } }
public sealed class NeonSignController : MonoBehaviour { public void Update() { } }

public sealed class SecuritySystem : MonoBehaviour
{
    internal Interactable breaker;
    public void Update() { }
}

/// <summary>What a new game builds: a fresh scene with the game's controllers.</summary>
internal static class Scene
{
    internal static void Create()
    {
        Engine.UnloadScene();
        var go = new GameObject("Game");
        CityConstructor.Instance = go.AddComponent<CityConstructor>();
        SessionData.Instance = go.AddComponent<SessionData>();
        InputController.Instance = go.AddComponent<InputController>();
        Game.Instance = go.AddComponent<Game>();
        GameplayControls.Instance = go.AddComponent<GameplayControls>();
        CityData.Instance = go.AddComponent<CityData>();
        GenerationController.Instance = go.AddComponent<GenerationController>();
        PathFinder.Instance = go.AddComponent<PathFinder>();
        GeometryCullingController.Instance = go.AddComponent<GeometryCullingController>();
        CitizenBehaviour.Instance = go.AddComponent<CitizenBehaviour>();
        LightCullingController.Instance = go.AddComponent<LightCullingController>();
        ObjectPoolingController.Instance = go.AddComponent<ObjectPoolingController>();
        AudioController.Instance = go.AddComponent<AudioController>();
        CleanupController.Instance = go.AddComponent<CleanupController>();
        go.AddComponent<MurderController>();
        go.AddComponent<InteractionController>();
        go.AddComponent<InterfaceController>();
        go.AddComponent<FirstPersonItemController>();
        go.AddComponent<StatusController>();
        go.AddComponent<GameMessageController>();
        go.AddComponent<MapController>();
        go.AddComponent<CasePanelController>();
        go.AddComponent<MeshPoolingController>();
        go.AddComponent<MusicController>();
        go.AddComponent<PlayerApartmentController>();
        Player.Instance = new GameObject("Player").AddComponent<Player>();
        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        CameraController.Instance = cam.AddComponent<CameraController>();
    }
}

/// <summary>Builds the city from its name and seed: the same name and seed give the same city.</summary>
internal static class Generator
{
    private static System.Random rng;
    private static int nextRoomId, nextFloorId, nextDoorId;

    private static int Hash(string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)(h & 0x7fffffff);
    }

    private static T Location<T>(string name) where T : NewGameLocation
    {
        var loc = new GameObject(name).AddComponent<T>();
        loc.nullRoom = Room(loc, "null room", Vector3.zero, new Vector3(0, 0, 0), 0, false);
        return loc;
    }

    private static NewRoom Room(NewGameLocation loc, string name, Vector3 middle, Vector3 size, int floorId, bool inDictionary)
    {
        var cd = CityData.Instance;
        var r = new GameObject(name).AddComponent<NewRoom>();
        r.roomID = nextRoomId++;
        r.roomFloorID = floorId;
        r.middleRoomPosition = middle;
        r.worldPos = middle - size * 0.5f;
        r.Size = size;
        r.Location = loc;
        r.transform.position = middle;
        cd.roomDirectory.Add(r);
        if (inDictionary) cd.roomDictionary.Add(r.roomID, r);
        if (size.x > 0)
        {
            loc.rooms.Add(r);
            GeometryCullingController.Instance.toCalculateList.Add(r);
        }
        return r;
    }

    private static void Connect(NewRoom a, NewRoom b)
    {
        var d = new Door { Id = nextDoorId++, A = a, B = b };
        a.Doors.Add(d);
        b.Doors.Add(d);
        CityData.Instance.Doors.Add(d);
    }

    internal static void Streets(CityConstructor cc)
    {
        var cd = CityData.Instance;
        cd.cityName = cc.CityName;
        cd.seed = cc.Seed;
        rng = new System.Random(Hash(cc.CityName + "|" + cc.Seed));
        nextRoomId = nextFloorId = nextDoorId = 1;
        int streets = Math.Max(2, cc.RoomCount / 12 + 1);
        cd.citySize = new Vector2(streets * 30, 40);
        NewRoom last = null;
        for (int s = 0; s < streets; s++)
        {
            var st = Location<StreetController>("Street " + s);
            var room = Room(st, "Street " + s, new Vector3(s * 30 + 15, 1.5f, 0), new Vector3(30, 3, 8), 0, false);
            if (last != null) Connect(last, room);
            last = room;
            cd.streetDirectory.Add(st);
        }
        Player.Instance.currentRoom = cd.streetDirectory[0].rooms[0];
        Player.Instance.Walk = new System.Random(Hash(cc.Seed + "|walk"));
    }

    internal static void Buildings(CityConstructor cc)
    {
        var cd = CityData.Instance;
        int made = 0;
        for (int b = 0; made < cc.RoomCount && b < cd.streetDirectory.Count * 2; b++)
        {
            var street = cd.streetDirectory[b / 2].rooms[0];
            float side = b % 2 == 0 ? 8f : -8f;
            int floors = 1 + rng.Next(3);
            List<NewRoom> below = null;
            for (int f = 0; f < floors && made < cc.RoomCount; f++)
            {
                var floor = new GameObject("Floor " + nextFloorId).AddComponent<NewFloor>();
                int floorId = nextFloorId++;
                int addresses = 1 + rng.Next(2);
                var entrances = new List<NewRoom>();
                for (int a = 0; a < addresses; a++)
                {
                    var address = Location<NewAddress>($"Address {b}-{f}-{a}");
                    address.floor = floor;
                    cd.gameLocationDirectory.Add(address);
                    if (rng.Next(3) == 0) cd.Companies.Add(new Company { Address = address, Staff = 1 + rng.Next(8) });
                    int n = 2 + rng.Next(3);
                    float width = 15f / n;
                    NewRoom prev = null;
                    for (int k = 0; k < n; k++)
                    {
                        var middle = new Vector3(b / 2 * 30 + a * 15 + width * (k + 0.5f), f * 3 + 1.5f, side);
                        var r = Room(address, $"Room {b}-{f}-{a}-{k}", middle, new Vector3(width, 3, 8), floorId, true);
                        if (prev != null) Connect(prev, r);
                        prev = r;
                        made++;
                        if (k == 0) entrances.Add(r);
                    }
                    if (f == 0) Connect(street, entrances[a]);
                    else Connect(below[Math.Min(a, below.Count - 1)], entrances[a]);
                }
                below = entrances;
            }
        }
    }

    internal static void Furnish()
    {
        var cd = CityData.Instance;
        var audio = AudioController.Instance;
        foreach (var r in cd.roomDictionary)
        {
            var room = r.Value;
            int clusters = 1 + rng.Next(3);
            for (int c = 0; c < clusters; c++)
                room.furniture.Add(new FurnitureClusterLocation { Room = room, Pieces = 2 + rng.Next(4) });
            room.LampCount = 1 + rng.Next(2);
            room.CameraCount = rng.Next(5) == 0 ? 1 : 0;
            if (room.roomID % 2 == 0) audio.Loops.Add(new AudioController.Loop { Room = room });
        }
    }

    internal static void Citizens(CityConstructor cc)
    {
        string[] first = { "Ada", "Bo", "Cai", "Dara", "Eli", "Fen", "Gus", "Hana", "Ivo", "Juno" };
        string[] last = { "Marsh", "Quill", "Rook", "Slate", "Thorn", "Vale", "Wren", "Yates" };
        var cd = CityData.Instance;
        var homes = new List<NewRoom>();
        foreach (var kv in cd.roomDictionary) homes.Add(kv.Value);
        for (int i = 0; i < cc.CitizenCount; i++)
        {
            var go = new GameObject("Citizen " + i);
            var c = go.AddComponent<Citizen>();
            c.citizenName = first[rng.Next(first.Length)] + " " + last[rng.Next(last.Length)];
            c.Home = c.Room = homes[rng.Next(homes.Count)];
            go.transform.position = c.Room.middleRoomPosition;
            go.AddComponent<SkinnedMeshRenderer>();
            if (i % 25 == 0) go.AddComponent<SpeechController>();
            c.ai = go.AddComponent<NewAIController>();
            c.ai.Setup(c, new System.Random(rng.Next()));
            cd.citizenDirectory.Add(c);
        }
        var trash = CleanupController.Instance.trash;
        for (int i = 0; i < CleanupController.Limit + 20; i++) trash.Add(Interactable.Create("Trash"));
    }

    /// <summary>Street lamps, a sun and neon signs: lights that no LightController owns.</summary>
    internal static void Lamps()
    {
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.shadows = LightShadows.Soft;
        sun.gameObject.AddComponent<HDAdditionalLightData>();
        foreach (var st in CityData.Instance.streetDirectory)
        {
            var street = st.rooms[0];
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("Street lamp(Clone)");
                go.transform.parent = street.transform;
                go.transform.position = street.middleRoomPosition + new Vector3(i * 10 - 10, 2, 3);
                var l = go.AddComponent<Light>();
                l.type = LightType.Spot;
                l.shadows = LightShadows.Soft;
                go.AddComponent<HDAdditionalLightData>();
            }
            new GameObject("Neon sign").AddComponent<NeonSignController>();
        }
    }

    /// <summary>Breaker boxes: every floor has one of each kind; about half the addresses have their own.</summary>
    internal static void Breakers()
    {
        var cd = CityData.Instance;
        var floors = new HashSet<IntPtr>();
        foreach (var loc in cd.gameLocationDirectory)
        {
            if (loc is not NewAddress a) continue;
            var f = a.floor;
            if (floors.Add(f.Pointer))
            {
                f.breakerSecurityID = Interactable.Create("Breaker box (security)").id;
                f.breakerDoorsID = Interactable.Create("Breaker box (doors)").id;
                f.breakerLightsID = Interactable.Create("Breaker box (lights)").id;
            }
            if (rng.Next(2) == 0)
            {
                a.breakerSecurityID = Interactable.Create("Breaker box (security)").id;
                a.breakerDoorsID = Interactable.Create("Breaker box (doors)").id;
                a.breakerLightsID = Interactable.Create("Breaker box (lights)").id;
            }
        }
    }

    internal static List<NewRoom> RoomsNear(NewRoom start, int depth)
    {
        var seen = new HashSet<IntPtr> { start.Pointer };
        var result = new List<NewRoom> { start };
        for (int i = 0, level = 0, end = 1; i < result.Count && level < depth; i++)
        {
            foreach (var d in result[i].Doors)
            {
                var o = d.Other(result[i]);
                if (seen.Add(o.Pointer)) result.Add(o);
            }
            if (i == end - 1) { level++; end = result.Count; }
        }
        return result;
    }
}
