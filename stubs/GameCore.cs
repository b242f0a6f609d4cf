// Stand-in for the game's core API (PartModule, Part, Vessel, the flight globals, events, config
// nodes and the aero interfaces): only what the plug-in, the example and the tests call. The
// example plays the game; this only keeps the state and does the small real work the plug-in
// reads back (part look-ups, decoupling, a spherical body, dynamic pressure).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Flying = 16 }

    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    public bool isEnabled = true;
    public string moduleName;
    public BaseFieldList Fields;
    public BaseEventList Events;
    public BaseActionList Actions;

    void Awake()
    {
        part = GetComponent<Part>();
        moduleName = GetType().Name;
        Fields = new BaseFieldList();
        Events = new BaseEventList();
        Actions = new BaseActionList();
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (FieldInfo f in GetType().GetFields(all))
        {
            var a = f.GetCustomAttribute<KSPField>();
            if (a != null) Fields.Add(new BaseField(f, this, a));
        }
        foreach (MethodInfo m in GetType().GetMethods(all))
        {
            var e = m.GetCustomAttribute<KSPEvent>();
            if (e != null) Events.Add(new BaseEvent(m.Name, (Action)m.CreateDelegate(typeof(Action), this), e));
            var act = m.GetCustomAttribute<KSPAction>();
            if (act != null) Actions.Add(new BaseAction(m.Name, act.guiName, (Action<KSPActionParam>)m.CreateDelegate(typeof(Action<KSPActionParam>), this)));
        }
        OnAwake();
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnActive() { }
    public virtual string GetInfo() => "";
    public virtual string GetModuleDisplayName() => moduleName;

    /// <summary>Sets the KSPFields named in a MODULE node, as the game does when it loads a part.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string v = node.GetValue(f.name);
            if (v == null) continue;
            object value;
            if (f.FieldType == typeof(string)) value = v;
            else if (f.FieldType == typeof(bool)) value = bool.Parse(v);
            else if (f.FieldType == typeof(Vector3))
            {
                string[] p = v.Split(',');
                value = new Vector3(Float(p[0]), Float(p[1]), Float(p[2]));
            }
            else value = Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture);
            f.SetValue(value, false);
        }
    }

    static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}

public class AttachNode
{
    public string id;
    public Part attachedPart;
}

public class AvailablePart
{
    public string name;
    public Part partPrefab;
    public ConfigNode partConfig;
}

public class Part : MonoBehaviour
{
    public enum HighlightType { OnMouseOver }

    static uint nextFlightID = 1;

    public uint flightID = nextFlightID++;
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public AvailablePart partInfo;
    public List<PartModule> Modules = new List<PartModule>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public bool ShieldedFromAirstream;
    public double atmDensity;
    public HighlightType highlightType;
    public Color highlightColor;
    public bool highlightActive;

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    /// <summary>½ρv² from the part's own velocity, in kPa.</summary>
    public double dynamicPressurekPa
    {
        get
        {
            double v = Rigidbody != null ? Rigidbody.velocity.magnitude : 0.0;
            return 0.5 * atmDensity * v * v * 0.001;
        }
    }

    /// <summary>Creates the module the node names, adds it to the part and loads its fields.</summary>
    public PartModule AddModule(ConfigNode node)
    {
        Type type = ModuleType(node.GetValue("name"));
        var m = (PartModule)gameObject.AddComponent(type);
        Modules.Add(m);
        m.Load(node);
        return m;
    }

    static readonly Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>();

    static Type ModuleType(string name)
    {
        if (moduleTypes.TryGetValue(name, out Type known)) return known;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (a.IsDynamic) continue;
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
                if (t != null && t.Name == name && typeof(PartModule).IsAssignableFrom(t)) return moduleTypes[name] = t;
        }
        throw new ArgumentException("no part module " + name);
    }

    // Model look-ups cover the part's own model, inactive objects included.
    public Transform[] FindModelTransforms(string name)
    {
        var found = new List<Transform>();
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t != transform && t.name == name) found.Add(t);
        return found.ToArray();
    }

    public Transform FindModelTransform(string name)
    {
        Transform[] ts = FindModelTransforms(name);
        return ts.Length > 0 ? ts[0] : null;
    }

    public Animation[] FindModelAnimators(string clipName)
    {
        var found = new List<Animation>();
        foreach (Animation a in GetComponentsInChildren<Animation>(true))
            if (a[clipName] != null) found.Add(a);
        return found.ToArray();
    }

    public List<T> FindModelComponents<T>() where T : Component => new List<T>(GetComponentsInChildren<T>(true));

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        var found = new List<T>();
        foreach (PartModule m in Modules) if (m is T t) found.Add(t);
        return found;
    }

    public AttachNode FindAttachNode(string id) => attachNodes.Find(n => n.id == id);

    public void AddForceAtPosition(Vector3 force, Vector3 pos)
    {
        if (Rigidbody != null) Rigidbody.AddForceAtPosition(force, pos);
    }

    /// <summary>Separates the part from its parent: it and its children become a new loaded vessel.</summary>
    public void decouple(float breakForce = 0f)
    {
        if (parent == null) return;
        foreach (AttachNode n in attachNodes) if (n.attachedPart == parent) n.attachedPart = null;
        foreach (AttachNode n in parent.attachNodes) if (n.attachedPart == this) n.attachedPart = null;
        parent.children.Remove(this);
        parent = null;
        Vessel old = vessel;
        var v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.situation = old.situation;
        v.mainBody = old.mainBody;
        v.speedOfSound = old.speedOfSound;
        v.rootPart = this;
        var move = new List<Part> { this };
        for (int i = 0; i < move.Count; i++) move.AddRange(move[i].children);
        foreach (Part p in move)
        {
            old.parts.Remove(p);
            v.parts.Add(p);
            p.vessel = v;
            p.transform.SetParent(v.gameObject.transform);
        }
        FlightGlobals.VesselsLoaded.Add(v);
    }

    public void SetHighlightType(HighlightType type) => highlightType = type;
    public void SetHighlightColor(Color color) => highlightColor = color;
    /// <summary>
    /// The recursive argument is ignored here and only this part's flag changes; in the game a
    /// recursive highlight also reaches the part's children.
    /// </summary>
    public void SetHighlight(bool active, bool recursive) => highlightActive = active;

    public void SetHighlightDefault()
    {
        highlightType = HighlightType.OnMouseOver;
        highlightColor = default(Color);
        highlightActive = false;
    }
}

public class FlightCtrlState
{
    public float pitch, roll, yaw;
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8 }

    public string vesselName;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool packed;
    public Situations situation = Situations.FLYING;
    public CelestialBody mainBody;
    public double speedOfSound = 340.0;
    public FlightCtrlState ctrlState = new FlightCtrlState();

    /// <summary>As in the game, a vessel's transform is its root part's.</summary>
    public new Transform transform => rootPart != null ? rootPart.transform : base.transform;
    public Transform ReferenceTransform => transform;

    public Vector3 CurrentCoM
    {
        get
        {
            // Here the centre is an unweighted average of part positions; the game's centre of
            // mass weights each part by its mass.
            Vector3 sum = Vector3.zero;
            foreach (Part p in parts) sum += p.transform.position;
            return parts.Count > 0 ? sum / parts.Count : transform.position;
        }
    }
}

/// <summary>A sphere whose centre lies Radius below the world origin, so the origin is on its surface.</summary>
public class CelestialBody
{
    public string bodyName = "Home";
    public double Radius = 600000.0;
    public Vector3d position = new Vector3d(0.0, -600000.0, 0.0);

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0;
        var dir = new Vector3d(Math.Cos(la) * Math.Sin(lo), Math.Cos(la) * Math.Cos(lo), Math.Sin(la));
        return position + dir * (Radius + alt);
    }

    public double GetLatitude(Vector3d p)
    {
        Vector3d r = p - position;
        return Math.Asin(r.z / r.magnitude) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d p)
    {
        Vector3d r = p - position;
        return Math.Atan2(r.x, r.y) * 180.0 / Math.PI;
    }

    public double GetAltitude(Vector3d p) => (p - position).magnitude - Radius;

    /// <summary>√(γp/ρ) for air, with the pressure in kPa.</summary>
    public double GetSpeedOfSound(double pressurekPa, double density) =>
        density > 0.0 ? Math.Sqrt(1.4 * pressurekPa * 1000.0 / density) : 0.0;
}

public static class FlightGlobals
{
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static CelestialBody home = new CelestialBody();

    public static CelestialBody GetHomeBody() => home;
}

public enum GameScenes { LOADING, EDITOR, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
}

public static class TimeWarp
{
    /// <summary>
    /// Always 0.02 s in this stub; in the game this follows the physics time step, which physics
    /// warp changes.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
}

public enum ScreenMessageStyle { UPPER_CENTER, UPPER_LEFT }

/// <summary>The player's screen is the console.</summary>
public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER) =>
        Console.WriteLine("[screen] " + message);
}

public static class Krakensbane
{
    /// <summary>
    /// Always zero in this stub, as if the floating reference frame never moved; in the game this
    /// gives the frame's velocity offset.
    /// </summary>
    public static Vector3 GetFrameVelocityV3f() => Vector3.zero;
}

public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();

    public void Add(Action<T> h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(Action<T> h) => handlers.Remove(h);
    public void Clear() => handlers.Clear();

    public void Fire(T data)
    {
        foreach (var h in handlers.ToArray()) h(data);
    }
}

public static class GameEvents
{
    public static EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic
{
    public static EditorLogic fetch;
    public ShipConstruct ship;
}

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public void AddValue(string key, string value) => values.Add(new KeyValuePair<string, string>(key, value));
    public void AddNode(ConfigNode node) => nodes.Add(node);

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public string[] GetValues(string key) => values.FindAll(kv => kv.Key == key).ConvertAll(kv => kv.Value).ToArray();
    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();

    /// <summary>Reads "key = value" lines and "NAME { ... }" nodes (braces on a line of their own or not) into a root node.</summary>
    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        var line = new StringBuilder();
        string lastName = "";
        foreach (char ch in text + "\n")
        {
            if (ch != '{' && ch != '}' && ch != '\n') { line.Append(ch); continue; }
            string s = line.ToString();
            int comment = s.IndexOf("//", StringComparison.Ordinal);
            s = (comment >= 0 ? s.Substring(0, comment) : s).Trim();
            line.Clear();
            int eq = s.IndexOf('=');
            if (ch == '{')
            {
                var node = new ConfigNode(s.Length > 0 ? s : lastName);
                stack.Peek().AddNode(node);
                stack.Push(node);
                continue;
            }
            if (eq > 0) stack.Peek().AddValue(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim());
            else if (s.Length > 0) lastName = s;
            if (ch == '}') stack.Pop();
        }
        return stack.Pop();
    }
}

/// <summary>Keys joined by straight lines, held flat past the ends.</summary>
public class FloatCurve
{
    readonly SortedList<float, float> keys = new SortedList<float, float>();

    public void Add(float time, float value) => keys[time] = value;

    /// <summary>
    /// The game's FloatCurve interpolates with tangents at each key, so values between keys can
    /// differ from the straight lines this stub draws.
    /// </summary>
    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        IList<float> t = keys.Keys, v = keys.Values;
        if (time <= t[0]) return v[0];
        for (int i = 1; i < t.Count; i++)
            if (time <= t[i]) return v[i - 1] + (v[i] - v[i - 1]) * (time - t[i - 1]) / (t[i] - t[i - 1]);
        return v[t.Count - 1];
    }
}

public interface ITorqueProvider
{
    void GetPotentialTorque(out Vector3 pos, out Vector3 neg);
}

public class CenterOfLiftQuery
{
    public Vector3 pos, dir, refVector;
    public float lift;
    public double refStaticPressure, refAirDensity;
}

public interface ILiftProvider
{
    bool DisableBodyLift { get; }
    bool IsLifting { get; }
    void OnCenterOfLiftQuery(CenterOfLiftQuery qry);
}
