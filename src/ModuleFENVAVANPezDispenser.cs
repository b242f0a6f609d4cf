/*
 * Runs a rack part that holds a chain of payload parts hanging from one attach node and, in
 * flight, releases them one at a time from the bottom. A single phase field, advanced by
 * FixedUpdate, moves through lowering the stack with a robotic piston, decoupling the bottom part,
 * pushing it out along the rack's -forward axis, waiting for it to clear, and lowering again, with
 * an optional timed repeat. Stack() rebuilds the chain from the attach nodes on every call, so
 * each step sees the current parts. While a released part moves away, collisions between it and
 * the ship are switched off and later restored. In the editor, Update raises an empty carriage,
 * draws an arrow toward the door and marks misaligned parts in red.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Expansions.Serenity;
using KSP.UI.Screens;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    // Magazine de Globelinks: uma pilha de pinos presa ao noh "carriage", que o pistao
    // desce ate' o slot. O de baixo e' solto e empurrado para fora pela porta da PEZ,
    // um de cada vez ou a intervalos com a libertacao automatica ligada.

    public class ModuleFENVAVANPezDispenser : PartModule
    {
        /// <summary>
        /// Shared group name, so every field and event below appears in one collapsible section of
        /// the part menu.
        /// </summary>
        private const string G = "fenvavanPez";
        private const string GN = "PEZ dispenser";

        [KSPField] public string carriageNode = "carriage";       // base do fuso
        [KSPField] public string payloadTopNode = "top";          // noh de cima do pino
        [KSPField] public string payloadBottomNode = "bottom";    // noh de baixo do pino
        /// <summary>
        /// Spacing per stacked part. Desired() multiplies it by the part count, so changing it
        /// moves every piston target: with 3 parts the target is 2 × 0.515 = 1.03.
        /// </summary>
        [KSPField] public float pitch = 0.515f;                   // passo entre pinos: NAO MEXER
        /// <summary>
        /// Sets the top of the clamp in Desired() and the editor raise height, (8 − 1) × 0.515 =
        /// 3.605 with defaults. Stack() does not stop at this count.
        /// </summary>
        [KSPField] public int capacity = 8;                       // Globelinks no magazine
        [KSPField] public float pushSpeed = 0.5f;                 // m/s do pino empurrado
        /// <summary>
        /// The Push phase lasts stroke / pushSpeed seconds, which is 1.2 / 0.5 = 2.4 s with
        /// defaults.
        /// </summary>
        [KSPField] public float stroke = 1.2f;                    // curso do empurrador
        [KSPField] public string pusherAnimation = "PezPusher";
        [KSPField] public string doorAnimation = "PezDoor";       // animacao da porta da PEZ
        /// <summary>
        /// Measured from the rack's position along -forward in the Clear phase. Past this distance
        /// the released part counts as out of the slot.
        /// </summary>
        [KSPField] public float clearDistance = 3.6f;             // distancia ao longo do eixo para dar o pino como fora

        /// <summary>
        /// When on, the Idle phase starts a cycle on every physics step and the Wait phase counts
        /// autoInterval. Every abort message in the cycle switches it back off.
        /// </summary>
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Auto release",
            groupName = G, groupDisplayName = GN)]
        public bool autoDeploy;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Globelinks in the rack",
            groupName = G, groupDisplayName = GN)]
        public string stackText = "";

        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "State",
            groupName = G, groupDisplayName = GN)]
        public string stateText = "Idle";

        [KSPField(guiActive = false, guiActiveEditor = true, guiName = "Lined up with the slot",
            groupName = G, groupDisplayName = GN)]
        public string alignText = "";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Globelinks lined up",
            groupName = G, groupDisplayName = GN)]
        public string payloadAlignText = "";

        [UI_Toggle(disabledText = "Hidden", enabledText = "Shown")]
        [KSPField(guiActive = false, guiActiveEditor = true, guiName = "PEZ door arrow",
            groupName = G, groupDisplayName = GN)]
        public bool showArrow = true;
        /// <summary>
        /// Compared against MisalignDeg both for the red editor highlight and for refusing a
        /// release in flight.
        /// </summary>
        [KSPField] public float misalignLimit = 5f;   // graus: pino virado ou de ponta-cabeca

        /// <summary>
        /// Seconds spent in Wait, after the post-release lowering, before the next release when
        /// auto release is on.
        /// </summary>
        [UI_FloatRange(minValue = 5f, maxValue = 120f, stepIncrement = 1f)]
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Interval",
            guiUnits = " s", groupName = G, groupDisplayName = GN)]
        public float autoInterval = 15f;

        // Pinos destacados em vermelho no editor por estarem desalinhados.
        private readonly HashSet<Part> highlighted = new HashSet<Part>();

        [UI_Toggle(disabledText = "No", enabledText = "Yes")]
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
            guiName = "Lock piston when idle", groupName = G, groupDisplayName = GN)]
        public bool lockWhenIdle = true;

        /// <summary>
        /// Persisted, and it only ever grows. It numbers the names given to released vessels.
        /// </summary>
        [KSPField(isPersistant = true)] public int deployedCount;

        // Distancia (alem do raio do casco) a que a colisao com o pino solto volta a ligar.
        [KSPField] public float collisionRestoreDistance = 7f;
        /// <summary>
        /// Subtracted from the released part's distance in UpdateGhosts, so collisions come back
        /// past hullRadius + collisionRestoreDistance, which is 9.5 m with defaults.
        /// </summary>
        [KSPField] public float hullRadius = 2.5f;
        /// <summary>
        /// One released part whose collisions with the ship are off. a and b hold matched collider
        /// pairs at the same index, and t counts seconds since the release.
        /// </summary>
        private class Ghost
        {
            public Part p;
            public float t;
            public readonly List<Collider> a = new List<Collider>();
            public readonly List<Collider> b = new List<Collider>();
        }

        private readonly List<Ghost> ghosts = new List<Ghost>();
        /// <summary>
        /// A release runs Lower, Push and Clear, then a second Lower without release. That lowering
        /// ends in Wait when auto release is on and stock remains, and in Idle otherwise.
        /// </summary>
        private enum Phase { Idle, Lower, Push, Clear, Wait }
        private Phase phase;
        private float phaseTime;
        /// <summary>
        /// Extension the current Lower phase waits for. Only StartLower sets it.
        /// </summary>
        private float lowerTarget;
        private float textTimer;
        /// <summary>
        /// Tells AfterLower whether this lowering comes before a release (started from BeginCycle)
        /// or after one (started from Clear).
        /// </summary>
        private bool releaseAfterLower;
        /// <summary>
        /// Makes the Wait phase poll the door instead of counting autoInterval.
        /// </summary>
        private bool waitingDoor;
        /// <summary>
        /// Part currently being pushed. It is cleared when the Clear phase ends.
        /// </summary>
        private Part released;
        private ModuleRoboticServoPiston piston;
        private Animation pusher;
        /// <summary>
        /// Looked up once and shared by every instance. SetPistonTarget invokes it after changing
        /// targetExtension, passing the previous target.
        /// </summary>
        private static MethodInfo miUpdateTarget;
        private GameObject arrowGo;
        private LineRenderer arrow;
        /// <summary>
        /// Editor timer and flag for the one-time carriage raise in Update.
        /// </summary>
        private float editorAge;
        private bool editorRaised;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Piston module on this same part. If it is null, every piston call is skipped and
            // PistonAt always reports arrival.
            piston = part.FindModuleImplementing<ModuleRoboticServoPiston>();
            Animation[] mas = part.FindModelAnimators(pusherAnimation);
            if (mas != null && mas.Length > 0)
            {
                pusher = mas[0];
                AnimationState st = pusher[pusherAnimation];
                // ClampForever holds the pusher at its end pose after it plays instead of letting
                // it snap back.
                if (st != null) st.wrapMode = WrapMode.ClampForever;
            }
            // Reflection lookup that accepts non-public methods. It is done only while the cache
            // is empty.
            if (miUpdateTarget == null)
                miUpdateTarget = typeof(ModuleRoboticServoPiston).GetMethod("UpdateTargetPosition",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            UpdateTexts();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Release next Globelink",
            groupName = G, groupDisplayName = GN)]
        public void EventRelease()
        {
            BeginCycle();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Stop auto release",
            groupName = G, groupDisplayName = GN)]
        public void EventStop()
        {
            // Only a pending Wait is dropped. A cycle already in Lower, Push or Clear runs to its
            // end.
            autoDeploy = false;
            waitingDoor = false;
            if (phase == Phase.Wait) phase = Phase.Idle;
        }

        [KSPEvent(guiActive = false, guiActiveEditor = true, guiName = "Bring the bottom one to the slot",
            groupName = G, groupDisplayName = GN)]
        public void EventEditorLower()
        {
            int n = Stack().Count;
            // Moves the carriage so the bottom part sits at the slot, without unlocking the servo.
            // With 4 parts the target is 3 × 0.515 = 1.545.
            if (n > 0) SetPistonTarget(Desired(n), unlock: false);
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Piston: free (lock)",
            groupName = G, groupDisplayName = GN)]
        public void EventLockToggle()
        {
            SetLock(!IsLocked());
        }

        [KSPAction("Lock piston")]
        public void ActionLock(KSPActionParam p)
        {
            SetLock(true);
        }

        [KSPAction("Unlock piston")]
        public void ActionUnlock(KSPActionParam p)
        {
            SetLock(false);
        }

        [KSPAction("Lock/unlock piston")]
        public void ActionLockToggle(KSPActionParam p)
        {
            SetLock(!IsLocked());
        }

        private bool IsLocked()
        {
            return piston != null && piston.servoIsLocked;
        }

        private void SetLock(bool on)
        {
            if (piston == null) return;
            // In flight the servo's own engage and disengage calls are used. In the editor only
            // the flag is set.
            if (HighLogic.LoadedSceneIsFlight)
            {
                if (on && !piston.servoIsLocked) piston.EngageServoLock();
                else if (!on && piston.servoIsLocked) piston.DisengageServoLock();
            }
            else piston.servoIsLocked = on;
            UpdateTexts();
        }

        [KSPAction("Release next Globelink")]
        public void ActionRelease(KSPActionParam p)
        {
            BeginCycle();
        }

        [KSPAction("Auto release: on/off")]
        public void ActionToggleAuto(KSPActionParam p)
        {
            autoDeploy = !autoDeploy;
            if (!autoDeploy)
            {
                waitingDoor = false;
                if (phase == Phase.Wait) phase = Phase.Idle;
            }
        }

        public static bool UpsideDown(Part g, Part rack)
        {
            // A dot product below 0.9 means the up axes differ by more than about 25.8°, so any
            // large tilt counts, not only a full flip.
            return Vector3.Dot(g.transform.up, rack.transform.up) < 0.9f;
        }

        // Angulo entre o lado comprido do pino e o do rack, no plano perpendicular ao eixo.
        public static float MisalignDeg(Part g, Part rack)
        {
            // Returns 180 for a tilted part and 90 when either right vector is almost parallel to
            // the axis. Otherwise the angle is folded into 0 to 90, so a part turned 180° about
            // the axis counts as aligned, and 100° becomes 80.
            Vector3 axis = rack.transform.up;
            if (UpsideDown(g, rack)) return 180f;
            Vector3 gr = Vector3.ProjectOnPlane(g.transform.right, axis);
            Vector3 rr = Vector3.ProjectOnPlane(rack.transform.right, axis);
            if (gr.sqrMagnitude < 1e-06f || rr.sqrMagnitude < 1e-06f) return 90f;
            float ang = Vector3.Angle(gr, rr);
            return Mathf.Min(ang, 180f - ang);
        }

        public static ModuleFENVAVANPezDispenser FindRack(Part p)
        {
            // Starts at the parent, so a part is never its own rack. It checks at most 16
            // ancestors and returns the nearest rack.
            Part cur = p != null ? p.parent : null;
            for (int i = 0; i < 16 && cur != null; i++, cur = cur.parent)
            {
                ModuleFENVAVANPezDispenser m = cur.FindModuleImplementing<ModuleFENVAVANPezDispenser>();
                if (m != null) return m;
            }
            return null;
        }

        // Editor: o pino rejeitado fica destacado em vermelho.
        private void UpdatePayloadAlign(List<Part> st)
        {
            // One pass counts misaligned parts and, in the editor, switches the red highlight on
            // or off only when a part's state changes, using the set to avoid repeats.
            int bad = 0;
            for (int i = 0; i < st.Count; i++)
            {
                bool wrong = MisalignDeg(st[i], part) > misalignLimit;
                if (wrong) bad++;
                if (HighLogic.LoadedSceneIsEditor)
                {
                    if (wrong && !highlighted.Contains(st[i]))
                    {
                        st[i].SetHighlightType(Part.HighlightType.OnMouseOver);
                        st[i].SetHighlightColor(Color.red);
                        st[i].SetHighlight(true, false);
                        highlighted.Add(st[i]);
                    }
                    else if (!wrong && highlighted.Contains(st[i]))
                    {
                        st[i].SetHighlightDefault();
                        highlighted.Remove(st[i]);
                    }
                }
            }
            // Second pass clears the highlight from parts that were destroyed or have left the
            // stack, collected first so the set is not changed while it is being enumerated.
            if (HighLogic.LoadedSceneIsEditor)
            {
                List<Part> gone = new List<Part>();
                foreach (Part p in highlighted)
                    if (p == null || !st.Contains(p)) gone.Add(p);
                foreach (Part p in gone)
                {
                    if (p != null) p.SetHighlightDefault();
                    highlighted.Remove(p);
                }
            }
            // Gives "-" for an empty stack, "Yes (5)" when all 5 parts are aligned, or for example
            // "2 turned or upside down".
            payloadAlignText = st.Count == 0 ? "-" : bad == 0 ? "Yes (" + st.Count + ")" : bad + " turned or upside down";
        }

        // A seta sai de cima da peca e aponta para a porta da PEZ (editor).
        private void UpdateArrow()
        {
            bool on = HighLogic.LoadedSceneIsEditor && showArrow;
            if (!on)
            {
                if (arrowGo != null) arrowGo.SetActive(false);
                return;
            }
            if (arrowGo == null)
            {
                arrowGo = new GameObject("FENVAVAN_PezDoorArrow");
                arrow = arrowGo.AddComponent<LineRenderer>();
                // Tries shaders in order and keeps the first one found. If none exists, the line
                // keeps its default material.
                Shader sh = Shader.Find("KSP/Particles/Alpha Blended") ??
                            Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                            Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null) arrow.material = new Material(sh);
                arrow.useWorldSpace = true;
                arrow.positionCount = 5;
                arrow.startWidth = arrow.endWidth = 0.09f;
                arrow.startColor = arrow.endColor = new Color(1f, 0.45f, 0.05f, 1f);
                if (arrow.material != null) arrow.material.color = new Color(1f, 0.45f, 0.05f, 1f);
                arrow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                arrow.receiveShadows = false;
            }
            arrowGo.SetActive(true);
            Transform tr = part.transform;
            // The five points draw one line from base to tip, out to one barb, back to the tip and
            // out to the other barb. It starts 0.62 up from the part, reaches 3.4 out, and the
            // barbs sit 0.45 back and 0.35 to each side.
            Vector3 along = -tr.forward;                                 // a porta fica no -forward da peca
            Vector3 o = tr.position + tr.up * 0.62f;
            Vector3 tip = o + along * 3.4f;
            Vector3 side = tr.right * 0.35f;
            Vector3 back = -along * 0.45f;
            arrow.SetPosition(0, o);
            arrow.SetPosition(1, tip);
            arrow.SetPosition(2, tip + back + side);
            arrow.SetPosition(3, tip);
            arrow.SetPosition(4, tip + back - side);
        }

        public void OnDestroy()
        {
            // Switches collisions back on for every tracked pair, so none stay ignored after the
            // rack is gone, then removes the arrow and the highlights.
            RestoreAllGhosts();
            if (arrowGo != null) UnityEngine.Object.Destroy(arrowGo);
            foreach (Part p in highlighted)
                if (p != null) p.SetHighlightDefault();
            highlighted.Clear();
        }

        // Cadeia pai/filho a partir do noh do fuso, seguindo o noh de baixo de cada pino.
        public List<Part> Stack()
        {
            // Index 0 is the part on the carriage node and the last entry is the next one
            // released. The chain starts only if that part is a child of this rack.
            List<Part> st = new List<Part>();
            AttachNode cn = part.FindAttachNode(carriageNode);
            Part cur = cn != null ? cn.attachedPart : null;
            if (cur == null || cur.parent != part) return st;
            while (cur != null && !st.Contains(cur))
            {
                st.Add(cur);
                AttachNode bn = cur.FindAttachNode(payloadBottomNode);
                Part next = bn != null ? bn.attachedPart : null;
                // If the bottom node does not lead to a child, the part's only child is used
                // instead. A part with several children ends the chain there.
                if ((next == null || next.parent != cur) && cur.children.Count == 1)
                    next = cur.children[0];
                // The walk also stops when a part repeats, through the Contains check, so a loop
                // in the links cannot run forever.
                if (next == null || next.parent != cur) break;
                cur = next;
            }
            return st;
        }

        private float Desired(int count)
        {
            // Gives (count − 1) × pitch, clamped to 0 through (capacity − 1) × pitch. One part
            // gives 0, and 12 parts with capacity 8 give the 3.605 cap.
            return Mathf.Clamp((count - 1) * pitch, 0f, (capacity - 1) * pitch);
        }

        private void SetPistonTarget(float target, bool unlock)
        {
            if (piston == null) return;
            // Unlocks the servo and starts the motor only when asked. Editor calls pass false.
            if (unlock)
            {
                if (piston.servoIsLocked) piston.DisengageServoLock();
                if (!piston.servoMotorIsEngaged) piston.EngageMotor();
            }
            float old = piston.targetExtension;
            piston.targetExtension = target;
            if (miUpdateTarget != null)
                miUpdateTarget.Invoke(piston, new object[] { old });
        }

        private bool PistonAt(float target)
        {
            // Arrival tolerance of 6 mm. A missing piston counts as arrived, so the cycle moves on
            // without it.
            return piston == null || Mathf.Abs(piston.currentExtension - target) < 0.006f;
        }

        private void LockIfWanted()
        {
            if (lockWhenIdle && piston != null && !piston.servoIsLocked)
                piston.EngageServoLock();
        }

        // Procura no navio a porta da PEZ (ModuleAnimateGeneric com a animacao da porta).
        private ModuleAnimateGeneric FindDoor()
        {
            // Scans every part of the vessel and returns the first animation module whose name
            // matches. It returns null when there is no vessel.
            if (vessel == null) return null;
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                List<ModuleAnimateGeneric> ms = vessel.parts[i].FindModulesImplementing<ModuleAnimateGeneric>();
                for (int j = 0; j < ms.Count; j++)
                    if (ms[j].animationName == doorAnimation) return ms[j];
            }
            return null;
        }

        private bool DoorOpen()
        {
            ModuleAnimateGeneric m = FindDoor();
            // The door counts as open once its animation time is past 0.97.
            return m == null || m.animTime > 0.97f;   // sem porta nenhuma no navio: nao bloqueia
        }

        private static ModuleDecouple Decoupler(Part p, string node)
        {
            // Picks the decoupler whose explosive node matches the given node id, or null if there
            // is none.
            List<ModuleDecouple> ds = p.FindModulesImplementing<ModuleDecouple>();
            for (int i = 0; i < ds.Count; i++)
                if (ds[i].explosiveNodeID == node) return ds[i];
            return null;
        }

        private void PlayPusher(bool forward)
        {
            if (pusher == null) return;
            AnimationState st = pusher[pusherAnimation];
            if (st == null) return;
            st.wrapMode = WrapMode.ClampForever;
            // Forward plays from the start at normal speed. Backward plays from the end at double
            // speed in reverse.
            st.speed = forward ? 1f : -2f;            // volta rapida
            st.normalizedTime = forward ? 0f : 1f;
            pusher.Play(pusherAnimation);
        }

        private static void Msg(string s)
        {
            // Four-second message in the upper left, with a fixed prefix.
            ScreenMessages.PostScreenMessage("PEZ: " + s, 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        // ---------------- ciclo: fuso desce -> solta -> empurrador empurra -> fuso desce ----------------

        private void BeginCycle()
        {
            // Accepted only in flight and from Idle or Wait, so presses during a running cycle are
            // ignored.
            if (!HighLogic.LoadedSceneIsFlight || (phase != Phase.Idle && phase != Phase.Wait)) return;
            if (Stack().Count == 0)
            { Msg("the rack is empty."); autoDeploy = false; phase = Phase.Idle; return; }

            // todos os pinos tem de estar alinhados com a ranhura
            List<Part> st = Stack();
            // Every part must pass. Messages count from the bottom, st.Count − i, so the bottom
            // part is number 1.
            for (int i = 0; i < st.Count; i++)
            {
                float ang = MisalignDeg(st[i], part);
                if (ang > misalignLimit)
                {
                    if (UpsideDown(st[i], part))
                        Msg("Globelink " + (st.Count - i) + " of " + st.Count +
                            " is upside down. In the VAB, attach it by the folded panels side (top node), panels and dishes up.");
                    else
                        Msg("Globelink " + (st.Count - i) + " of " + st.Count + " is turned " +
                            ang.ToString("0") + "\u00b0. Its long side has to be parallel to the door: in the VAB, turn the stack 90\u00b0.");
                    autoDeploy = false; phase = Phase.Idle;
                    return;
                }
            }
            // A closed door aborts a manual release with a message. Under auto release the cycle
            // parks in Wait with waitingDoor set.
            if (!DoorOpen())
            {
                if (!autoDeploy) { Msg("open the PEZ door before releasing."); phase = Phase.Idle; return; }
                waitingDoor = true; phase = Phase.Wait; phaseTime = 0f;   // espera que a porta abra
                return;
            }
            waitingDoor = false;
            StartLower(thenRelease: true);
        }

        private void StartLower(bool thenRelease)
        {
            // An empty stack here means everything has been released. Auto release stops and the
            // piston is locked if wanted.
            int n = Stack().Count;
            if (n == 0)
            { Msg("all the Globelinks are out."); autoDeploy = false; LockIfWanted(); phase = Phase.Idle; return; }
            lowerTarget = Desired(n);
            releaseAfterLower = thenRelease;
            // If the piston is already in place, AfterLower runs at once in this same call, with
            // no Lower phase.
            if (PistonAt(lowerTarget)) { AfterLower(); return; }
            SetPistonTarget(lowerTarget, unlock: true);
            phase = Phase.Lower;
            phaseTime = 0f;
        }

        private void AfterLower()
        {
            // Locks first so the piston is held while the release or the wait follows.
            LockIfWanted();
            if (releaseAfterLower) Release();
            else if (autoDeploy && Stack().Count > 0) { phase = Phase.Wait; phaseTime = 0f; }
            else phase = Phase.Idle;
        }

        private void Release()
        {
            List<Part> st = Stack();
            if (st.Count == 0) { phase = Phase.Idle; return; }

            // Bottom of the chain, the part farthest from the carriage.
            Part payload = st[st.Count - 1];                                  // o de baixo (fim da cadeia) vai sair
            // With two or more parts, the payload's own top-node decoupler is used. With one, the
            // rack's carriage-node decoupler is used, falling back to the payload's top node.
            ModuleDecouple d = st.Count >= 2 ? Decoupler(payload, payloadTopNode) : Decoupler(part, carriageNode);
            if (d == null) d = Decoupler(payload, payloadTopNode);
            // Angular velocity is read before decoupling and copied to the released part so it
            // keeps the ship's spin.
            Vector3 angVel = part.Rigidbody != null ? part.Rigidbody.angularVelocity : Vector3.zero;

            // With no decoupler, or one already fired, the part is detached through Part.decouple
            // instead.
            if (d != null && !d.isDecoupled) d.Decouple();                    // solta o pino
            else payload.decouple(0);
            released = payload;
            if (released.Rigidbody != null) released.Rigidbody.angularVelocity = angVel;

            deployedCount++;
            // Renaming and collision masking happen only if the part really became a separate
            // vessel.
            if (released.vessel != null && released.vessel != vessel)
                released.vessel.vesselName = "Globelink " + deployedCount + " - " + vessel.vesselName;
            // desliga a colisao com o navio enquanto o pino sai
            if (released.vessel != null && released.vessel != vessel) IgnoreShip(released);
            PlayPusher(true);                                                  // o empurrador empurra
            phase = Phase.Push;
            phaseTime = 0f;
            Msg("Globelink " + deployedCount + " released, going out through the slot.");
        }

        // Desliga a colisao entre o pino solto e as pecas do navio ate' ele se afastar.
        private void IgnoreShip(Part p)
        {
            if (p == null || vessel == null) return;
            Ghost g = new Ghost();
            g.p = p;
            // Every collider of the released part is paired with every collider of each ship part,
            // so the pair count is a product: 4 colliders against 200 gives 800.
            List<Collider> mine = p.FindModelComponents<Collider>();
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                List<Collider> b = vessel.parts[i].FindModelComponents<Collider>();
                for (int k = 0; k < mine.Count; k++)
                    for (int m = 0; m < b.Count; m++)
                        if (mine[k] != null && b[m] != null)
                        {
                            Physics.IgnoreCollision(mine[k], b[m], true);
                            g.a.Add(mine[k]); g.b.Add(b[m]);
                        }
            }
            ghosts.Add(g);
        }

        private static void SetIgnore(Ghost g, bool ignore)
        {
            for (int i = 0; i < g.a.Count; i++)
                if (g.a[i] != null && g.b[i] != null) Physics.IgnoreCollision(g.a[i], g.b[i], ignore);
        }

        // Assim que o pino se afasta do casco a colisao volta a ligar (ou ao fim de 300 s).
        private void UpdateGhosts(float dt)
        {
            // Reference point 0.6 above the rack, used for the distance check below.
            Vector3 origin = part.transform.position + part.transform.up * 0.6f;
            for (int i = ghosts.Count - 1; i >= 0; i--)
            {
                Ghost g = ghosts[i];
                g.t += dt;
                // A ghost ends when its part is gone, has rejoined this vessel, or is far enough
                // away, or after 300 s in any case. A destroyed part's pairs are not touched.
                bool gone = g.p == null || g.p.vessel == null;
                bool clear = gone || g.p.vessel == vessel
                    || Vector3.Distance(g.p.transform.position, origin) - hullRadius > collisionRestoreDistance;
                if (clear || g.t > 300f)
                {
                    if (!gone) SetIgnore(g, false);
                    ghosts.RemoveAt(i);
                }
                else SetIgnore(g, true);
            }
        }

        private void RestoreAllGhosts()
        {
            for (int i = 0; i < ghosts.Count; i++) SetIgnore(ghosts[i], false);
            ghosts.Clear();
        }

        private void PushReleased(bool ramp)
        {
            if (released == null || released.vessel == null || released.vessel == vessel) return;
            // velocidade relativa ao navio, ao longo do eixo do slot
            Rigidbody carRb = part.Rigidbody != null ? part.Rigidbody : vessel.rootPart != null ? vessel.rootPart.Rigidbody : null;
            if (carRb == null) return;
            Vector3 baseAxis = -part.transform.forward;                        // o slot fica no -forward da peca
            Vector3 carVel = carRb.GetPointVelocity(released.transform.position);
            // With ramp on, the minimum outward speed grows from 0 to pushSpeed over 0.4 s: at 0.2
            // s it is 0.25 m/s.
            float endV = pushSpeed * (ramp ? Mathf.Clamp01(phaseTime / 0.4f) : 1f);
            List<Part> parts = released.vessel.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                Rigidbody rb = p.Rigidbody;
                if (rb == null) continue;
                // Max keeps a faster outward speed and never slows the part. Building velocity
                // from carVel plus the axis term removes any sideways drift relative to the ship.
                float a = Mathf.Max(Vector3.Dot(rb.velocity - carVel, baseAxis), endV);
                rb.velocity = carVel + baseAxis * a;
                rb.angularVelocity = carRb.angularVelocity;
            }
        }

        public void FixedUpdate()
        {
            // Skipped while the vessel is packed, so phase timers do not run then.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed) return;
            // phaseTime grows in every phase, and each phase change resets it where timing
            // matters.
            phaseTime += TimeWarp.fixedDeltaTime;
            UpdateGhosts(TimeWarp.fixedDeltaTime);

            switch (phase)
            {
                case Phase.Idle:
                    // Under auto release, Idle tries a new cycle on every step. BeginCycle turns
                    // auto off when it cannot continue.
                    if (autoDeploy) BeginCycle();
                    break;

                case Phase.Wait:
                    if (!autoDeploy) { phase = Phase.Idle; waitingDoor = false; }
                    else if (waitingDoor)
                    {
                        // Returns to Idle before calling BeginCycle, because BeginCycle only
                        // starts from Idle or Wait and sets the next phase itself.
                        if (DoorOpen()) { phase = Phase.Idle; BeginCycle(); }
                    }
                    else if (phaseTime >= autoInterval) { phase = Phase.Idle; BeginCycle(); }
                    break;

                case Phase.Lower:
                    // A servo still locked 0.3 s into lowering aborts the cycle.
                    if (piston != null && piston.servoIsLocked && phaseTime > 0.3f)
                    {
                        // pistao travado: avisa e desliga, nao espera para sempre
                        Msg("piston locked half way down; unlock it to go on.");
                        autoDeploy = false; phase = Phase.Idle;
                        break;
                    }
                    // Needs 6 mm accuracy and at least 0.5 s. After 20 s, 2 cm is accepted. After
                    // 60 s the cycle aborts and the position is logged.
                    if (PistonAt(lowerTarget) && phaseTime > 0.5f) AfterLower();
                    else if (phaseTime > 20f && piston != null &&
                             Mathf.Abs(piston.currentExtension - lowerTarget) < 0.02f)
                        AfterLower();                       // quase no alvo: serve
                    else if (phaseTime > 60f)
                    {
                        Msg("the piston did not reach its position (it is at " +
                            (piston != null ? piston.currentExtension.ToString("0.000") : "?") +
                            " m, alvo " + lowerTarget.ToString("0.000") + " m).");
                        Debug.LogWarning("[FENVAVAN] PEZ rack: piston stuck at " +
                            (piston != null ? piston.currentExtension.ToString("0.0000") : "?") +
                            " m, target " + lowerTarget.ToString("0.0000") + " m, locked " +
                            (piston != null && piston.servoIsLocked));
                        autoDeploy = false; phase = Phase.Idle;
                    }
                    break;

                case Phase.Push:
                    PushReleased(true);
                    // With defaults the pusher returns after 2.4 s, and the part keeps being
                    // pushed during Clear.
                    if (phaseTime >= stroke / pushSpeed)
                    {
                        PlayPusher(false);                 // volta
                        phase = Phase.Clear;
                        phaseTime = 0f;
                    }
                    break;

                case Phase.Clear:
                    // saiu do slot: desce o fuso para o proximo
                    bool outside = released == null || released.vessel == null || released.vessel == vessel ||
                        Vector3.Dot(released.transform.position - part.transform.position, -part.transform.forward) > clearDistance;
                    if (outside) { released = null; StartLower(false); }
                    else if (phaseTime > 25f) { Msg("the Globelink did not leave the slot; dispenser stopped."); released = null; autoDeploy = false; phase = Phase.Idle; }
                    else PushReleased(false);
                    break;
            }
        }

        public void Update()
        {
            // Only flight and editor scenes are handled.
            if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
            // Runs once, one second into the editor. If the rack is empty and its target sits more
            // than 1 cm below the full height, the carriage is raised to (capacity − 1) × pitch.
            if (HighLogic.LoadedSceneIsEditor && !editorRaised)
            {
                editorAge += Time.deltaTime;
                if (editorAge > 1f)
                {
                    editorRaised = true;
                    try
                    {
                        float full = (capacity - 1) * pitch;
                        if (piston != null && Stack().Count == 0 && piston.targetExtension < full - 0.01f)
                            SetPistonTarget(full, unlock: false);
                    }
                    catch (Exception e) { Debug.LogWarning("[FENVAVAN] PEZ rack: could not raise the carriage in the editor: " + e.Message); }
                }
            }
            UpdateArrow();
            // Menu texts refresh every 0.25 s instead of every frame, since each refresh rebuilds
            // the stack.
            textTimer -= Time.deltaTime;
            if (textTimer > 0f) return;
            textTimer = 0.25f;
            UpdateTexts();
        }

        private void UpdateTexts()
        {
            List<Part> st = Stack();
            stackText = st.Count + " / " + capacity;
            UpdatePayloadAlign(st);
            UpdateArrow();
            switch (phase)
            {
                case Phase.Idle: stateText = "Idle"; break;
                case Phase.Lower: stateText = "Lowering the stack"; break;
                case Phase.Push: stateText = "Pushing"; break;
                case Phase.Clear: stateText = "Going out through the slot"; break;
                case Phase.Wait:
                    // With a 15 s interval and phaseTime 3.2, this shows "Next in 12 s". It never
                    // goes below 0.
                    stateText = waitingDoor ? "Waiting for the PEZ door" : "Next in " + Mathf.CeilToInt(Mathf.Max(0, autoInterval - phaseTime)) + " s";
                    break;
            }
            if (HighLogic.LoadedSceneIsEditor) alignText = AlignText();

            // The toggle event's label follows the servo's actual lock state.
            BaseEvent be = Events["EventLockToggle"];
            if (be != null) be.guiName = IsLocked() ? "Piston: locked (unlock)" : "Piston: free (lock)";
        }

        // O forward da peca tem de coincidir com o da peca-mae que tem a porta da PEZ.
        private string AlignText()
        {
            // Checks only the direct parent for the door module.
            Part dp = part.parent;
            if (dp == null) return "-";
            bool hasdoor = false;
            List<ModuleAnimateGeneric> mg = dp.FindModulesImplementing<ModuleAnimateGeneric>();
            for (int i = 0; i < mg.Count; i++) if (mg[i].animationName == doorAnimation) hasdoor = true;
            if (!hasdoor) return "no PEZ door";
            // Forward vectors are compared in the plane perpendicular to the rack's up axis, and
            // within 3° counts as aligned. Unlike MisalignDeg the angle is not folded, so a
            // reversed rack reports turn 180°.
            Vector3 axis = part.transform.up;
            Vector3 rackForward = Vector3.ProjectOnPlane(part.transform.forward, axis);
            Vector3 doorForward = Vector3.ProjectOnPlane(dp.transform.forward, axis);
            float ang = Vector3.Angle(rackForward, doorForward);
            return ang < 3f ? "Yes" : "No (turn " + ang.ToString("0") + "°)";
        }

        public override string GetInfo()
        {
            // Part info text, built from capacity and pushSpeed.
            return "Globelink rack, capacity " + capacity + ". Lowers the stack, releases the bottom Globelink and pushes it out through the PEZ slot at " +
                pushSpeed.ToString("0.0") + " m/s. Needs the PEZ door open.";
        }
    }
}
