/*
 * Drives a statue-like enemy. It may move only while no player is looking at it, and it kills a
 * player who has been near it for long enough. Every client runs LocalWatch, which decides whether
 * its own player can see the statue and reports that to the host, and Sounds, which sets the drag
 * and rattle audio. Only the host runs HostLogic, which freezes or moves the body and asks Plan
 * for a mode and a goal. Plan builds on the territory that BuildTurf sets up at spawn. A kill
 * takes a round trip: the host strikes, the victim's own client confirms it was not looking, and
 * the host applies the kill only within two seconds of its own strike. The blink meter and lid
 * overlay live in static fields shared by every instance, so they are ticked and drawn at most
 * once per frame.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Peanut
{
    /// <summary>
    /// Host-driven statue behaviour on top of the game's enemy body. It holds
    /// still and keeps to the floor while any player is looking, advances along
    /// its NavMesh path while nobody is, and kills within reach once a player
    /// has been near it long enough. Nearness is tracked per player viewID so a
    /// respawned player starts afresh.
    /// </summary>
    public class PeanutAI : MonoBehaviour
    {
        /// <summary>
        /// Base point for the three sight-test heights and for measuring visible speed; with it
        /// unset, LocalWatch and Sounds both return early.
        /// </summary>
        public Transform model;
        public AudioSource drag;
        public AudioSource sfx;
        /// <summary>
        /// Height above the model's position used as the third, face-level sight sample next to 0.3
        /// and 1.1.
        /// </summary>
        public float faceHeight;

        Enemy enemy;
        PhotonView photonView;
        /// <summary>
        /// Player viewID mapped to the time that player's last report of watching expires.
        /// SetWatching stores now plus 1.5 seconds, so a report at t=10 keeps the statue frozen
        /// until 11.5 unless it is refreshed or withdrawn.
        /// </summary>
        readonly Dictionary<int, float> watchedUntil = new Dictionary<int, float>();
        /// <summary>
        /// Starts in the past so the first lunge is not held back by the 0.4 second spacing in
        /// HostLogic.
        /// </summary>
        float lastBurst = -10f;
        /// <summary>
        /// One path object reused by every Burst instead of allocating a new one each lunge.
        /// </summary>
        readonly NavMeshPath burstPath = new NavMeshPath();
        /// <summary>
        /// A player may hold the body for at most this long, even while it is watched, before
        /// HostLogic shakes it loose.
        /// </summary>
        const float MaxHoldSeconds = 3f;
        /// <summary>
        /// Player viewID mapped to the time that player first came within WarnRange. Entries are
        /// dropped only beyond 18 metres, so moving between 15 and 18 metres keeps the timer
        /// running.
        /// </summary>
        readonly Dictionary<int, float> nearSince = new Dictionary<int, float>();
        /// <summary>
        /// Prey chosen by the last Plan. HostLogic's kill check uses it, and it sets where the
        /// border spot is placed when the territory empties.
        /// </summary>
        PlayerAvatar target;
        /// <summary>
        /// True when any entry in watchedUntil has not expired yet; recomputed at the start of each
        /// host frame.
        /// </summary>
        bool watched;
        /// <summary>
        /// Holds last frame's 'still' result, not only whether it was watched. A true-to-false
        /// change triggers a lunge, and FixedUpdate uses it to hold the body on slopes.
        /// </summary>
        bool wasWatched;
        bool despawning;
        /// <summary>
        /// Seconds until it may strike again: 1 after OnEnable, 1.5 after each strike, counted down
        /// every host frame.
        /// </summary>
        float killCooldown;
        /// <summary>
        /// Seconds spent far from every player outside territory mode; at 20 it relocates toward
        /// them.
        /// </summary>
        float aloneTimer;
        /// <summary>
        /// Until this time it stays still after arriving. Being looked at clears it at once, so the
        /// grace only covers time when nobody is looking.
        /// </summary>
        float graceUntil;
        /// <summary>
        /// Seconds of continuous holding by players; reset to zero when released or shaken off.
        /// </summary>
        float heldFor;
        Quaternion facing = Quaternion.identity;
        /// <summary>
        /// Furthest a single lunge may move along the path, in metres.
        /// </summary>
        const float BurstDistance = 2.5f;
        const float GraceSeconds = 5f;
        /// A player has to have been this near for this long before it may
        /// strike, so there is always a moment of awareness first.
        const float WarnRange = 15f;
        /// <summary>
        /// Example: a player who comes within 15 metres at t=20 can be struck from t=22.5 on,
        /// provided they stay within 18 metres.
        /// </summary>
        const float WarnSeconds = 2.5f;

        bool moving;            // peer-synced: drives drag volume on remote clients
        bool localSees;         // are THIS client's players looking?
        /// <summary>
        /// While the local player keeps seeing it, the true report is resent every 0.15 seconds so
        /// the host's 1.5 second expiry never lapses.
        /// </summary>
        float nextReport;
        /// <summary>
        /// Earliest time the next close-range rattle may play, randomised between 6 and 14 seconds
        /// after each one.
        /// </summary>
        float nextRattle;
        /// <summary>
        /// Last value sent to the host; a change is reported at once, without waiting for
        /// nextReport.
        /// </summary>
        bool reportedSees = false;

        // measured from the model, so the drag sound follows what is seen
        Vector3 lastModelPos;
        /// <summary>
        /// Model speed, capped at 30 and eased toward the latest reading, so one jumpy frame barely
        /// moves the drag volume.
        /// </summary>
        float speedSmoothed;

        /// <summary>
        /// Static, so seeing any instance counts toward the one shared meter. LocalWatch sets
        /// lookingThisFrame, and TickMeter moves it into lookedLastFrame at the start of the next
        /// frame.
        /// </summary>
        internal static bool lookingThisFrame;
        internal static bool lookedLastFrame;
        internal static float eyes = 1f;   // 1 = fresh, 0 = the lids close
        /// <summary>
        /// End time of the current blink; the meter stays frozen and the screen stays dark until
        /// then.
        /// </summary>
        internal static float blinkUntil = -10f;
        internal static int meterFrame = -1;   // TickMeter runs once per frame, by whoever asks first
        const float DrainSeconds = 7f;       // a full meter spent in one go
        const float RecoverSeconds = 10f;   // a full meter earned back by looking away
        const float BlinkSeconds = 0.2f;
        const float CloseSeconds = 0.08f;
        const float OpenSeconds = 0.12f;
        const float BlinkDarkness = 0.92f;  // the eyelids still leave a sliver
        internal const float BarBelowCentre = 0.13f; // the blink meter underneath, clear of the blackout
        /// <summary>
        /// Sight is held this long after the last frame it was actually seen, so a moment behind a
        /// pillar or off-screen does not release it.
        /// </summary>
        const float LookAwaySeconds = 0.25f;

        /// <summary>
        /// Cached answers from Lit: positive for 0.5 seconds, negative for 0.3. They are kept per
        /// instance but reused for any sample point and viewer while they last.
        /// </summary>
        float litUntil, unlitUntil;
        /// <summary>
        /// Scene lights, shared by all instances and searched for again at most every 3 seconds.
        /// </summary>
        static Light[] lamps = new Light[0];
        static float lampsAt = -100;

        /// <summary>
        /// One-pixel black and white textures and two 64-pixel alpha ramps. OnGUI builds them once,
        /// the first time it needs them.
        /// </summary>
        static Texture2D solid, white, fadeDown, fadeUp;
        /// <summary>
        /// Frame last drawn by OnGUI. It is static so that, with several statues, the meter and
        /// lids are drawn once and not once per instance.
        /// </summary>
        static int drawnFrame = -1;
        /// Eased in and out, so it never pops off or on.
        static float barAlpha;

        /// <summary>
        /// Nav position and rotation recorded at spawn, where GoHome puts it back.
        /// </summary>
        Vector3 homeSpot;
        Quaternion homeFacing;
        /// <summary>
        /// Set by BuildTurf only when the territory holds at least one level point.
        /// </summary>
        bool hasTurf;
        /// <summary>
        /// Going home was asked for while it was watched; Plan carries it out on the first
        /// unwatched frame.
        /// </summary>
        bool homePending;
        /// <summary>
        /// Border mode's target, the time it started, and whether a player has seen it there; these
        /// decide when it gives up and goes home.
        /// </summary>
        Vector3 borderSpot;
        float borderSince;
        bool seenAtBorder;
        const float BorderGiveUpSeconds = 25f;

        /// <summary>
        /// Rooms in the territory and every usable level point inside them. wasInTurf remembers
        /// each player's last inside-or-outside answer.
        /// </summary>
        readonly HashSet<RoomVolume> turfRooms = new HashSet<RoomVolume>();
        readonly List<LevelPoint> turfPoints = new List<LevelPoint>();
        readonly Dictionary<int, bool> wasInTurf = new Dictionary<int, bool>();

        // The player it went into hiding for, and when they were last seen
        // chased by something else.
        PlayerAvatar waitingFor;
        /// <summary>
        /// Time the player it is hiding from was last seen chased by another enemy; ClearSeconds
        /// must pass after that before it comes out.
        /// </summary>
        float clearSince;
        const float ClearSeconds = 3f;

        /// <summary>
        /// Player viewID mapped to the time the host struck that player. Caught accepts a
        /// confirmation only within 2 seconds of this and then removes the entry, so one strike
        /// gives at most one kill.
        /// </summary>
        readonly Dictionary<int, float> strikes = new Dictionary<int, float>();

        // Time of the last frame the local player actually had it in sight.
        float lastInSight = -99;

        /// <summary>
        /// Shared buffer for every raycast here; each cast reports at most 16 hits.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Waiting sleeps at home until a player enters the territory; Hunting chases prey; Border
        /// waits at the territory edge after it empties; Hidden hides until the player it left
        /// alone is no longer chased by another enemy.
        /// </summary>
        enum Mode { Waiting, Hunting, Border, Hidden }
        Mode mode = Mode.Hunting;

        /// <summary>
        /// Hooks the game's spawn and death events when those components exist; without them
        /// OnSpawn and OnDeath are never called from here.
        /// </summary>
        void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            var spawn = GetComponent<EnemyStateSpawn>();
            if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
            var health = GetComponent<EnemyHealth>();
            if (health) health.onDeath.AddListener(OnDeath);
        }

        /// <summary>
        /// Refreshing the RPC cache lets Photon find this component's PunRPC methods. Old watch
        /// reports are cleared, and a one second cooldown stops a strike right after enabling.
        /// </summary>
        void OnEnable()
        {
            if (photonView) photonView.RefreshRpcMonoBehaviourCache();
            watchedUntil.Clear();
            despawning = false;
            killCooldown = 1f;
        }

        /// <summary>
        /// Order matters: sounds load once, LocalWatch runs on every client and ticks the shared
        /// meter, the host then decides movement using the reports just made, and Sounds follows
        /// the model's motion.
        /// </summary>
        void Update()
        {
            if (!PeanutAssets.StoneDrag && !PeanutAssets.Loading) PeanutAssets.LoadSounds(this);
            LocalWatch();
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostLogic();
            Sounds();
        }

        /// <summary>
        /// Host-only frame. It freezes or moves the body, lunges the first frame nobody is looking,
        /// checks for a kill and relocates a stranded statue. It returns at once without a physics
        /// body, and calls despawn only once.
        /// </summary>
        void HostLogic()
        {
            var er = enemy.Rigidbody;
            var rb = er ? er.rb : null;
            if (!rb) return;

            if (enemy.CurrentState == EnemyState.Despawn)
            {
                if (!despawning)
                {
                    despawning = true;
                    enemy.EnemyParent.Despawn();
                }
                return;
            }

            // Any unexpired watch report from any player makes it watched; being looked at also
            // ends the arrival grace early.
            watched = false;
            foreach (var kv in watchedUntil)
            {
                if (kv.Value > Time.time) { watched = true; break; }
            }
            if (watched) graceUntil = 0;

            bool go = Plan(rb.position, out var prey, out var goal);
            target = prey;
            killCooldown -= Time.deltaTime;
            UpdateNearness(rb.position);

            // Nobody carries it off: shaken loose once unwatched, or after a while regardless.
            var grab = er.physGrabObject;
            // Release example: held 3.2 seconds while watched exceeds MaxHoldSeconds; held while
            // unwatched and past the grace, it is shaken loose on the first such frame.
            bool held = grab && grab.playerGrabbing.Count > 0;
            heldFor = held ? heldFor + Time.deltaTime : 0;
            if (held && ((!watched && Time.time >= graceUntil) || heldFor > MaxHoldSeconds))
            {
                er.GrabReleaseShake();
                grab.grabDisableTimer = 1.5f;
                heldFor = 0;
            }

            // It stays still during the grace, while watched, when Plan gives no goal, or while
            // stunned.
            bool still = Time.time < graceUntil || watched || !go || enemy.IsStunned();
            if (still)
            {
                // Only on the first still frame is velocity zeroed and the body dropped onto the
                // floor. After that the agent is warped onto the body every frame, so moving
                // resumes from where the body actually is.
                if (!wasWatched)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    SnapToFloor(rb);
                }
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(rb.position, false);
                er.DisableFollowPosition(0.2f, 10f);
                er.DisableFollowRotation(0.2f, 10f);
                SetMoving(false);
            }
            else
            {
                // The moment everyone looks away it lunges a little along its path.
                if (wasWatched && Time.time - lastBurst > 0.4f)
                {
                    // Lunges at most once every 0.4 seconds, on the first moving frame after a
                    // still one.
                    lastBurst = Time.time;
                    Burst(rb, goal);
                }

                // The configured speed drives the agent; the body's follow speed is set to twice
                // that so it keeps up with the agent.
                float speed = Plugin.MoveSpeed.Value;
                enemy.NavMeshAgent.OverrideAgent(speed, 200f, 0.2f);
                er.OverrideFollowPosition(0.2f, speed * 2f, -1f);

                // The follow target is held 1.11 metres above the floor under the statue, the same
                // height SnapToFloor uses, so it glides rather than climbs.
                if (er.followTarget)
                {
                    var pos = enemy.transform.position;
                    float floorY = pos.y;
                    if (FloorBelow(pos + Vector3.up * 0.5f, 1.1f, out var floor)) floorY = floor.point.y;
                    er.followTarget.position = new Vector3(pos.x, floorY + 1.1f + 0.01f, pos.z);
                }

                var agent = enemy.NavMeshAgent.Agent;
                // A new path is requested only when none is pending and the current one is missing
                // or ends more than 0.5 metres from the goal, since 0.25 is a squared distance.
                if (!agent.pathPending && (!agent.hasPath || (agent.destination - goal).sqrMagnitude > 0.25f))
                    enemy.NavMeshAgent.SetDestination(goal);
                enemy.SetChaseTimer();

                // The facing is kept when the goal is within 0.1 metres flat, so standing on its
                // goal does not make it spin.
                var dir = goal - rb.position; dir.y = 0;
                if (dir.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(dir);
                transform.rotation = facing;
                rb.rotation = facing;
                SetMoving(true);

                // Strike test: the goal, which is the prey's position while hunting, within 1.15
                // metres flat and 1.6 vertically; the cooldown spent; the player near for
                // WarnSeconds; and a clear line from just above the base to a metre above the
                // player's feet.
                var gap = goal - rb.position;
                float dy = gap.y;
                gap.y = 0;
                if (target && gap.magnitude < 1.15f && Mathf.Abs(dy) < 1.6f && killCooldown <= 0 &&
                    target.playerHealth && Warned(target) &&
                    !SightBlocked(rb.position + Vector3.up * 0.4f, target.transform.position + Vector3.up * 1f, target))
                {
                    killCooldown = 1.5f;
                    Strike(target, rb.position);
                }
            }
            // Gravity is on only while still, so a moving body follows the agent's path without
            // falling behind it.
            er.gravity = still;
            wasWatched = still;

            // Stranded with nobody about for a while: move somewhere closer to the players.
            aloneTimer = UsesTurf || mode == Mode.Hidden || (bool)Nearest(rb.position, 45f)
                ? 0f : aloneTimer + Time.deltaTime;
            // After 20 seconds alone and unwatched it picks a returned level point at least 15
            // metres from every active player. Each later candidate replaces the pick with chance
            // 0.35, then it teleports there and starts a fresh arrival grace.
            if (aloneTimer > 20f && !watched)
            {
                aloneTimer = 0;
                LevelPoint pick = null;
                var points = SemiFunc.LevelPointsGetPlayerDistance(rb.position, 15f, 30f, false);
                if (points != null)
                {
                    foreach (var lp in points)
                    {
                        if (!lp || !FarFromEveryone(lp.transform.position, 15f)) continue;
                        if (pick == null || Random.value < 0.35f) pick = lp;
                    }
                }
                if (pick && NavMesh.SamplePosition(pick.transform.position, out var h, 3f, NavMesh.AllAreas))
                {
                    er.physGrabObject.Teleport(h.position + Vector3.up * 1.15f, transform.rotation);
                    enemy.NavMeshAgent.Warp(h.position, false);
                    Arrived();
                }
            }
        }

        /// <summary>
        /// Host-only physics. It runs only while the body is still or held by a player; a moving,
        /// unheld statue is left alone.
        /// </summary>
        void FixedUpdate()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            bool grabbed = enemy && enemy.Rigidbody && enemy.Rigidbody.physGrabObject &&
                           enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0;
            if (!wasWatched && !grabbed) return;

            var er = enemy ? enemy.Rigidbody : null;
            var rb = er ? er.rb : null;
            if (!rb) return;

            // Standing on a slope while frozen: cancel the downhill pull so it does not slide.
            if (wasWatched && !grabbed && FloorBelow(rb, 0.25f, out var floor))
            {
                // The correction applies only on slopes whose normal has y between 0.5 and 0.999,
                // roughly 3 to 60 degrees; flat floor needs none and steeper faces are not treated
                // as floor.
                var nrm = floor.normal;
                if (nrm.y > 0.5f && nrm.y < 0.999f)
                {
                    // Effective gravity includes the body's custom gravity. Cancelling only its
                    // part along the slope holds the body in place, and below 0.3 m/s any sideways
                    // drift is removed too.
                    var g = Physics.gravity + Vector3.down * (er.customGravity / Mathf.Max(0.01f, rb.mass));
                    rb.AddForce(-(g - nrm * Vector3.Dot(g, nrm)), ForceMode.Acceleration);
                    var v = rb.linearVelocity;
                    if (v.sqrMagnitude < 0.09f) rb.linearVelocity = nrm * Vector3.Dot(v, nrm);
                }
            }

            // Keep pushes and drags from shoving it off the NavMesh.
            var vel = rb.linearVelocity;
            // Pushes slower than 0.05 m/s are ignored. Otherwise it looks 0.45 metres plus one
            // physics step ahead on the NavMesh and removes any velocity that points through the
            // mesh edge.
            var flat = new Vector3(vel.x, 0, vel.z);
            if (flat.sqrMagnitude < 0.0025f) return;
            if (!NavMesh.SamplePosition(rb.position + Vector3.down * 1.1f, out var here, 1.2f, NavMesh.AllAreas)) return;

            var dir = flat.normalized;
            var ahead = here.position + dir * (0.45f + flat.magnitude * Time.fixedDeltaTime);
            if (NavMesh.Raycast(here.position, ahead, out var edge, NavMesh.AllAreas))
            {
                // Example: flat velocity (2,0,0) against an edge normal of (-1,0,0) gives an
                // inward component of 2, leaving (0,0,0). A vertical normal falls back to the
                // opposite of the motion and stops it completely.
                var wall = edge.normal;
                wall.y = 0;
                if (wall.sqrMagnitude < 0.0001f) wall = -dir;
                else wall.Normalize();
                float into = Vector3.Dot(flat, -wall);
                if (into > 0) flat += wall * into;
                rb.linearVelocity = new Vector3(flat.x, vel.y, flat.z);
            }
        }

        /// <summary>
        /// Moves instantly a short way along the NavMesh path toward the goal, stopping short of
        /// the goal and of any wall. It does nothing if the body is off the NavMesh, no path exists
        /// or there is no room.
        /// </summary>
        void Burst(Rigidbody rb, Vector3 toPos)
        {
            if (!NavMesh.SamplePosition(rb.position + Vector3.down * 1.1f, out var from, 1.5f, NavMesh.AllAreas)) return;
            if (!NavMesh.CalculatePath(from.position, toPos, NavMesh.AllAreas, burstPath) || burstPath.corners.Length < 2) return;

            float flatDist = Vector3.Distance(new Vector3(from.position.x, 0, from.position.z), new Vector3(toPos.x, 0, toPos.z));
            // It stops 0.92 metres before the goal. Example: a goal 3 metres away flat gives a
            // budget of min(2.5, 2.08) = 2.08 metres along the path corners.
            float left = Mathf.Min(BurstDistance, Mathf.Max(0, flatDist - 0.92f));
            var end = from.position;
            var corners = burstPath.corners;
            for (int i = 1; i < corners.Length && left > 0.01f; i++)
            {
                float seg = Vector3.Distance(end, corners[i]);
                if (seg <= left) { left -= seg; end = corners[i]; }
                else { end = Vector3.MoveTowards(end, corners[i], left); left = 0; }
            }

            // Never through a wall.
            var eye = from.position + Vector3.up * 1.2f;
            // A ray at 1.2 metres height from the start toward the end, reaching 0.4 metres past
            // it, ignores its own body and players. The nearest other hit minus 0.45 is the room
            // it has left.
            var ray = end + Vector3.up * 1.2f - eye;
            if (ray.magnitude < 0.05f) return;
            int n = Physics.RaycastNonAlloc(eye, ray.normalized, hits, ray.magnitude + 0.4f,
                                            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            float room = ray.magnitude;
            for (int i = 0; i < n; i++)
            {
                var t = hits[i].transform;
                if (!t || t.IsChildOf(enemy.EnemyParent.transform) || t.GetComponentInParent<PlayerAvatar>() || t.CompareTag("Player")) continue;
                room = Mathf.Min(room, hits[i].distance - 0.45f);
            }
            if (room <= 0.05f) return;

            // The end is clamped along the straight line from the start, then the body is set 1.12
            // metres up, snapped to the floor and the agent warped after it.
            end = from.position + (end - from.position).normalized * Mathf.Min(room, (end - from.position).magnitude);
            rb.position = end + Vector3.up * 1.12f;
            rb.linearVelocity = Vector3.zero;
            SnapToFloor(rb);
            enemy.NavMeshAgent.Warp(end, false);

            var face = toPos - end;
            face.y = 0;
            if (face.sqrMagnitude > 0.01f)
            {
                facing = Quaternion.LookRotation(face);
                rb.rotation = facing;
                transform.rotation = facing;
            }
        }

        /// <summary>
        /// Casts from 0.2 metres above the body centre, far enough to reach 'slack' below a body
        /// resting 1.1 metres above its floor; for example, a slack of 0.25 casts 1.55 metres.
        /// </summary>
        bool FloorBelow(Rigidbody rb, float slack, out RaycastHit floor)
        {
            return FloorBelow(rb.position + Vector3.up * 0.2f, 1.1f + 0.2f + slack, out floor);
        }

        /// <summary>
        /// Returns the nearest hit below 'from' within range, skipping its own body and any player,
        /// and false when nothing qualifies.
        /// </summary>
        bool FloorBelow(Vector3 from, float range, out RaycastHit floor)
        {
            floor = default(RaycastHit);
            int n = Physics.RaycastNonAlloc(from, Vector3.down, hits, range,
                                            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var t = hits[i].transform;
                if (!t || t.IsChildOf(enemy.EnemyParent.transform) || t.GetComponentInParent<PlayerAvatar>() || t.CompareTag("Player")) continue;
                if (!found || hits[i].distance < floor.distance)
                {
                    floor = hits[i];
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Puts the body centre 1.11 metres above the floor found within 0.8 metres of its resting
        /// height, and keeps only the horizontal part of its velocity.
        /// </summary>
        void SnapToFloor(Rigidbody rb)
        {
            if (!FloorBelow(rb, 0.8f, out var floor)) return;
            var p = rb.position;
            p.y = floor.point.y + 1.1f + 0.01f;
            rb.position = p;
            rb.transform.position = p;
            var v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(v.x, 0, v.z);
        }

        /// <summary>
        /// Starts the five second grace on the host. In multiplayer the RPC to all clients also
        /// runs on the host, so it is not called locally as well.
        /// </summary>
        void Arrived()
        {
            graceUntil = Time.time + GraceSeconds;
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Peanut_ArriveRPC), RpcTarget.All);
                return;
            }
            Peanut_ArriveRPC();
        }

        /// <summary>
        /// Starts a nearness timer for each player within WarnRange who has none yet and forgets
        /// players beyond 18 metres. Disabled or dead players are measured like the rest.
        /// </summary>
        void UpdateNearness(Vector3 at)
        {
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || !p.photonView) continue;
                int id = p.photonView.ViewID;
                float d = Vector3.Distance(p.transform.position, at);
                if (d < WarnRange)
                {
                    if (!nearSince.ContainsKey(id)) nearSince[id] = Time.time;
                }
                else if (d > 18f) nearSince.Remove(id);
            }
        }

        /// <summary>
        /// True only when the player has stayed on record for at least WarnSeconds; a player never
        /// recorded is never warned.
        /// </summary>
        bool Warned(PlayerAvatar p)
        {
            return nearSince.TryGetValue(p.photonView.ViewID, out var since) && Time.time - since >= WarnSeconds;
        }

        /// <summary>
        /// Disabled players are ignored; any other player closer than 'min' makes the spot
        /// unsuitable.
        /// </summary>
        bool FarFromEveryone(Vector3 at, float min)
        {
            foreach (var p in GameDirector.instance.PlayerList)
                if (p && !p.isDisabled && Vector3.Distance(p.transform.position, at) < min) return false;
            return true;
        }

        /// <summary>
        /// A true report lasts 1.5 seconds unless renewed; a false one removes the entry at once.
        /// </summary>
        void SetWatching(int viewId, bool watching)
        {
            if (watching) { watchedUntil[viewId] = Time.time + 1.5f; return; }
            watchedUntil.Remove(viewId);
        }

        /// Players the game's debug settings hide from enemies.
        static bool Unnoticed(PlayerAvatar p)
        {
            return EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(p.steamID);
        }

        /// <summary>
        /// Nearest active, living, noticed player strictly within range, or null.
        /// </summary>
        PlayerAvatar Nearest(Vector3 from, float range)
        {
            PlayerAvatar best = null;
            float bd = range;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled || p.deadSet || Unnoticed(p)) continue;
                float d = Vector3.Distance(p.transform.position, from);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Sends the moving flag to other clients only when it changes; the host already has its
        /// own copy.
        /// </summary>
        void SetMoving(bool m)
        {
            if (m == moving) return;
            moving = m;
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(nameof(Peanut_MovingRPC), RpcTarget.Others, m);
        }

        /// <summary>
        /// Host only. It registers the spawn, clears nearness and hiding state, builds the
        /// territory around the body, starts asleep at home when territory applies and otherwise
        /// hunting, then arrives.
        /// </summary>
        public void OnSpawn()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            SemiFunc.EnemySpawn(enemy);
            despawning = false;
            nearSince.Clear();
            waitingFor = null;
            BuildTurf(enemy.Rigidbody && enemy.Rigidbody.rb ? enemy.Rigidbody.rb.position : transform.position);
            mode = UsesTurf ? Mode.Waiting : Mode.Hunting;
            Arrived();
        }

        /// <summary>
        /// The rattle plays on each client that receives the death event; only the host despawns.
        /// </summary>
        public void OnDeath()
        {
            if (sfx && PeanutAssets.Rattle[0])
                AudioSource.PlayClipAtPoint(PeanutAssets.Rattle[0], model ? model.position : transform.position, 1f);
            if (SemiFunc.IsMasterClientOrSingleplayer()) enemy.EnemyParent.Despawn();
        }

        /// Whether the local player's eyes are shut right now.
        internal static bool Blinking { get { return Plugin.Blinking.Value && Time.time < blinkUntil; } }

        /// How many seconds until the lids start to close, this frame. It is
        /// recomputed as the meter drains, so the closing matches the meter.
        static float TimeToBlink
        {
            // Example: with eyes at 0.01 this is 0.07 seconds, below CloseSeconds, so the lids
            // start closing before the blink itself.
            get { return lookedLastFrame && !Blinking ? eyes * DrainSeconds : float.PositiveInfinity; }
        }

        /// <summary>
        /// Runs once per frame for all instances. It shifts the look flag, drains the meter by 1/7
        /// per second of looking and refills it by 1/10 per second otherwise. At zero it refills
        /// and blinks for 0.2 seconds. Example: 3.5 seconds of looking from full leaves 0.5.
        /// </summary>
        static void TickMeter()
        {
            if (meterFrame == Time.frameCount) return;
            meterFrame = Time.frameCount;
            lookedLastFrame = lookingThisFrame;
            lookingThisFrame = false;

            if (!Plugin.Blinking.Value) { eyes = 1f; return; }
            if (Time.time < blinkUntil) return;

            if (lookedLastFrame)
            {
                eyes -= Time.deltaTime / DrainSeconds;
                if (eyes <= 0)
                {
                    eyes = 1f;
                    blinkUntil = Time.time + BlinkSeconds;
                }
            }
            else eyes = Mathf.Min(1f, eyes + Time.deltaTime / RecoverSeconds);
        }

        /// <summary>
        /// Decides whether the local player sees the statue. The model must be within 35 metres,
        /// with one sample height on screen and unobstructed, and within 9 metres or lit. The
        /// answer is held for LookAwaySeconds and forced false mid-blink, then reported to the
        /// host.
        /// </summary>
        void LocalWatch()
        {
            TickMeter();
            var a = PlayerAvatar.instance;
            localSees = false;
            if (!a || a.isDisabled || a.deadSet || !a.localCamera || !model) return;

            var cam = a.localCamera.transform;
            var at = model.position;
            float dist = Vector3.Distance(cam.position, at);
            bool seen = false;
            if (dist < 35f)
            {
                // feet, middle and face: any of them in view counts
                foreach (var h in new float[] { 0.3f, 1.1f, faceHeight })
                {
                    var p = at + Vector3.up * h;
                    if (!OnScreen(p) || SightBlocked(cam.position, p, a)) continue;
                    if (dist <= 9f || Lit(a, p)) { seen = true; break; }
                }
            }
            if (seen)
            {
                lookingThisFrame = true;
                lastInSight = Time.time;
            }
            localSees = (seen || Time.time - lastInSight < LookAwaySeconds) && !Blinking;

            if (localSees != reportedSees || (localSees && Time.time >= nextReport))
            {
                reportedSees = localSees;
                nextReport = Time.time + 0.15f;
                int id = a.photonView.ViewID;
                if (SemiFunc.IsMasterClientOrSingleplayer()) { SetWatching(id, localSees); return; }
                photonView.RPC(nameof(Peanut_WatchingRPC), RpcTarget.MasterClient, id, localSees);
            }
        }

        /// <summary>
        /// Uses the main camera's viewport: in front of it and strictly inside the screen edges.
        /// </summary>
        static bool OnScreen(Vector3 p)
        {
            var cam = Camera.main;
            if (!cam) return false;
            var v = cam.WorldToViewportPoint(p);
            return v.z > 0 && v.x > 0 && v.x < 1 && v.y > 0 && v.y < 1;
        }

        /// Walls and furniture between the two points. Its own body, the viewer,
        /// players and whatever the viewer is carrying do not count.
        bool SightBlocked(Vector3 from, Vector3 to, PlayerAvatar viewer)
        {
            // Any single hit that is not excluded counts as blocking, so the unordered results of
            // RaycastNonAlloc need no sorting.
            var d = to - from;
            int n = Physics.RaycastNonAlloc(from, d.normalized, hits, d.magnitude,
                                            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var t = hits[i].transform;
                if (!t || t.IsChildOf(enemy.EnemyParent.transform)) continue;
                if (viewer && t.IsChildOf(viewer.transform)) continue;
                if (t.CompareTag("Player") || t.GetComponentInParent<PlayerTumble>() || t.GetComponentInParent<PlayerAvatar>()) continue;
                if (viewer && HeldBy(t.GetComponentInParent<PhysGrabObject>(), viewer)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when one of the object's current grabbers is this player.
        /// </summary>
        static bool HeldBy(PhysGrabObject o, PlayerAvatar p)
        {
            if (!o || o.playerGrabbing == null) return false;
            foreach (var g in o.playerGrabbing)
                if (g && g.playerAvatar == p) return true;
            return false;
        }

        /// Lit by the viewer's own flashlight cone, or by any point or spot light
        /// in the scene that reaches it unobstructed. The scene's lights are
        /// cached for a few seconds, and the answer is held briefly.
        bool Lit(PlayerAvatar viewer, Vector3 p)
        {
            // The viewer's own flashlight is tested before the cache, so a lit torch always counts
            // within its range and half its cone angle.
            var torch = viewer.flashlightController;
            if (torch && torch.LightActive && torch.spotlight && torch.spotlight.enabled)
            {
                var tt = torch.spotlight.transform;
                var d = p - tt.position;
                if (d.magnitude < torch.spotlight.range && Vector3.Angle(tt.forward, d) < torch.spotlight.spotAngle * 0.5f)
                    return true;
            }

            // Recent answers are reused so the scene's lights are not searched on every sample of
            // every frame.
            if (Time.time < litUntil) return true;
            if (Time.time < unlitUntil) return false;

            if (Time.time - lampsAt > 3f)
            {
                lamps = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                lampsAt = Time.time;
            }

            foreach (var l in lamps)
            {
                if (!l || !l.isActiveAndEnabled || l.intensity < 0.05f) continue;
                if (l.type != LightType.Point && l.type != LightType.Spot) continue;
                if (torch && l == torch.spotlight) continue;
                var d = p - l.transform.position;
                float dist = d.magnitude;
                if (dist > l.range) continue;
                if (l.type == LightType.Spot && Vector3.Angle(l.transform.forward, d) > l.spotAngle * 0.5f) continue;
                // Quadratic falloff with a 0.12 threshold. Example: intensity 1 at half range
                // gives 0.25 and lights it; at 70% of range it gives 0.09 and does not.
                float fall = 1f - dist / l.range;
                if (l.intensity * fall * fall < 0.12f) continue;
                if (SightBlocked(l.transform.position, p, null)) continue;
                litUntil = Time.time + 0.5f;
                return true;
            }
            unlitUntil = Time.time + 0.3f;
            return false;
        }

        /// <summary>
        /// Plays the drag loop from how fast the model is actually seen to move, and an occasional
        /// rattle when the local player is looking at it from close up.
        /// </summary>
        void Sounds()
        {
            if (!model) return;
            var at = model.position;
            float speed = (at - lastModelPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            lastModelPos = at;
            speedSmoothed = Mathf.Lerp(speedSmoothed, Mathf.Min(speed, 30f), Time.deltaTime * 10f);

            if (drag && PeanutAssets.StoneDrag)
            {
                if (drag.clip != PeanutAssets.StoneDrag) drag.clip = PeanutAssets.StoneDrag;
                // Full volume at a smoothed 4 m/s. Example: at 2 m/s it is 0.5 while the synced
                // moving flag is set and 0.3 otherwise, reached at no more than 6 volume units per
                // second.
                float want = moving ? Mathf.Clamp01(speedSmoothed / 4f) : Mathf.Clamp01(speedSmoothed / 4f) * 0.6f;
                drag.volume = Mathf.MoveTowards(drag.volume, want, Time.deltaTime * 6f);
                if (drag.volume > 0.02f && !drag.isPlaying) drag.Play();
                else if (drag.volume <= 0.02f && drag.isPlaying) drag.Pause();
            }

            var me = PlayerAvatar.instance;
            // Rattle only while the local player sees it within 3 metres, picking one of three
            // clips.
            if (localSees && me && sfx && Vector3.Distance(me.transform.position, at) < 3f && Time.time > nextRattle)
            {
                nextRattle = Time.time + Random.Range(6f, 14f);
                var clip = PeanutAssets.Rattle[Random.Range(0, 3)];
                if (clip) sfx.PlayOneShot(clip, 0.8f);
            }
        }

        /// The meter itself, a little below the centre of the screen. It empties
        /// as the look is used up and fills back up while looking away.
        void OnGUI()
        {
            // Draws only on the Repaint event and only once per frame across all instances; with
            // blinking switched off nothing is drawn.
            if (UnityEngine.Event.current.type != EventType.Repaint || drawnFrame == Time.frameCount) return;
            drawnFrame = Time.frameCount;
            if (!Plugin.Blinking.Value) return;

            var a = PlayerAvatar.instance;
            if (!a || a.deadSet || a.isDisabled) { barAlpha = 0; return; }

            // Each ramp runs from opaque at one end to clear at the other, and they are drawn on
            // opposite edges so the lids soften toward the middle.
            if (!solid)
            {
                solid = new Texture2D(1, 1); solid.SetPixel(0, 0, Color.black); solid.Apply();
                white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply();
                fadeDown = new Texture2D(1, 64) { wrapMode = TextureWrapMode.Clamp };
                fadeUp = new Texture2D(1, 64) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 64; i++)
                {
                    fadeDown.SetPixel(0, i, new Color(0, 0, 0, i / 63f));
                    fadeUp.SetPixel(0, i, new Color(0, 0, 0, 1f - i / 63f));
                }
                fadeDown.Apply(); fadeUp.Apply();
            }

            var keep = GUI.color;
            float sw = Screen.width, sh = Screen.height;

            // Only shown while the look is being spent, mid-blink, or still recovering.
            bool show = lookedLastFrame || Blinking || eyes < 0.999f;
            // Fades in at 6 per second, about a sixth of a second, and out at 1.5, about two
            // thirds of a second.
            barAlpha = Mathf.MoveTowards(barAlpha, show ? 1 : 0, Time.unscaledDeltaTime * (show ? 6f : 1.5f));

            // When the separate meter reports itself active, or the meter setting is off, this one
            // is not drawn; the lids below are drawn regardless.
            BlinkBarUI.Ensure();
            if (barAlpha > 0.001f && !BlinkBarUI.Active && Plugin.ShowBlinkMeter.Value)
            {
                // Sized from screen height. Example at 1080 pixels: 173 by 6, with its top at 680.
                // The fill is centred and shrinks toward the middle.
                float barW = Mathf.Round(sh * 0.16f), barH = Mathf.Max(3, Mathf.Round(sh * 0.006f));
                float x = Mathf.Round((sw - barW) * 0.5f);
                float y = Mathf.Round(sh * (0.5f + BarBelowCentre));

                float frac = Blinking ? 0 : eyes;
                GUI.color = new Color(1, 1, 1, 0.15f * barAlpha);
                GUI.DrawTexture(new Rect(x, y, barW, barH), white);
                float fillW = Mathf.Round(barW * frac);
                GUI.color = new Color(1, 1, 1, (lookedLastFrame ? 0.55f : 0.3f) * barAlpha);   // brighter while losing it
                GUI.DrawTexture(new Rect(x + (barW - fillW) * 0.5f, y, fillW, barH), white);
            }

            // The lids: shut during the blink, opening after it, and closing
            // just before the meter runs out.
            float t = Time.time;
            // Fully dark during the blink, opening over OpenSeconds after it, and closing over the
            // last CloseSeconds before the meter empties; the darker of the two wins.
            float dark = 0;
            if (t < blinkUntil) dark = 1f;
            else if (t - blinkUntil < OpenSeconds)
                dark = 1f - Mathf.SmoothStep(0, 1, (t - blinkUntil) / OpenSeconds);
            float toBlink = TimeToBlink;
            if (toBlink < CloseSeconds)
                dark = Mathf.Max(dark, Mathf.SmoothStep(0, 1, 1f - toBlink / CloseSeconds));

            if (dark > 0.001f)
            {
                GUI.color = new Color(1, 1, 1, BlinkDarkness);
                float half = sh * 0.5f;
                if (dark >= 0.999f) GUI.DrawTexture(new Rect(0, 0, sw, sh), solid);
                else
                {
                    // Each lid covers dark times half the screen plus a ramp. Example with sh 1000
                    // and dark 0.5: fade 120, open 310, so solid from 0 to 190 and a ramp from 190
                    // to 310, mirrored at the bottom.
                    float fade = sh * 0.12f, open = dark * (half + fade), solidPart = Mathf.Max(0, open - fade);
                    GUI.DrawTexture(new Rect(0, 0, sw, solidPart), solid);
                    GUI.DrawTexture(new Rect(0, solidPart, sw, fade), fadeDown);
                    GUI.DrawTexture(new Rect(0, sh - solidPart, sw, solidPart), solid);
                    GUI.DrawTexture(new Rect(0, sh - solidPart - fade, sw, fade), fadeUp);
                }
            }

            GUI.color = keep;
        }

        /// <summary>
        /// Host side of a watch report. In multiplayer it is applied only when the sender owns the
        /// named player's avatar, so one client cannot freeze the statue for another player.
        /// </summary>
        [PunRPC]
        public void Peanut_WatchingRPC(int viewId, bool watching, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            // only a player's own client may report what that player sees
            if (SemiFunc.IsMultiplayer() &&
                (!p || !p.photonView || info.Sender == null || p.photonView.OwnerActorNr != info.Sender.ActorNumber))
                return;
            SetWatching(viewId, watching);
        }

        /// <summary>
        /// Records the strike time, then asks the victim's own client to confirm: locally in single
        /// player or for the host's own player, otherwise by RPC to that player's owner.
        /// </summary>
        void Strike(PlayerAvatar p, Vector3 from)
        {
            if (!p || !p.photonView) return;
            int id = p.photonView.ViewID;
            strikes[id] = Time.time;
            if (!SemiFunc.IsMultiplayer() || p.isLocal)
            {
                Peanut_StrikeRPC(id, from);
                return;
            }
            photonView.RPC(nameof(Peanut_StrikeRPC), p.photonView.Owner, id, from);
        }

        /// Run on the victim's own client, which has the final say on whether it
        /// was looking in time.
        [PunRPC]
        public void Peanut_StrikeRPC(int victim, Vector3 from, PhotonMessageInfo info = default)
        {
            // A networked call must pass the master-only check. The victim's client then acts only
            // for its own living avatar that is not seeing the statue, counting the look-away hold
            // and blinks.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            var me = PlayerAvatar.instance;
            if (!me || !me.photonView || me.photonView.ViewID != victim || me.isDisabled || me.deadSet) return;
            if (localSees) return;

            var d = me.transform.position - from;
            float dy = d.y;
            d.y = 0;
            // Looser than the host's 1.15 metres flat and 1.6 vertical: within 2.15 and 2 here.
            if (d.magnitude > 2.15f || Mathf.Abs(dy) > 2f) return;

            if (SemiFunc.IsMasterClientOrSingleplayer()) { Caught(me); return; }
            photonView.RPC(nameof(Peanut_CaughtRPC), RpcTarget.MasterClient, victim);
        }

        /// <summary>
        /// Master only, and only when the sender owns the victim named, so a client can report only
        /// its own capture.
        /// </summary>
        [PunRPC]
        public void Peanut_CaughtRPC(int victim, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClient()) return;
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            if (!p || !p.photonView || info.Sender == null || p.photonView.OwnerActorNr != info.Sender.ActorNumber) return;
            Caught(p);
        }

        /// <summary>
        /// The host applies a confirmed kill, which needs an unexpired strike record it made
        /// itself. It deals 9999 damage attributed to this enemy and plays the neck snap on every
        /// client with one shared clip index.
        /// </summary>
        void Caught(PlayerAvatar p)
        {
            int id = p.photonView.ViewID;
            if (!p.playerHealth || p.isDisabled || p.deadSet || Unnoticed(p)) return;
            if (!strikes.TryGetValue(id, out var at) || Time.time - at > 2f) return;   // only a strike the host made
            strikes.Remove(id);

            p.playerHealth.HurtOther(9999, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
            int clip = Random.Range(0, 3);
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Peanut_SnapRPC), RpcTarget.All, p.transform.position, clip);
                return;
            }
            Peanut_SnapRPC(p.transform.position, clip);
        }

        /// <summary>
        /// Arrival sound: a rattle chosen on each client, plus the drag clip, played on sfx.
        /// </summary>
        [PunRPC]
        public void Peanut_ArriveRPC(PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            if (!sfx) return;
            var clip = PeanutAssets.Rattle[Random.Range(0, 3)];
            if (clip) sfx.PlayOneShot(clip, 1f);
            if (PeanutAssets.StoneDrag) sfx.PlayOneShot(PeanutAssets.StoneDrag, 0.7f);
        }

        /// <summary>
        /// Remote copy of the host's moving flag, used only to set the drag volume.
        /// </summary>
        [PunRPC]
        public void Peanut_MovingRPC(bool m, PhotonMessageInfo info = default)
        {
            if (SemiFunc.MasterOnlyRPC(info)) moving = m;
        }

        /// <summary>
        /// The clip index is clamped to the three snap clips before it is looked up.
        /// </summary>
        [PunRPC]
        public void Peanut_SnapRPC(Vector3 at, int clip, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            var c = PeanutAssets.NeckSnap[Mathf.Clamp(clip, 0, 2)];
            if (c) AudioSource.PlayClipAtPoint(c, at + Vector3.up * 1.5f, 1f);
        }

        /// <summary>
        /// Territory needs both a built turf and the setting switched on, so turning the setting
        /// off falls back to hunting anywhere.
        /// </summary>
        bool UsesTurf { get { return hasTurf && Plugin.Territory.Value; } }

        /// Its territory: a handful of connected rooms grown outward from where
        /// it spawned, more on bigger levels.
        void BuildTurf(Vector3 at)
        {
            // A breadth-first walk over connected level points from the usable point nearest 'at'.
            // New rooms are added until the cap; points within rooms already taken keep the walk
            // going, and links into further rooms are skipped.
            turfRooms.Clear();
            turfPoints.Clear();
            wasInTurf.Clear();
            hasTurf = false;
            homePending = false;

            var all = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (all == null || all.Count == 0) return;

            var rooms = new HashSet<RoomVolume>();
            LevelPoint start = null;
            float sd = float.MaxValue;
            foreach (var lp in all)
            {
                if (!Usable(lp)) continue;
                rooms.Add(lp.Room);
                float d = (lp.transform.position - at).sqrMagnitude;
                if (d < sd) { sd = d; start = lp; }
            }
            if (!start) return;

            // One fifth of the usable rooms, clamped: 10 rooms give 3, 20 give 4, and 50 give 7.
            int maxRooms = Mathf.Clamp(Mathf.RoundToInt(rooms.Count * 0.2f), 3, 7);
            var seen = new HashSet<LevelPoint> { start };
            var queue = new Queue<LevelPoint>();
            queue.Enqueue(start);
            turfRooms.Add(start.Room);
            while (queue.Count > 0)
            {
                var lp = queue.Dequeue();
                if (lp.ConnectedPoints == null) continue;
                foreach (var next in lp.ConnectedPoints)
                {
                    if (!next || seen.Contains(next) || !Usable(next)) continue;
                    if (!turfRooms.Contains(next.Room))
                    {
                        if (turfRooms.Count >= maxRooms) continue;
                        turfRooms.Add(next.Room);
                    }
                    seen.Add(next);
                    queue.Enqueue(next);
                }
            }

            // Every usable point in the chosen rooms joins the territory, including points the
            // walk never reached.
            foreach (var lp in all)
                if (Usable(lp) && turfRooms.Contains(lp.Room)) turfPoints.Add(lp);

            // Home is the NavMesh point within 2 metres of the spawn, or the starting level point
            // when none is found.
            homeSpot = NavMesh.SamplePosition(at, out var h, 2f, NavMesh.AllAreas) ? h.position : start.transform.position;
            homeFacing = transform.rotation;
            hasTurf = turfPoints.Count > 0;
        }

        /// <summary>
        /// Excludes points with no room and any in the truck or start room.
        /// </summary>
        static bool Usable(LevelPoint lp)
        {
            return lp && lp.Room && !lp.Truck && !lp.inStartRoom && !lp.Room.Truck;
        }

        /// Whether the player stands in one of its rooms. Between rooms the last
        /// known answer holds.
        bool InTurf(PlayerAvatar p)
        {
            // Keyed by viewID, falling back to the instance ID for an avatar without a view.
            int id = p.photonView ? p.photonView.ViewID : p.GetInstanceID();
            var rooms = p.RoomVolumeCheck ? p.RoomVolumeCheck.CurrentRooms : null;
            // Between rooms the stored answer is returned, and false for a player never seen in a
            // room.
            if (rooms == null || rooms.Count == 0)
                return wasInTurf.TryGetValue(id, out var was) & was;

            bool inside = false;
            foreach (var r in rooms)
            {
                if (r && turfRooms.Contains(r)) { inside = true; break; }
            }
            wasInTurf[id] = inside;
            return inside;
        }

        /// <summary>
        /// A player it may pursue: active, alive and not hidden from enemies by debug settings.
        /// </summary>
        static bool Huntable(PlayerAvatar p)
        {
            return p && !p.isDisabled && !p.deadSet && !Unnoticed(p);
        }

        /// The nearest player it may go after. 'free' says whether that one is
        /// not already being chased by another enemy.
        PlayerAvatar PickPrey(Vector3 from, out bool free)
        {
            // Candidates must be inside the territory, or within 45 metres without it. 'any' is
            // the nearest candidate; 'near' is the nearest one not chased elsewhere when
            // WaitsHisTurn is on, and simply the nearest when it is off.
            PlayerAvatar near = null, any = null;
            float nd = float.MaxValue, ad = float.MaxValue;

            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!Huntable(p)) continue;
                float d = Vector3.Distance(p.transform.position, from);
                if (UsesTurf ? !InTurf(p) : d > 45) continue;   // not somewhere it may follow

                if (d < ad) { ad = d; any = p; }
                if (d < nd)
                {
                    // prefer somebody not already being chased
                    if (Plugin.WaitsHisTurn.Value && ChasedByOther(p)) continue;
                    nd = d; near = p;
                }
            }
            // 'free' is true exactly when an unchased candidate was found.
            free = near;
            return near ? near : any;
        }

        /// <summary>
        /// With territory it goes back to waiting and is placed at home at once if unwatched;
        /// otherwise home waits for Plan. Without territory it simply keeps hunting.
        /// </summary>
        void Retreat()
        {
            if (!UsesTurf)
            {
                // no turf, no homing: keep hunting from wherever it has reached
                mode = Mode.Hunting;
                return;
            }
            mode = Mode.Waiting;
            homePending = true;
            if (!watched) { GoHome(); homePending = false; }
        }

        /// The territory's point nearest to 'to'.
        Vector3 EdgeNear(Vector3 to)
        {
            // Falls back to home when the territory has no points, and returns the chosen point
            // snapped to the NavMesh within 2 metres where possible.
            var best = homeSpot;
            float bd = float.MaxValue;
            foreach (var lp in turfPoints)
            {
                if (!lp) continue;
                float d = (lp.transform.position - to).sqrMagnitude;
                if (d < bd) { bd = d; best = lp.transform.position; }
            }
            return NavMesh.SamplePosition(best, out var h, 2f, NavMesh.AllAreas) ? h.position : best;
        }

        /// <summary>
        /// Picks the mode and the goal for this host frame and returns true only when the statue
        /// should move toward 'goal'. Several branches place it directly through Retreat,
        /// PopUpInFront or HideAway and then return false.
        /// </summary>
        bool Plan(Vector3 at, out PlayerAvatar prey, out Vector3 goal)
        {
            prey = null;
            goal = at;

            // Going home is held back while somebody is still looking, so it is
            // never seen to vanish.
            if (homePending && !watched) { homePending = false; GoHome(); }

            // Prey is picked before the mode is looked at, so even while hidden it notices a free
            // player turning up.
            bool freeExists;
            var p = PickPrey(at, out freeExists);

            // Example: the player it hid from is last seen chased at t=40. At t=43 it tries to
            // appear in front of them; if there is no spot in view, it retreats.
            if (mode == Mode.Hidden)
            {
                // Someone else turned up, so stop waiting. Otherwise wait until the
                // player it hid from has been left alone for a few seconds.
                if (freeExists && p != waitingFor)
                {
                    waitingFor = null;
                    mode = UsesTurf ? Mode.Waiting : Mode.Hunting;
                }
                else
                {
                    if (!Huntable(waitingFor)) { waitingFor = null; Retreat(); return false; }
                    if (ChasedByOther(waitingFor)) { clearSince = Time.time; return false; } // still chased: keep waiting
                    if (Time.time - clearSince < ClearSeconds) return false;                 // clear, but give them a few seconds more
                    var w = waitingFor;
                    waitingFor = null;
                    if (UsesTurf)
                    {
                        // Only come out somewhere it is allowed to be.
                        if (!InTurf(w)) { Retreat(); return false; }
                        mode = Mode.Hunting;
                        if (!PopUpInFront(w)) Retreat();
                        return false;
                    }
                    mode = Mode.Hunting;
                    if (!PopUpInFront(w)) Retreat();
                    return false;
                }
            }

            // Without territory the prey may still be null; the check further down then keeps it
            // still.
            if (!UsesTurf)
            {
                // Territory switched off: always hunting.
                mode = Mode.Hunting;
                prey = p;
            }
            else if (p)
            {
                if (mode == Mode.Waiting) FoundSomeone();
                homePending = false;
                mode = Mode.Hunting;
                prey = p;
            }
            else if (mode == Mode.Hunting)
            {
                // The territory just emptied. Head for its edge nearest where the
                // last target went before going home.
                mode = Mode.Border;
                // Aims for the territory point nearest the last target, or nearest itself when
                // there was none.
                borderSpot = EdgeNear(target ? target.transform.position : at);
                borderSince = Time.time;
                seenAtBorder = false;
            }

            // Border mode holds until a player has watched it there and looked away, or 25 seconds
            // pass; it stays still once within 1.2 metres of the spot.
            if (mode == Mode.Border)
            {
                if (watched) seenAtBorder = true;

                // Done once somebody has watched it there and looked away, or
                // after waiting long enough.
                if (!watched && (seenAtBorder || Time.time - borderSince > BorderGiveUpSeconds))
                { Retreat(); return false; }

                var d = borderSpot - at; d.y = 0;
                // Close enough to the border spot: it stands there rather than shuffling on the
                // spot.
                if (d.magnitude < 1.2f) return false;
                goal = borderSpot;
                return true;
            }

            // Waiting is reached again through Retreat, and Plan leaves it only when a candidate
            // appears.
            if (mode == Mode.Waiting) return false;   // at home, asleep until somebody comes back

            if (!prey) return false;

            // Everyone it may hunt is already chased by something else: hide
            // out of sight until that ends. Never while somebody is looking.
            if (!freeExists)
            {
                // Hiding is put off while it is watched, and an unwatched statue hides only when
                // HideAway finds a spot; otherwise it keeps chasing.
                if (watched) return false;
                if (HideAway())
                {
                    mode = Mode.Hidden;
                    waitingFor = prey;
                    clearSince = Time.time;
                    return false;
                }
            }

            goal = prey.transform.position;
            return true;
        }

        /// <summary>
        /// Waking on a new arrival: nearness timers restart, so every player must be near for
        /// WarnSeconds again, and the arrival sound plays everywhere.
        /// </summary>
        void FoundSomeone()
        {
            nearSince.Clear();
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(nameof(Peanut_ArriveRPC), RpcTarget.All);
            else
                Peanut_ArriveRPC();
        }

        /// Moves the body, its agent and its facing to a new spot at once.
        void Place(Vector3 navPos, Quaternion facingTo)
        {
            // Teleports the grab object 1.15 metres above the nav point and warps the agent there.
            // Returns without doing anything when there is no body or grab object.
            var er = enemy.Rigidbody;
            if (!er || !er.physGrabObject) return;

            er.physGrabObject.Teleport(navPos + Vector3.up * 1.15f, facingTo);
            enemy.NavMeshAgent.Warp(navPos, false);
            enemy.NavMeshAgent.ResetPath();       // no walk-back; arrive facing its player

            facing = facingTo;
            transform.rotation = facingTo;
            if (er.rb) { er.rb.linearVelocity = Vector3.zero; er.rb.angularVelocity = Vector3.zero; }
            wasWatched = false;                   // so being looked at later freezes cleanly
            nearSince.Clear();                    // its old road is not everyone's road
        }

        /// <summary>
        /// Only with a built turf; without one it stays where it is.
        /// </summary>
        void GoHome()
        {
            if (hasTurf) Place(homeSpot, homeFacing);
        }

        /// Move to a point well away from every player.
        bool HideAway()
        {
            // Candidates are level points at least 20 metres from every active player, outside the
            // truck and start room. The first pass uses the turf's points when territory applies,
            // and the whole level is tried only when that pass finds none.
            LevelPoint best = null;
            int n = 0;
            // Its turf first; everything only if the territory has nothing far enough.
            var pool = UsesTurf ? (IEnumerable<LevelPoint>)turfPoints
                                : LevelGenerator.Instance.LevelPathPoints;
            // Without territory both passes use the same list.
            foreach (var pass in new[] { pool, LevelGenerator.Instance.LevelPathPoints })
            {
                foreach (var lp in pass)
                {
                    if (!lp || lp.Truck || lp.inStartRoom) continue;
                    if (!FarFromEveryone(lp.transform.position, 20f)) continue;
                    if (Random.Range(0, ++n) == 0) best = lp;   // reservoir sample
                }
                if (best) break;
            }
            if (!best) return false;

            if (!NavMesh.SamplePosition(best.transform.position, out var h, 3f, NavMesh.AllAreas))
                return false;

            Place(h.position, transform.rotation);
            return true;
        }

        /// Appear in view, in front of the player but not right beside them,
        /// on reachable floor with a clear line of sight. Returns false when
        /// there is no such place.
        bool PopUpInFront(PlayerAvatar p)
        {
            // Sight is tested from 1.5 metres above the player's feet.
            var at = p.transform.position + Vector3.up * 1.5f;
            // Uses the local camera's forward for the host's own player, the synced camera
            // rotation for remote players, and the body's facing otherwise, flattened to
            // horizontal.
            var look = p.isLocal && p.localCamera ? p.localCamera.transform.forward
                     : p.clientCameraStateValid ? p.clientCameraRotation * Vector3.forward
                     : p.transform.forward;
            look.y = 0; if (look.sqrMagnitude < 0.01f) look = p.transform.forward;
            look.Normalize();

            // The player must stand on the NavMesh within 2 metres, or there is nowhere to measure
            // from.
            if (!NavMesh.SamplePosition(p.transform.position, out var near, 2f, NavMesh.AllAreas)) return false;

            // Fifteen tries in order: distances 5, 4, 6, 3.5 and 7 metres, each straight ahead and
            // then 25 degrees to either side. The first spot passing every test is used.
            foreach (var dist in new float[] { 5, 4, 6, 3.5f, 7 })
                foreach (var turn in new float[] { 0f, -25f, 25f })
                {
                    if (!NavMesh.SamplePosition(near.position + Quaternion.Euler(0, turn, 0) * look * dist,
                                                out var h, 1.2f, NavMesh.AllAreas)) continue;
                    if (NavMesh.Raycast(near.position, h.position, out _, NavMesh.AllAreas)) continue;   // not around a corner
                    if (Mathf.Abs(h.position.y - near.position.y) > 1.5f) continue;
                    if (SightBlocked(at, h.position + Vector3.up * 1.2f, p)) continue; // not looking through a wall
                    if (!FarFromEveryone(h.position, 2.5f)) continue;        // never back in with them

                    // Face the player.
                    var face = p.transform.position - h.position; face.y = 0;
                    Place(h.position, face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : transform.rotation);
                    Arrived();
                    return true;
                }
            return false;
        }

        // Asked for every player often, so answers are cached for a short while.
        float chaseCheckAt;
        /// <summary>
        /// Answers keyed by instance ID and thrown away every 0.25 seconds.
        /// </summary>
        readonly Dictionary<int, bool> chaseCache = new Dictionary<int, bool>();

        /// Whether another enemy nearby is already after this player.
        bool ChasedByOther(PlayerAvatar p)
        {
            // Another spawned enemy within 30 metres of the player counts when the game reports it
            // chasing that player. Failing that, a behaviour field aimed at the player counts when
            // its state reads as a chase. Other statues never count.
            if (!p || !EnemyDirector.instance) return false;
            if (Time.time >= chaseCheckAt) { chaseCache.Clear(); chaseCheckAt = Time.time + 0.25f; }
            var key = p.GetInstanceID();
            if (chaseCache.TryGetValue(key, out bool cached)) return cached;

            bool busy = false;
            foreach (var ep in EnemyDirector.instance.enemiesSpawned)
            {
                if (!ep || !ep.Spawned || !ep.Enemy || ep.Enemy == enemy) continue;
                if (ep.GetComponentInChildren<PeanutAI>()) continue;        // another of its kind is no competition
                var other = ep.Enemy;
                // Enemies more than 30 metres from the player are taken as not chasing them.
                if (Vector3.Distance(other.transform.position, p.transform.position) > 30f) continue;

                // Its own answer, where there is one.
                if (other.CheckChase() && other.TargetPlayerAvatar == p) { busy = true; break; }

                // Otherwise whatever its behaviour says it is after.
                foreach (var w in WatchersOf(ep))
                {
                    if (!w.ai) continue;
                    var aimed = w.target.GetValue(w.ai) as PlayerAvatar;
                    if (aimed is null || aimed != p) continue;

                    // With no state field to read, being aimed at the player within WarnRange
                    // counts as a chase.
                    if (w.state == null)
                    {
                        if (Vector3.Distance(other.transform.position, p.transform.position) < WarnRange)
                        { busy = true; break; }
                        continue;
                    }

                    // an enum's name, so the same whatever language players speak
                    var s = w.state.GetValue(w.ai)?.ToString().ToLowerInvariant() ?? "";
                    // The state needs a chase word and no calm word. Example: "chaseplayer"
                    // counts; "attackcooldown" contains "cooldown" and does not; "idle" has no
                    // chase word and does not.
                    if (!Any(s, CalmWords) && Any(s, ChaseWords)) { busy = true; break; }
                }
                if (busy) break;
            }
            chaseCache[key] = busy;
            return busy;
        }

        /// <summary>
        /// Plain substring test, so "player" matches any state name that contains it.
        /// </summary>
        static bool Any(string s, string[] words)
        {
            foreach (var w in words) if (s.Contains(w)) return true;
            return false;
        }

        /// The behaviours under an enemy that hold a player target, found by
        /// field name and type, along with their state enum where one exists.
        List<Watcher> WatchersOf(EnemyParent ep)
        {
            // Results are cached per enemy, so its children are scanned only the first time it is
            // asked about.
            if (watchers.TryGetValue(ep, out var ws)) return ws;

            ws = new List<Watcher>();
            // Includes inactive children and skips the base Enemy component.
            foreach (var mb in ep.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb || mb is Enemy) continue;
                var t = mb.GetType();

                (FieldInfo target, FieldInfo state) fs;
                // Field lookups are cached per type for all statues, including types with no
                // target field, which then add no watcher.
                if (!aiFields.TryGetValue(t, out fs))
                {
                    FieldInfo target = null, state = null;
                    // Walks from the concrete type up to MonoBehaviour, so a derived class's own
                    // fields are found before inherited ones.
                    for (var c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                    {
                        foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                      BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var n = f.Name.ToLowerInvariant();
                            // The first PlayerAvatar field whose lowercase name contains target,
                            // victim, prey or chas, skipping names with previous; the state is the
                            // first enum field named exactly currentstate or state.
                            if (target == null && f.FieldType == typeof(PlayerAvatar) &&
                                (n.Contains("target") || n.Contains("victim") || n.Contains("prey") || n.Contains("chas")) &&
                                !n.Contains("previous"))
                                target = f;
                            if (state == null && f.FieldType.IsEnum &&
                                (n == "currentstate" || n == "state")) state = f;
                        }
                    }
                    fs = (target, state);
                    aiFields[t] = fs;
                }
                // Only behaviours with a target field become watchers; the state field may be
                // null.
                if (fs.target != null) ws.Add(new Watcher { ai = mb, target = fs.target, state = fs.state });
            }
            watchers[ep] = ws;
            return ws;
        }

        // State names that mean chasing a player, and ones that mean leaving them alone.
        static readonly string[] ChaseWords = { "player", "attack", "chase", "notice", "grab", "melee",
            "aim", "shoot", "charge", "follow", "slap", "dive", "wrestle", "spotted", "attach",
            "tumble", "bite", "yell", "throw", "snatch", "aggro", "chomp", "lure", "roulette", "tell", "onscreen", "damage", "hastarget", "jump", "punch", "kick", "tongue", "hunt", "stalk" };
        /// <summary>
        /// A calm word overrides any chase word in the same state name.
        /// </summary>
        static readonly string[] CalmWords = { "runaway", "leave", "stun", "despawn", "idle", "roam", "investigate", "cooldown", "release", "lost" };

        /// <summary>
        /// Enemy to its watcher list, filled by WatchersOf.
        /// </summary>
        readonly Dictionary<EnemyParent, List<Watcher>> watchers = new Dictionary<EnemyParent, List<Watcher>>();
        /// <summary>
        /// A behaviour instance together with the fields read from it by reflection.
        /// </summary>
        class Watcher { public Component ai; public FieldInfo target, state; }
        /// <summary>
        /// Static, so the reflection for each behaviour type is done once for all statues.
        /// </summary>
        static readonly Dictionary<System.Type, (FieldInfo target, FieldInfo state)> aiFields = new Dictionary<System.Type, (FieldInfo, FieldInfo)>();
    }
}
