/*
 * Builds one scene of three loaded vessels and then carries out the player's text commands, one
 * line at a time. The vessels are a landed tower, a flying booster and a flying ship, and their
 * parts get placeholder objects named as the plug-in's modules look them up. The constructor first
 * calls Loop.Reset and Physics.Reset, clears the loaded vessels and three game events, and puts
 * the scene back to LOADING. Only then does it start the addons and build the parts, so state left
 * by an earlier Scene is dropped. Each line goes from Run to Dispatch, which checks the word count
 * and picks a handler that finds parts or vessels by name. Modules get OnStart only when the
 * player picks the flight or editor scene, and only once per Scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's part: starts the plug-in's addons, builds one scene of three loaded vessels with
    /// placeholder models (empty objects with the names the modules look up; no art), and carries
    /// out the player's commands.
    /// </summary>
    public class Scene
    {
        /// <summary>
        /// Static, so it outlives a Scene: a type marked once that an earlier Scene already started
        /// is skipped by every later one in the same process.
        /// </summary>
        static readonly HashSet<Type> startedOnce = new HashSet<Type>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public readonly List<Vessel> Vessels = new List<Vessel>();
        public readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// These defaults are pushed to every loaded vessel and part by SetAir at the end of the
        /// constructor; Lift reads AirDensity for its query.
        /// </summary>
        public float AirDensity = 1.225f, SoundSpeed = 340f;

        /// <summary>
        /// The order matters. The events are cleared before StartAddons, so handlers from an
        /// earlier Scene stop firing while any the new addons add are kept. The builders fill
        /// VesselsLoaded, and SetAir runs last because it walks that list.
        /// </summary>
        public Scene()
        {
            Loop.Reset();
            Physics.Reset();
            FlightGlobals.VesselsLoaded.Clear();
            GameEvents.onVesselGoOnRails.Clear();
            GameEvents.onVesselGoOffRails.Clear();
            GameEvents.onEditorShipModified.Clear();
            HighLogic.LoadedScene = GameScenes.LOADING;
            EditorLogic.fetch = null;
            StartAddons();
            BuildTower();
            BuildBooster();
            BuildShip();
            SetAir(AirDensity, SoundSpeed);
        }

        /// <summary>Creates each [KSPAddon] class of the plug-in; one marked once starts once per run.</summary>
        static void StartAddons()
        {
            // The plug-in's assembly is reached through one of its module types and scanned whole.
            foreach (Type t in typeof(FENVAVAN.StarCraft.ModuleFENVAVANChopsticks).Assembly.GetTypes())
            {
                var a = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                // HashSet.Add both tests and records, so a once-marked type passes the first time
                // and is skipped afterwards; types without the attribute are skipped always.
                if (a == null || (a.once && !startedOnce.Add(t))) continue;
                // The addon comes into being as a component on a fresh object named after its
                // type.
                new GameObject(t.Name).AddComponent(t);
            }
        }

        // ---- the scene ----------------------------------------------------------------------

        void BuildTower()
        {
            // The tower stands at the origin and is LANDED, so StartScene gives its modules
            // StartState.Landed.
            Vessel v = NewVessel("Tower", new Vector3(0f, 0f, 0f), Vessel.Situations.LANDED);
            // The base has no parent part, so it becomes the tower's root part.
            Part b = AddPart(v, "TowerBase", null, Vector3.zero, Quaternion.identity,
                m => Obj(m, "ClampsAnim", Vector3.zero).gameObject.AddComponent<Animation>().AddClip("ClampsRetract", 2f),
                M("ModuleFENVAVANGroundAnchor"), M("ModuleFENVAVANMountClamps"));
            // At 30 m up, the chopsticks' CatchRail lands at world (0, 30, 6), which lies under
            // the booster's PinA at (0, 32, 6).
            AddPart(v, "Chopsticks", b, new Vector3(0f, 30f, 0f), Quaternion.identity, m =>
            {
                Rendered(Obj(m, "ArmL", new Vector3(-2f, 0f, 3f)));
                Rendered(Obj(m, "ArmR", new Vector3(2f, 0f, 3f)));
                Obj(m, "CatchRail", new Vector3(0f, 0f, 6f));
            }, M("ModuleFENVAVANChopsticks"), M("ModuleFENVAVANCatchArm"));
            // A second catch arm, 10 m lower, with only its own rail and no chopsticks module.
            AddPart(v, "CatchArm", b, new Vector3(0f, 20f, 0f), Quaternion.identity,
                m => Obj(m, "CatchRail", new Vector3(0f, 0f, 6f)), M("ModuleFENVAVANCatchArm"));
        }

        void BuildBooster()
        {
            // The booster's origin is shifted 6 m along z, so parts at booster-local x = z = 0
            // line up over the tower's rails.
            Vessel v = NewVessel("Booster", new Vector3(0f, 5f, 6f), Vessel.Situations.FLYING);
            // This one MODULE string serves twice: for the live engine below and for the prefab's
            // single module.
            string modes = M("ModuleEngines", "engineID = Cluster", "maxThrust = 3300", "minThrust = 1320");
            Part e = AddPart(v, "Engines", null, Vector3.zero, Quaternion.identity, m =>
            {
                // 33 nozzles: 3 inside 0.8 m, 10 between 0.8 and 1.8 m, 20 beyond; a plume under each
                string[] plumes = { "fenvavanPlumeSmallBell", "fenvavanPlumeBell", "fenvavanPlumeBigBell" };
                // The counts add up to 33, and each radius lies inside the band the comment above
                // names.
                int[] count = { 3, 10, 20 };
                float[] radius = { 0.5f, 1.3f, 2.3f };
                for (int r = 0; r < 3; r++)
                    for (int i = 0; i < count[r]; i++)
                    {
                        // Nozzles are spaced evenly around their ring. Ring 1 with i = 5 gives az
                        // = 2π·5/10 = π, which puts the nozzle at (-1.3, -1, 0) and its plume at
                        // (-1.3, -3, 0).
                        float az = 2f * Mathf.Deg2Rad * 180f * i / count[r];
                        var at = new Vector3(radius[r] * Mathf.Cos(az), -1f, radius[r] * Mathf.Sin(az));
                        Obj(m, "thrustTransform", at);
                        Rendered(Obj(m, plumes[r], at + new Vector3(0f, -2f, 0f)));
                    }
                Rendered(Obj(m, "atmofx_envelope", Vector3.zero));
            }, modes, EngineModesConfig, M("ModuleFENVAVANHideEnvelope"));
            // The prefab is a separate inactive part carrying only the ModuleEngines node, so
            // anything reading partInfo.partPrefab sees the engine's configured values and none of
            // the other modules.
            e.partInfo.partPrefab = new GameObject("Engines prefab").AddComponent<Part>();
            e.partInfo.partPrefab.gameObject.SetActive(false);
            e.partInfo.partPrefab.AddModule(ConfigNode.Parse(modes).GetNode("MODULE"));
            // Two keys for the engine's atmosphere curve: 330 at pressure 0 and 300 at 1.
            e.FindModuleImplementing<ModuleEngines>().atmosphereCurve.Add(0f, 330f);
            e.FindModuleImplementing<ModuleEngines>().atmosphereCurve.Add(1f, 300f);
            string[] fins = { "FinA", "FinB", "FinC", "FinD" };
            for (int i = 0; i < 4; i++)
            {
                // The fins sit at azimuths 0, 90, 180 and 270, 2.5 m out and 25 m up.
                float az = 90f * i;
                var at = new Vector3(2.5f * Mathf.Cos(az * Mathf.Deg2Rad), 25f, 2.5f * Mathf.Sin(az * Mathf.Deg2Rad));
                // Turning by -az brings the fin's local x onto the radial direction. FinB, for
                // example, sits near (0, 25, 2.5), and its x points along +z. Only FinD gets the
                // extra MACH_EFFECTS node.
                AddPart(v, fins[i], e, at, Quaternion.AngleAxis(-az, Vector3.up), m =>
                {
                    // pivot: right is radial, up (the lattice's normal, through the cells) runs along the booster
                    Rendered(Obj(Obj(m, "finPivot", Vector3.zero), "fin", Vector3.zero));
                }, i == 3 ? M("ModuleFENVAVANGridFin", FinDMachEffects) : M("ModuleFENVAVANGridFin"));
            }
            // In the world PinA is at (0, 32, 6), 2 m above the chopsticks' rail.
            AddPart(v, "PinA", e, new Vector3(0f, 27f, 0f), Quaternion.identity,
                m => Obj(m, "CatchPoint", Vector3.zero), M("ModuleFENVAVANCatchPin"));
            // PinB is 2 m behind PinA, at world (0, 32, 4), and its config turns pinFitted off.
            AddPart(v, "PinB", e, new Vector3(0f, 27f, -2f), Quaternion.identity,
                m => Obj(m, "CatchPoint", Vector3.zero), M("ModuleFENVAVANCatchPin", "pinFitted = False"));
        }

        // FinD's own {key = Mach slope axial} rows: the built-in keys below Mach 0.6, more axial drag past it
        const string FinDMachEffects = "MACH_EFFECTS\n{\nkey = 0 1 1\nkey = 0.6 1 1.05\nkey = 1 0.6 3\nkey = 2 0.85 1.6\nkey = 5 0.6 1\n}";

        /// <summary>
        /// ConfigNode.Parse closes a line at a brace as well as at a newline. "MODE { name = All33"
        /// therefore opens a MODE node holding name, and "title = 33 engines }" stores title before
        /// popping. The ring lists follow the nozzle counts 3, 10 and 20: All33 is 3+10+20, Inner13
        /// is 3+10 and Center3 is ring 0 alone.
        /// </summary>
        const string EngineModesConfig = @"MODULE
{
    name = ModuleFENVAVANEngineModes
    engineID = Cluster
    plumeCenterRing = fenvavanPlumeSmallBell
    plumeMiddleRing = fenvavanPlumeBell
    plumeOuterRing = fenvavanPlumeBigBell
    MODE { name = All33
        rings = 0,1,2
        title = 33 engines }
    MODE { name = Inner13
        rings = 0,1
        title = 13 engines }
    MODE { name = Inner5
        rings = 0
        partial = 1,2
        title = 5 engines }
    MODE { name = Center3
        rings = 0
        title = 3 engines }
}";

        void BuildShip()
        {
            // The ship is placed 300 m away and 100 m up, well clear of the tower and the booster.
            Vessel v = NewVessel("Ship", new Vector3(300f, 100f, 0f), Vessel.Situations.FLYING);
            // The door is the ship's root and has an empty model, so it keeps only the model and
            // collider that AddPart always makes.
            Part door = AddPart(v, "PezDoor", null, Vector3.zero, Quaternion.identity, m => { },
                M("ModuleAnimateGeneric", "animationName = PezDoor"));
            // Every flap shares this single MODULE string.
            string flap = M("ModuleFENVAVANFlap", "ctrlSurfaceRange = 20", "deflectionLiftCoeff = 2", "actuatorSpeed = 40", "authorityLimiter = 100");
            string[] flaps = { "FlapFL", "FlapFR", "FlapAL", "FlapAR" };
            for (int i = 0; i < 4; i++)
            {
                // Even indices (FL, AL) are on the -x side and odd ones on the +x side; the first
                // two are 8 m forward and the last two 8 m aft. FlapAR (i = 3), for example, is at
                // (2.5, -8, 0) with no turn, while left flaps are turned 180° about up.
                float side = i % 2 == 0 ? -1f : 1f;
                AddPart(v, flaps[i], door, new Vector3(2.5f * side, i < 2 ? 8f : -8f, 0f), Quaternion.AngleAxis(side < 0f ? 180f : 0f, Vector3.up), m =>
                {
                    // pivot: x (the hinge) along the ship, y reaching outward with the plate on it,
                    // forward out of the belly (-z), so every plate folds toward the back
                    Transform pivot = Obj(m, "flapPivot", Vector3.zero);
                    // The right-hand factor acts first: right flaps are first turned 180° about
                    // up, and then every pivot is turned -90° about forward.
                    pivot.localRotation = Quaternion.AngleAxis(-90f, Vector3.forward) * Quaternion.AngleAxis(side < 0f ? 0f : 180f, Vector3.up);
                    // The plate sits 0.5 m out along the pivot's y.
                    Rendered(Obj(pivot, "obj_ctrlSrf", new Vector3(0f, 0.5f, 0f)));
                }, flap);
            }
            Part rack = AddPart(v, "PezRack", door, new Vector3(0f, -1f, 0f), Quaternion.identity,
                m => Obj(m, "Pusher", Vector3.zero).gameObject.AddComponent<Animation>().AddClip("PezPusher", 1.2f),
                M("ModuleRoboticServoPiston"), M("ModuleDecouple", "explosiveNodeID = carriage"),
                M("ModuleFENVAVANPezDispenser"));
            // Node creates the attach node when the part lacks it; the loop below then finds the
            // carriage node for the first globelink.
            Node(rack, "carriage");
            Part above = rack;
            // The three globelinks hang in a chain at y = -2.015, -2.53 and -3.045. Each one is
            // the parent of the next, so separating one carries the ones below it along.
            for (int i = 1; i <= 3; i++)
            {
                Part g = AddPart(v, "Globelink" + i, above, new Vector3(0f, -1.5f - 0.515f * i, 0f), Quaternion.identity,
                    m => { }, M("ModuleFENVAVANPezSlot"), M("ModuleDecouple", "explosiveNodeID = top"));
                // The links are made in both directions, from the slot's top node and from the
                // part above, so separating clears both sides.
                Node(g, "top").attachedPart = above;
                Node(above, above == rack ? "carriage" : "bottom").attachedPart = g;
                Node(g, "bottom");
                above = g;
            }
            // The laser's two beams carry renderers, and ModuleFENVAVANToggleObjects names them.
            AddPart(v, "Laser", door, new Vector3(0f, 3f, 0f), Quaternion.identity, m =>
            {
                Rendered(Obj(m, "BeamA", Vector3.zero));
                Rendered(Obj(m, "BeamB", Vector3.zero));
            }, M("ModuleFENVAVANToggleObjects", "objectNames = BeamA, BeamB", "groupName = fenvavanLaser", "groupDisplayName = Laser links"));
        }

        /// <summary>
        /// The vessel goes into both Scene.Vessels and FlightGlobals.VesselsLoaded. Vessels split
        /// off later appear only in the second list, which is why FindVessel, ListParts and SetAir
        /// all read VesselsLoaded.
        /// </summary>
        Vessel NewVessel(string name, Vector3 at, Vessel.Situations situation)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            Vessel v = go.AddComponent<Vessel>();
            v.vesselName = name;
            v.situation = situation;
            v.mainBody = FlightGlobals.GetHomeBody();
            Vessels.Add(v);
            FlightGlobals.VesselsLoaded.Add(v);
            return v;
        }

        /// <summary>A part under the vessel's object, its placeholder model, then its modules from the MODULE nodes.</summary>
        public Part AddPart(Vessel v, string name, Part parent, Vector3 local, Quaternion rot, Action<Transform> model, params string[] modules)
        {
            // Every part object hangs directly under the vessel's object, whatever its parent part
            // is. Its offset is therefore vessel-local, and the part tree exists only in parent
            // and children.
            var go = new GameObject(name);
            go.transform.SetParent(v.gameObject.transform, false);
            go.transform.localPosition = local;
            go.transform.localRotation = rot;
            Part p = go.AddComponent<Part>();
            // Each part gets a Rigidbody; the velocity command writes to it.
            go.AddComponent<Rigidbody>();
            p.vessel = v;
            v.parts.Add(p);
            // A null parent makes the part the root. Each builder passes null only for its first
            // part.
            if (parent == null) v.rootPart = p;
            else { p.parent = parent; parent.children.Add(p); }
            // The module strings are joined into one config. M("A") and M("B") together, for
            // example, parse into a root holding two MODULE nodes.
            p.partInfo = new AvailablePart { name = name, partConfig = ConfigNode.Parse(string.Join("\n", modules)) };
            // The model and its collider exist before any module is added, so a module's look-ups
            // while it is being added can already find the named objects.
            Transform m = Obj(go.transform, "model", Vector3.zero);
            Obj(m, "collider", Vector3.zero).gameObject.AddComponent<Collider>();
            model(m);
            // Modules are added in the order the strings were given, so FindModuleImplementing and
            // the commands meet them in that order.
            foreach (ConfigNode n in p.partInfo.partConfig.GetNodes("MODULE")) p.AddModule(n);
            Parts.Add(p);
            return p;
        }

        /// <summary>A MODULE node as a part config holds it.</summary>
        static string M(string name, params string[] values) => "MODULE\n{\nname = " + name + "\n" + string.Join("\n", values) + "\n}";

        static Transform Obj(Transform parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go.transform;
        }

        static void Rendered(Transform t) => t.gameObject.AddComponent<MeshRenderer>();

        static AttachNode Node(Part p, string id)
        {
            AttachNode n = p.FindAttachNode(id);
            if (n == null) p.attachNodes.Add(n = new AttachNode { id = id });
            return n;
        }

        /// <summary>
        /// Split-off vessels are in VesselsLoaded too, so the air command reaches them as well.
        /// </summary>
        void SetAir(float density, float soundSpeed)
        {
            AirDensity = density;
            SoundSpeed = soundSpeed;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                v.speedOfSound = soundSpeed;
                foreach (Part p in v.parts) p.atmDensity = density;
            }
        }

        // ---- the player's commands ----------------------------------------------------------

        class Refused : Exception
        {
            /// <summary>
            /// A Refused exception marks an error in the player's input. Run prints its message as
            /// it is, while any other exception gets an "error:" prefix.
            /// </summary>
            public Refused(string message) : base(message) { }
        }

        public void Run(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so extra
            // spaces do no harm and a blank line does nothing.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                // For an exception that wraps another, the inner one's message is shown.
                Dispatch(w);
            }
            catch (Refused e) { Console.WriteLine(e.Message); }
            catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
        }

        void Dispatch(string[] w)
        {
            string cmd = w[0];
            // The count includes the command word. "set" needs 4 words (set, part, field, value),
            // so its usage message says 3 arguments.
            int need = cmd switch
            {
                "parts" => 1, "scene" or "paw" or "model" or "stage" or "pack" or "unpack" or "wait" or "torque" or "info" => 2,
                "event" or "action" or "load" or "air" => 3, "set" => 4, "controls" => 4, "move" or "velocity" or "rotate" or "lift" => 5,
                _ => throw new Refused("unknown command: " + cmd),
            };
            // Because of this check, every handler below can index its words without bounds
            // checks.
            if (w.Length < need) throw new Refused("usage: " + cmd + " needs " + (need - 1) + " argument(s)");
            switch (cmd)
            {
                case "scene": StartScene(w[1]); break;
                case "parts": ListParts(); break;
                case "paw": Paw(FindPart(w[1])); break;
                case "model": Model(FindPart(w[1])); break;
                case "event": PressEvent(FindPart(w[1]), w[2]); break;
                case "action": FireAction(FindPart(w[1]), w[2]); break;
                case "set": SetField(FindPart(w[1]), w[2], w[3]); break;
                // The part is looked up before StageManager runs, so an unknown name is refused.
                case "stage": StageManager.ActivateStageOf(FindPart(w[1])); Console.WriteLine("staged " + w[1]); break;
                case "controls":
                    foreach (Vessel v in FlightGlobals.VesselsLoaded)
                    {
                        // Each value is clamped to [-1, 1]: "2", for example, becomes 1. The same
                        // values go to every loaded vessel.
                        v.ctrlState.pitch = Mathf.Clamp(Num(w[1]), -1f, 1f);
                        v.ctrlState.roll = Mathf.Clamp(Num(w[2]), -1f, 1f);
                        v.ctrlState.yaw = Mathf.Clamp(Num(w[3]), -1f, 1f);
                    }
                    break;
                case "move":
                    {
                        Vessel v = FindVessel(w[1]);
                        // The vessel's transform is its root part's, so this moves the root onto
                        // the given point and every part follows. The difference is needed when
                        // the root is not at the vessel object's origin.
                        v.gameObject.transform.position += Vec(w, 2) - v.transform.position;
                        break;
                    }
                case "rotate":
                    {
                        Transform t = FindPart(w[1]).transform;
                        // Multiplying on the left turns the part about its parent's axes, on top
                        // of its current rotation.
                        Vector3 e = Vec(w, 2);
                        // Unity's order: z, then x, then y
                        t.localRotation = Quaternion.AngleAxis(e.y, Vector3.up) * Quaternion.AngleAxis(e.x, Vector3.right)
                            * Quaternion.AngleAxis(e.z, Vector3.forward) * t.localRotation;
                        break;
                    }
                case "velocity":
                    {
                        Vector3 vel = Vec(w, 2);
                        // Every part of the vessel gets the same velocity.
                        foreach (Part p in FindVessel(w[1]).parts) p.Rigidbody.velocity = vel;
                        break;
                    }
                case "pack":
                case "unpack":
                    {
                        Vessel v = FindVessel(w[1]);
                        // packed is set before the event fires, so handlers already see the new
                        // state.
                        v.packed = cmd == "pack";
                        (v.packed ? GameEvents.onVesselGoOnRails : GameEvents.onVesselGoOffRails).Fire(v);
                        break;
                    }
                case "load":
                    {
                        // Joints on the part's children are found as well; the given number
                        // becomes the y of every joint's force.
                        ConfigurableJoint[] joints = FindPart(w[1]).gameObject.GetComponentsInChildren<ConfigurableJoint>();
                        if (joints.Length == 0) throw new Refused("no joint on " + w[1]);
                        foreach (ConfigurableJoint j in joints) j.currentForce = new Vector3(0f, Num(w[2]), 0f);
                        break;
                    }
                case "air": SetAir(Num(w[1]), Num(w[2])); break;
                case "wait":
                    {
                        float s = Num(w[1]);
                        if (s < 0f) throw new Refused("bad number: " + w[1]);
                        // The number of steps is s / 0.02 rounded. "wait 1" gives 50 steps, while
                        // "wait 0.005" rounds 0.25 to 0 and steps nothing.
                        for (int i = (int)Math.Round(s / TimeWarp.fixedDeltaTime); i > 0; i--) Loop.Step();
                        break;
                    }
                case "torque": Torque(FindPart(w[1])); break;
                case "lift": Lift(FindPart(w[1]), Vec(w, 2)); break;
                case "info":
                    foreach (PartModule m in FindPart(w[1]).Modules) Console.WriteLine(m.GetModuleDisplayName() + ": " + m.GetInfo());
                    break;
            }
        }

        void StartScene(string which)
        {
            // Only flight and editor are accepted, and only while the scene is still LOADING,
            // which the constructor sets.
            if (which != "flight" && which != "editor") throw new Refused("scene flight|editor");
            // the game makes new parts for each scene, so these are started once
            if (HighLogic.LoadedScene != GameScenes.LOADING) throw new Refused("one scene a run: start the example again for the other scene");
            bool editor = which == "editor";
            HighLogic.LoadedScene = editor ? GameScenes.EDITOR : GameScenes.FLIGHT;
            // The editor's ship gets its own copy of the part list, and leaving for flight clears
            // EditorLogic.fetch.
            EditorLogic.fetch = editor ? new EditorLogic { ship = new ShipConstruct { parts = new List<Part>(Parts) } } : null;
            foreach (Part p in Parts)
            {
                // In flight, tower parts start Landed and booster and ship parts start Flying.
                var state = editor ? PartModule.StartState.Editor
                    : p.vessel.situation == Vessel.Situations.LANDED ? PartModule.StartState.Landed : PartModule.StartState.Flying;
                // Iterating over a copy means a module that adds modules during OnStart cannot
                // break the loop.
                foreach (PartModule m in p.Modules.ToArray()) m.OnStart(state);
            }
            Console.WriteLine("scene: " + which);
        }

        void ListParts()
        {
            // Vessels split off by decoupling are listed here too, since they join VesselsLoaded.
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                Console.WriteLine(v.vesselName + " (" + v.situation + (v.packed ? ", packed" : "") + ")");
                foreach (Part p in v.parts)
                    Console.WriteLine("  " + p.name + " at " + p.transform.position + ": " + string.Join(", ", p.Modules.Select(m => m.moduleName)));
            }
        }

        /// <summary>
        /// Before a scene is chosen, LoadedSceneIsEditor is false, so these helpers use the flight
        /// flags and controls.
        /// </summary>
        static bool Shown(BaseField f) => HighLogic.LoadedSceneIsEditor ? f.guiActiveEditor : f.guiActive;
        static bool Shown(BaseEvent e) => HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor : e.guiActive;
        static UI_Control Control(BaseField f) => HighLogic.LoadedSceneIsEditor ? f.uiControlEditor : f.uiControlFlight;
        /// <summary>
        /// An empty prefix is returned when the group or its display name is missing.
        /// </summary>
        static string Group(BasePAWGroup g) => string.IsNullOrEmpty(g?.displayName) ? "" : "[" + g.displayName + "] ";

        /// <summary>
        /// Fields come first and events after. The "(set name)" hint appears only on fields with a
        /// control for the current scene, since SetField only accepts those.
        /// </summary>
        static void Paw(Part p)
        {
            Console.WriteLine(p.name + ":");
            foreach (PartModule m in p.Modules)
                foreach (BaseField f in m.Fields)
                    if (Shown(f))
                        Console.WriteLine("  " + Group(f.group) + f.guiName + ": " + Shows(f) + (Control(f) != null ? "   (set " + f.name + ")" : ""));
            foreach (PartModule m in p.Modules)
                foreach (BaseEvent e in m.Events)
                    if (Shown(e)) Console.WriteLine("  " + Group(e.group) + "<" + e.guiName + ">   (event " + e.name + ")");
        }

        /// <summary>A field's value as the menu shows it: toggle and option texts, the format and the units.</summary>
        static string Shows(BaseField f)
        {
            object v = f.GetValue();
            switch (Control(f))
            {
                // A toggle shows its enabled or disabled text, not true or false.
                case UI_Toggle t: return (bool)v ? t.enabledText : t.disabledText;
                case UI_ChooseOption o:
                    // The display text is taken from the same index as the option. With options
                    // {A, B} and display {Alpha}, the value B finds index 1, which is past the
                    // display list, so B is shown as it is.
                    int i = o.options == null ? -1 : Array.IndexOf(o.options, (string)v);
                    return i >= 0 && o.display != null && i < o.display.Length ? o.display[i] : (string)v;
            }
            // Numbers use the field's guiFormat in the invariant culture; the units are added only
            // on this path.
            string s = v is IFormattable n ? n.ToString(f.attribute.guiFormat, Inv) : Convert.ToString(v, Inv);
            return s + f.attribute.guiUnits;
        }

        static void Model(Part p)
        {
            // Inactive objects are listed as well; the part's own transform is skipped.
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            {
                if (t == p.transform) continue;
                var r = t.GetComponent<MeshRenderer>();
                // An identity rotation prints as 0° about whatever axis ToAngleAxis returns.
                t.localRotation.ToAngleAxis(out float angle, out Vector3 axis);
                Console.WriteLine("  " + t.name + (t.gameObject.activeSelf ? " active" : " inactive")
                    + (r == null ? "" : r.enabled ? ", renderer on" : ", renderer off")
                    + ", at " + t.position + ", turned " + angle.ToString("F1", Inv) + "° about " + axis);
            }
        }

        static void PressEvent(Part p, string name)
        {
            foreach (PartModule m in p.Modules)
            {
                BaseEvent e = m.Events[name];
                // A missing or hidden event on one module does not stop the search; the first
                // module with a shown event of that name is pressed.
                if (e == null || !Shown(e)) continue;
                Console.WriteLine("pressed <" + e.guiName + ">");
                e.Invoke();
                return;
            }
            throw new Refused("no button " + name + " on " + p.name);
        }

        static void FireAction(Part p, string name)
        {
            foreach (PartModule m in p.Modules)
            {
                BaseAction a = m.Actions[name];
                // Inactive actions are skipped the same way.
                if (a == null || !a.active) continue;
                Console.WriteLine("action " + a.guiName);
                a.Invoke(new KSPActionParam());
                return;
            }
            throw new Refused("no action " + name + " on " + p.name);
        }

        static void SetField(Part p, string name, string text)
        {
            foreach (PartModule m in p.Modules)
            {
                BaseField f = m.Fields[name];
                // A field is accepted only if it is shown in the current scene and has a control
                // there, just as the Paw hint suggests.
                if (f == null || !Shown(f) || Control(f) == null) continue;
                object value;
                switch (Control(f))
                {
                    // The value is clamped: with a range of 0 to 100, "150" becomes 100.
                    case UI_FloatRange r: value = Mathf.Clamp(Num(text), r.minValue, r.maxValue); break;
                    case UI_Toggle t:
                        // Besides true/false and on/off, a toggle accepts its own menu texts.
                        if (text == "true" || text == "on" || text == t.enabledText) value = true;
                        else if (text == "false" || text == "off" || text == t.disabledText) value = false;
                        else throw new Refused("bad value: " + text);
                        break;
                    case UI_ChooseOption o:
                        if (Array.IndexOf(o.options, text) < 0) throw new Refused("options: " + string.Join(", ", o.options));
                        value = text;
                        break;
                    default: throw new Refused("no menu field " + name + " on " + p.name);
                }
                f.SetValue(value, true);
                // The stored value is read back through Shows, so the player sees it as the menu
                // would show it.
                Console.WriteLine(f.guiName + ": " + Shows(f));
                return;
            }
            throw new Refused("no menu field " + name + " on " + p.name);
        }

        static void Torque(Part p)
        {
            foreach (PartModule m in p.Modules)
            {
                Vector3 pos, neg;
                // an autopilot asks a control surface through the stock method, anything else through ITorqueProvider
                if (m is ModuleControlSurface cs) cs.GetPotentialTorque(out pos, out neg);
                else if (m is ITorqueProvider tp) tp.GetPotentialTorque(out pos, out neg);
                else continue;
                // Only the first module that gives torque is reported.
                Console.WriteLine(m.moduleName + " torque pos " + pos + " neg " + neg);
                return;
            }
            throw new Refused(p.name + " gives no torque");
        }

        void Lift(Part p, Vector3 air)
        {
            foreach (PartModule m in p.Modules)
            {
                if (!(m is ILiftProvider lp)) continue;
                // The query uses the given air vector, the scene's air density and 101.325 kPa,
                // which is one standard atmosphere.
                var q = new CenterOfLiftQuery { refVector = air, refAirDensity = AirDensity, refStaticPressure = 101.325 };
                lp.OnCenterOfLiftQuery(q);
                Console.WriteLine(m.moduleName + " lift " + q.lift.ToString("F2", Inv) + " kN along " + q.dir + " at " + q.pos);
                return;
            }
            throw new Refused(p.name + " gives no lift");
        }

        /// <summary>
        /// Parts without a vessel are skipped; when names repeat, the first part in the list wins.
        /// </summary>
        public Part FindPart(string name) => Parts.Find(p => p.name == name && p.vessel != null) ?? throw new Refused("no part " + name);

        public Vessel FindVessel(string name) =>
            FlightGlobals.VesselsLoaded.Find(v => v.vesselName == name) ?? throw new Refused("no vessel " + name);

        /// <summary>
        /// Numbers are read in the invariant culture, so "1.5" parses and "1,5" is refused. "NaN"
        /// and "Infinity" parse but are refused here.
        /// </summary>
        static float Num(string s) =>
            float.TryParse(s, NumberStyles.Float, Inv, out float f) && !float.IsNaN(f) && !float.IsInfinity(f) ? f : throw new Refused("bad number: " + s);

        /// <summary>
        /// The three words starting at index i become x, y and z. Dispatch's word count guarantees
        /// they exist.
        /// </summary>
        static Vector3 Vec(string[] w, int i) => new Vector3(Num(w[i]), Num(w[i + 1]), Num(w[i + 2]));
    }
}
