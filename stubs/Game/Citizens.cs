// Stand-in for the game's citizens: the AI scheduler (AITicksPerFrame decisions a frame from the
// queue), the tiers by distance from the player, the frequent movement ticks, the decisions
// themselves (goal, route, trash) and the path finder. Plain bodies that do real work.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic;

public class Human : MonoBehaviour
{
    public string citizenName;
}

public sealed class Citizen : Human
{
    public bool visible;
    public NewAIController ai;
    internal NewRoom Room, Home;
}

public sealed class NewAIAction : Il2CppSystem.Object
{
    public string name;
}

/// <summary>A goal picks where to go next: the candidate room with the shortest route.</summary>
public sealed class NewAIGoal : Il2CppSystem.Object
{
    public string name;
    internal NewAIController Ai;
    internal int Candidates;

    public void AITick()
    {
        var ai = Ai;
        var c = ai.Citizen;
        var rooms = CityData.Instance.roomDirectory;
        NewRoom best = null;
        int bestLength = int.MaxValue;
        for (int i = 0; i < Candidates; i++)
        {
            var r = name == "Go home" ? c.Home : rooms[ai.Rng.Next(rooms.Count)];
            if (r.Size.x <= 0) continue;
            int length = PathFinder.Instance.GetPath(c.Room, r);
            if (length >= 0 && length < bestLength) { best = r; bestLength = length; }
        }
        ai.Destination = best ?? c.Room;
        ai.currentAction = ai.Actions[ai.Rng.Next(ai.Actions.Length)];
    }
}

public sealed class NewAIController : MonoBehaviour
{
    public enum AITickRate { VeryHigh, High, Medium, Low, VeryLow }

    public AITickRate tickRate = AITickRate.VeryLow;
    public Human human;
    public NewAIGoal currentGoal;
    public NewAIAction currentAction;
    internal Citizen Citizen;
    internal System.Random Rng;
    internal NewRoom Destination;
    internal bool Queued;
    internal float DueAt;
    internal NewAIGoal[] Goals;
    internal NewAIAction[] Actions;
    internal int Decisions;

    internal static float Interval(AITickRate t) => t switch
    {
        AITickRate.VeryHigh => 0.5f, AITickRate.High => 1f, AITickRate.Medium => 3f, AITickRate.Low => 6f, _ => 12f,
    };

    internal void Setup(Citizen c, System.Random rng)
    {
        Citizen = c;
        human = c;
        Rng = rng;
        Goals = new[]
        {
            new NewAIGoal { name = "Go to work", Ai = this, Candidates = 12 },
            new NewAIGoal { name = "Go home", Ai = this, Candidates = 1 },
            new NewAIGoal { name = "Eat out", Ai = this, Candidates = 16 },
            new NewAIGoal { name = "Investigate noise", Ai = this, Candidates = 400 },
        };
        Actions = new[] { new NewAIAction { name = "Walk" }, new NewAIAction { name = "Use door" }, new NewAIAction { name = "Sit" } };
        DueAt = (float)rng.NextDouble() * 12f;
    }

    /// <summary>One decision: choose a goal and plan its route; now and then drop some trash.</summary>
    public void AITick()
    {
        Decisions++;
        DueAt = CitizenBehaviour.Instance.GameSeconds + Interval(tickRate);
        int roll = Rng.Next(200);
        currentGoal = roll == 0 ? Goals[3] : Goals[roll % 3];
        currentGoal.AITick();
        if (Rng.Next(12) == 0) CleanupController.Instance.trash.Add(Interactable.Create("Trash"));
    }

    /// <summary>Moves the citizen a step towards where it is going.</summary>
    public void FrequentUpdate()
    {
        var c = Citizen;
        if (Destination == null || c.Room == null) return;
        var at = c.transform.position;
        var to = Destination.middleRoomPosition;
        var step = to - at;
        float d = step.magnitude;
        if (d < 1f)
        {
            c.Room = Destination;
            Destination = null;
            return;
        }
        c.transform.position = at + step * (Math.Min(1.4f, d) / d);
    }
}

public sealed class CitizenBehaviour : MonoBehaviour
{
    public static CitizenBehaviour Instance { get; internal set; }
    internal const float FrequentTickSeconds = 0.2f;

    public int AITicksPerFrame = 20;
    public int aiTickBacklog;
    public int executionsThisFrame;
    public int visibleHumans;
    public int frequentTickCounter = 1;
    public Il2List.List<NewAIController> veryHighTickRate = new Il2List.List<NewAIController>();
    public Il2List.List<NewAIController> highTickRate = new Il2List.List<NewAIController>();
    public Il2List.List<NewAIController> mediumTickRate = new Il2List.List<NewAIController>();
    public Il2List.List<NewAIController> lowTickRate = new Il2List.List<NewAIController>();
    public Il2List.List<NewAIController> veryLowTickRate = new Il2List.List<NewAIController>();
    public Il2List.List<NewAIController> updateList = new Il2List.List<NewAIController>();
    public Il2List.List<LightController> lightUpdateQueue = new Il2List.List<LightController>();
    internal float GameSeconds;
    private float routineTimer, worldTimer, frequentTimer;
    private int routineCursor;
    internal long FrequentUpdatesRun;

    /// <summary>The scheduler: queues the citizens whose decision is due, then runs them while the count allows.</summary>
    public void Update()
    {
        var sd = SessionData.Instance;
        if (sd == null || !sd.play) return;
        float dt = Time.deltaTime * sd.currentTimeMultiplier;
        GameSeconds += dt;
        var gp = GameplayControls.Instance;
        if ((routineTimer += dt) >= gp.routineUpdateFrequency) { routineTimer = 0; RoutineCheck(); }
        if ((worldTimer += dt) >= gp.gameWorldUpdateFrequency) { worldTimer = 0; GameWorldCheck(); }

        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++)
        {
            var ai = dir[i].ai;
            if (ai.enabled && !ai.Queued && ai.DueAt <= GameSeconds) Enqueue(ai);
        }
        executionsThisFrame = 0;
        while (executionsThisFrame < AITicksPerFrame && updateList.Count > 0)
        {
            var ai = updateList[0];
            updateList.RemoveAt(0);
            ai.Queued = false;
            ai.AITick();
            executionsThisFrame++;
        }
        aiTickBacklog = updateList.Count;
        LightLevelLoop();
    }

    private void Enqueue(NewAIController ai)
    {
        ai.Queued = true;
        updateList.Add(ai);
    }

    /// <summary>Sorts citizens into tiers by distance from the player; a slice of them re-plans their routine.</summary>
    public void RoutineCheck()
    {
        var here = Player.Instance.currentRoom;
        var dir = CityData.Instance.citizenDirectory;
        if (here == null || dir.Count == 0) return;
        veryHighTickRate.Clear(); highTickRate.Clear(); mediumTickRate.Clear(); lowTickRate.Clear(); veryLowTickRate.Clear();
        int seen = 0;
        for (int i = 0; i < dir.Count; i++)
        {
            var c = dir[i];
            float d = Vector3.Distance(c.transform.position, here.middleRoomPosition);
            var tier = c.Room.Pointer == here.Pointer ? NewAIController.AITickRate.VeryHigh
                : c.Room.isVisible && d < 20f ? NewAIController.AITickRate.High
                : d < 45f ? NewAIController.AITickRate.Medium
                : d < 90f ? NewAIController.AITickRate.Low : NewAIController.AITickRate.VeryLow;
            c.ai.tickRate = tier;
            (tier switch
            {
                NewAIController.AITickRate.VeryHigh => veryHighTickRate,
                NewAIController.AITickRate.High => highTickRate,
                NewAIController.AITickRate.Medium => mediumTickRate,
                NewAIController.AITickRate.Low => lowTickRate,
                _ => veryLowTickRate,
            }).Add(c.ai);
            c.visible = c.Room.isVisible && d < 30f;
            if (c.visible) seen++;
        }
        visibleHumans = seen;
        for (int i = 0; i < Math.Max(1, dir.Count / 6); i++)
        {
            var ai = dir[routineCursor++ % dir.Count].ai;
            if (!ai.Queued) Enqueue(ai);
        }
    }

    /// <summary>Companies take on and lose staff.</summary>
    public void GameWorldCheck()
    {
        foreach (var c in CityData.Instance.Companies)
            c.Staff = Math.Max(1, c.Staff + (c.Address.rooms.Count + (int)GameSeconds) % 3 - 1);
    }

    /// <summary>Every citizen re-plans at the turn of the hour.</summary>
    public void OnHourChange()
    {
        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++)
            if (!dir[i].ai.Queued) Enqueue(dir[i].ai);
    }

    public void OnDayChange()
    {
        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++) dir[i].ai.Decisions = 0;
    }

    /// <summary>Renders the queued shadow maps, at most maxUpdateDynamicShadowsPerFrame a frame.</summary>
    public void LightLevelLoop()
    {
        var game = Game.Instance;
        int done = 0;
        while (done < game.maxUpdateDynamicShadowsPerFrame && lightUpdateQueue.Count > 0)
        {
            var lc = lightUpdateQueue[0];
            lightUpdateQueue.RemoveAt(0);
            lc.Queued = false;
            RenderShadowMap(lc);
            done++;
        }
        game.lastShadowsUpdatedCount = done;
    }

    internal const int ShadowMapSize = 48;

    // A depth map from the light: for each direction of a grid over the sphere, how far the light
    // reaches inside its room.
    private static float RenderShadowMap(LightController lc)
    {
        var room = lc.Room;
        var at = lc.transform.position;
        float sum = 0;
        for (int i = 0; i < ShadowMapSize * ShadowMapSize; i++)
        {
            double azimuth = i % ShadowMapSize * Math.PI * 2 / ShadowMapSize;
            double elevation = (i / ShadowMapSize + 0.5) * Math.PI / ShadowMapSize - Math.PI / 2;
            var dir = new Vector3((float)(Math.Cos(elevation) * Math.Cos(azimuth)), (float)Math.Sin(elevation), (float)(Math.Cos(elevation) * Math.Sin(azimuth)));
            float t = 0;
            while (t < 12f && room.Inside(at + dir * t)) t += 0.1f;
            sum += t;
        }
        return sum;
    }

    /// <summary>
    /// Visible citizens move every frame; on every frequent tick (0.2 s) that is a multiple of 17
    /// the Medium-tier citizens that are not visible move, on a multiple of 11 the Low-tier ones.
    /// </summary>
    public void LateUpdate()
    {
        var sd = SessionData.Instance;
        if (sd == null || !sd.play) return;
        for (int i = 0; i < highTickRate.Count; i++) if (highTickRate[i].Citizen.visible) highTickRate[i].FrequentUpdate();
        for (int i = 0; i < veryHighTickRate.Count; i++) veryHighTickRate[i].FrequentUpdate();
        if ((frequentTimer += Time.deltaTime) < FrequentTickSeconds) return;
        frequentTimer -= FrequentTickSeconds;
        var dir = CityData.Instance.citizenDirectory;
        bool medium = frequentTickCounter % 17 == 0, low = frequentTickCounter % 11 == 0;
        if (medium || low)
            for (int i = 0; i < dir.Count; i++)
            {
                var c = dir[i];
                if (c.visible || !c.ai.enabled) continue;
                if (medium && c.ai.tickRate == NewAIController.AITickRate.Medium || low && c.ai.tickRate == NewAIController.AITickRate.Low)
                {
                    c.ai.FrequentUpdate();
                    FrequentUpdatesRun++;
                }
            }
        frequentTickCounter = frequentTickCounter >= 1500 ? 1 : frequentTickCounter + 1;
    }
}

/// <summary>Routes between rooms through doors (cached), and a walk inside the destination room.</summary>
public sealed class PathFinder : MonoBehaviour
{
    public static PathFinder Instance { get; internal set; }

    public int totalPathCalls;
    public int calculatedRoomRoutes;
    public int returnedCachedRoomRoutes;
    public int calculatedInternalRoutes;
    private readonly Dictionary<(int, int), int> routes = new Dictionary<(int, int), int>();

    /// <summary>The number of doors on the way, or -1 when there is no way.</summary>
    public int GetPath(NewRoom from, NewRoom to)
    {
        totalPathCalls++;
        var key = (from.roomID, to.roomID);
        if (routes.TryGetValue(key, out int doors)) returnedCachedRoomRoutes++;
        else
        {
            doors = Doors(from, to);
            routes[key] = doors;
            calculatedRoomRoutes++;
        }
        InternalRoute(to);
        return doors;
    }

    private static int Doors(NewRoom from, NewRoom to)
    {
        var depth = new Dictionary<IntPtr, int> { [from.Pointer] = 0 };
        var queue = new Queue<NewRoom>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var r = queue.Dequeue();
            if (r.Pointer == to.Pointer) return depth[r.Pointer];
            foreach (var d in r.Doors)
            {
                var o = d.Other(r);
                if (depth.TryAdd(o.Pointer, depth[r.Pointer] + 1)) queue.Enqueue(o);
            }
        }
        return -1;
    }

    // From the door to the middle of the room on a 0.25 m grid.
    private int InternalRoute(NewRoom room)
    {
        calculatedInternalRoutes++;
        int w = Math.Max(1, (int)(room.Size.x / 0.25f)), h = Math.Max(1, (int)(room.Size.z / 0.25f));
        var dist = new int[w * h];
        Array.Fill(dist, -1);
        var queue = new Queue<int>();
        dist[0] = 0;
        queue.Enqueue(0);
        int goal = h / 2 * w + w / 2;
        while (queue.Count > 0)
        {
            int p = queue.Dequeue();
            if (p == goal) return dist[p];
            int x = p % w, y = p / w;
            void go(int nx, int ny)
            {
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) return;
                int q = ny * w + nx;
                if (dist[q] >= 0 || (nx % 7 == 3 && ny % 5 != 0)) return;
                dist[q] = dist[p] + 1;
                queue.Enqueue(q);
            }
            go(x + 1, y); go(x - 1, y); go(x, y + 1); go(x, y - 1);
        }
        return -1;
    }
}
