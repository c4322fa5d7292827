/*
 * Adds a charged punch to the player's VR rig. Holding trigger, grip and the secondary button on a
 * controller charges that hand, shown as a flickering blue point light plus flame and ember quads
 * that coroutines move and fade. OnSceneWasLoaded finds the rig's two physics hands and its
 * body-input component each scene, and OnUpdate then runs a per-hand state machine (Idle,
 * Charging, Armed, Cooldown) through ProcessHand. When a charged fist touches a non-player
 * grabbable body part, PerformStrike spawns a dark-and-red burst, plays the loaded sound, and
 * through reflection damages and pushes each distinct StickHealth found among nearby body parts.
 * One particle counter, shared by both hands, caps how many flames and embers can spawn.
 */
using MelonLoader;
using UnityEngine;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

[assembly: MelonInfo(typeof(BlackFlashMod.Core), "Black Flash", "2.0.0", null)]

namespace BlackFlashMod
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Exact name tried first with GameObject.Find; if that fails, FindRigByPrefix scans for
        /// any object whose name starts with "Hexa4Rig".
        /// </summary>
        private const string RigName = "Hexa4Rig26.10.23";
        /// <summary>
        /// Both hand paths are looked up with Transform.Find relative to the rig, so the hands must
        /// sit at these paths under the rig root.
        /// </summary>
        private const string LeftHandPath = "Physics LeftHand";
        private const string RightHandPath = "Physics RightHand";
        /// <summary>
        /// Charge gained per second while the combo is held: at 0.8 it goes from 0 to MAX_CHARGE in
        /// 1.25 s, or about 0.0133 per frame at 60 fps.
        /// </summary>
        private const float CHARGE_SPEED = 0.8f;
        private const float MAX_CHARGE = 1.0f;
        /// <summary>
        /// Seconds a released charge stays live before it expires without a strike.
        /// </summary>
        private const float ARMED_DURATION = 2.5f;
        /// <summary>
        /// Radius in metres of the sphere around the hand that counts as the fist touching a body
        /// part; PerformStrike reuses it for the directly hit parts.
        /// </summary>
        private const float FIST_CHECK_RADIUS = 0.18f;

        /// <summary>
        /// Spawn cap checked only by SpawnFlameParticle and SpawnEmber; flash shards add to the
        /// count but are never refused by it.
        /// </summary>
        private const int MAX_PARTICLES = 250;
        /// <summary>
        /// Incremented on each spawn and decremented when its coroutine ends, with a &gt;0 guard so
        /// it cannot go negative after the scene-load reset to 0.
        /// </summary>
        private int _activeParticles = 0;

        /// <summary>
        /// Divides the flame quad size, so values above 1 make flames smaller.
        /// </summary>
        private const float FLAME_SIZE_SCALE = 1.2f;
        private const float FLAME_SPAWN_INTERVAL = 0.03f;
        private const float FLAME_LIFETIME_MIN = 0.35f;
        private const float FLAME_LIFETIME_MAX = 0.7f;
        private const float FLAME_STRETCH = 1.8f;
        private const float EMBER_SPAWN_INTERVAL_MIN = 0.08f;
        private const float EMBER_SPAWN_INTERVAL_MAX = 0.20f;
        private const float LIGHT_INTENSITY_MIN = 1.0f;
        private const float LIGHT_INTENSITY_MAX = 3.5f;
        private const float LIGHT_RANGE_MIN = 1.0f;
        private const float LIGHT_RANGE_MAX = 2.5f;

        /// <summary>
        /// Base damage and impulse at full charge; ApplyFlashDamage scales both by 0.35 + 0.65 ×
        /// charge and, for area hits, by distance falloff over FLASH_RADIUS.
        /// </summary>
        private const float FLASH_DAMAGE = 150f;
        private const float FLASH_RADIUS = 3.5f;
        private const float FLASH_FORCE = 140f;

        private const string SoundFolder = "BlackFlashSounds";
        private const string SoundFile = "Blach_Flash.wav";
        private const int SoundVolume = 100;

        /// <summary>
        /// Flame colour gradient: BlueStart to BlueMid over the first 40% of a flame's life, then
        /// BlueMid to BlueDeep.
        /// </summary>
        private static readonly Color BlueStart = new Color(0.55f, 0.75f, 1.0f, 1.0f);
        private static readonly Color BlueMid = new Color(0.12f, 0.40f, 1.0f, 1.0f);
        private static readonly Color BlueDeep = new Color(0.00f, 0.08f, 0.55f, 1.0f);
        /// <summary>
        /// Matched exactly and case-sensitively against the name of the HVRGrabbable object that
        /// owns a hit collider; only these 16 names count as body parts.
        /// </summary>
        private static readonly string[] BodyPartNames = new string[]
        {
            "Neck", "Head", "Jaw",
            "UpperChest", "MiddleChest",
            "Knee_L", "Pelvis", "Shoulder_R", "Elbow_R", "Elbow_L",
            "Hip_R", "Shoulder_L", "Knee_R", "Hip_L",
            "Foot_R", "Foot_L"
        };

        /// <summary>
        /// Both statics are cleared on every scene load and refilled from the rig; OnUpdate does
        /// nothing while playerInputs or the right hand is null.
        /// </summary>
        public static Il2Cpp.HVRHexaBodyInputs playerInputs;
        public static HVRHandGrabber rightHand;

        /// <summary>
        /// Per-hand mutable state; one instance per hand lives for the whole session and is reused
        /// across scenes.
        /// </summary>
        private class HandState
        {
            public HVRHandGrabber hand;
            public float chargeAmount;
            /// <summary>
            /// Combo state from the previous frame, used to detect a new press so that holding the
            /// buttons through Cooldown does not start another charge.
            /// </summary>
            public bool wasComboActive;
            public float armedTimer;
            public GameObject auraLightObj;
            public Light auraLight;
            public float flameSpawnTimer;
            public float emberSpawnTimer;
            /// <summary>
            /// Accumulates time forever and only feeds the flicker sines; it is never reset.
            /// </summary>
            public float flickerTime;
            public StrikeState state = StrikeState.Idle;
        }

        private enum StrikeState { Idle, Charging, Armed, Cooldown }
        private readonly HandState _left = new HandState();
        private readonly HandState _right = new HandState();
        private Transform _rig;
        private Shader _flameShader;
        private Material _additiveMat;
        /// <summary>
        /// Holds the flash's core and edge light objects; CleanupFlash drops entries once Unity
        /// reports them destroyed.
        /// </summary>
        private readonly List<GameObject> _flashFx = new List<GameObject>();
        private int _flashCount;
        private int _killHits;
        /// <summary>
        /// Shared by both hands, so when both are Armed the half-second log cadence is driven by
        /// their combined frame time.
        /// </summary>
        private float _logTimer;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("========================================");
            LoggerInstance.Msg("BLACK FLASH v2.0.0");
            LoggerInstance.Msg("Кулак + Trigger + B -> зарядка (синяя)");
            LoggerInstance.Msg("Отпусти -> удар по врагу = ЧЕРНАЯ ВСПЫШКА");
            LoggerInstance.Msg("========================================");
        }

        /// <summary>
        /// Runs on every scene load: clears hand state and cached rendering resources, re-resolves
        /// the shaders and sound, and then, outside the menu and intro scenes, looks up the rig.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _left.hand = null;
            _right.hand = null;
            _left.state = StrikeState.Idle;
            _right.state = StrikeState.Idle;
            playerInputs = null;
            rightHand = null;
            _rig = null;
            _flashCount = 0;
            _killHits = 0;
            // Particle coroutines still running from the previous scene may decrement after this
            // reset; the >0 guards in each routine keep the count at zero or above.
            _activeParticles = 0;
            _flameShader = null;
            _additiveMat = null;
            // Warms the caches right after nulling them, so the shader lookups and their log lines
            // run once per scene load and not on the first spawn.
            GetFlameShader();
            GetAdditiveMaterial();
            InitSound();

            if (sceneName == "MainMenuScene") return;
            if (sceneName == "IntroScene") return;

            // If neither lookup finds a rig, hands and inputs stay null and OnUpdate returns early
            // every frame for this scene.
            GameObject rigGO = GameObject.Find(RigName);
            if (rigGO == null) rigGO = FindRigByPrefix();
            if (rigGO != null)
            {
                _rig = rigGO.transform;
                Transform leftHandTrans = _rig.Find(LeftHandPath);
                Transform rightHandTrans = _rig.Find(RightHandPath);
                if (leftHandTrans != null) _left.hand = leftHandTrans.GetComponent<HVRHandGrabber>();
                if (rightHandTrans != null) _right.hand = rightHandTrans.GetComponent<HVRHandGrabber>();
                rightHand = _right.hand;
                // Searched across all children of the rig, so the inputs component need not sit on
                // the rig root.
                playerInputs = rigGO.GetComponentInChildren<Il2Cpp.HVRHexaBodyInputs>();
            }

            LoggerInstance.Msg("Scene " + sceneName + " L=" + (_left.hand != null) + " R=" + (_right.hand != null) + " inputs=" + (playerInputs != null));
        }

        /// <summary>
        /// Resolves the sound file as &lt;process base
        /// directory&gt;/BlackFlashSounds/Blach_Flash.wav and opens it through Mci; a missing file
        /// or any exception only logs a warning, leaving PerformStrike to call Mci.Play regardless.
        /// </summary>
        private void InitSound()
        {
            try
            {
                string modsRoot = AppContext.BaseDirectory;
                string folder = System.IO.Path.Combine(modsRoot, SoundFolder);
                string path = System.IO.Path.Combine(folder, SoundFile);
                if (!System.IO.File.Exists(path))
                {
                    LoggerInstance.Warning("Sound not found: " + path);
                    return;
                }

                Mci.Open(path, SoundVolume);
                if (Mci.Opened)
                    LoggerInstance.Msg("MCI sound ready: " + path);
                else
                    LoggerInstance.Warning("MCI open failed: " + Mci.LastError);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Sound init error: " + e.Message);
            }
        }

        /// <summary>
        /// Scans every loaded Transform and returns the first whose name starts with "Hexa4Rig",
        /// ignoring case; when several match, the one returned depends on the order
        /// FindObjectsOfType yields.
        /// </summary>
        private GameObject FindRigByPrefix()
        {
            var all = UnityEngine.Object.FindObjectsOfType<Transform>();
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null) continue;
                if (t.name.StartsWith("Hexa4Rig", StringComparison.OrdinalIgnoreCase))
                    return t.gameObject;
            }
            return null;
        }

        /// <summary>
        /// A controller's combo counts only while trigger, grip and secondary button are all active
        /// in the same frame; the left hand may be missing, in which case ProcessHand skips it.
        /// </summary>
        public override void OnUpdate()
        {
            if (playerInputs == null || _right.hand == null) return;
            var leftCtrl = playerInputs.LeftController;
            var rightCtrl = playerInputs.RightController;
            if (leftCtrl == null || rightCtrl == null) return;

            bool leftCombo = leftCtrl.TriggerButtonState.Active && leftCtrl.GripButtonState.Active && leftCtrl.SecondaryButtonState.Active;
            bool rightCombo = rightCtrl.TriggerButtonState.Active && rightCtrl.GripButtonState.Active && rightCtrl.SecondaryButtonState.Active;

            ProcessHand(_left, leftCombo);
            ProcessHand(_right, rightCombo);
            // Pruning runs every frame, independent of whether either hand is active.
            CleanupFlash();
        }

        /// <summary>
        /// Per-frame state step. Idle → Charging on a new combo press. Charging → Armed on release,
        /// starting the 2.5 s timer. Armed → Charging on a new press, keeping the current charge
        /// and aura. Armed → Cooldown when the timer runs out. A strike from Charging or Armed also
        /// goes to Cooldown, and a coroutine returns to Idle after 0.5 s.
        /// </summary>
        private void ProcessHand(HandState hs, bool comboActive)
        {
            if (hs.hand == null) return;

            if (hs.state == StrikeState.Idle)
            {
                // Needs the rising edge: if the buttons are still held when Cooldown ends,
                // wasComboActive is already true and nothing starts until they are released and
                // pressed again.
                if (comboActive && !hs.wasComboActive)
                    StartCharging(hs);
            }
            else if (hs.state == StrikeState.Charging)
            {
                if (!comboActive)
                {
                    hs.state = StrikeState.Armed;
                    hs.armedTimer = ARMED_DURATION;
                    LoggerInstance.Msg("ARMED charge=" + hs.chargeAmount.ToString("F2"));
                }
                else
                {
                    // Mathf.Min clamps at MAX_CHARGE, so holding longer than 1.25 s adds nothing.
                    hs.chargeAmount = Mathf.Min(hs.chargeAmount + Time.deltaTime * CHARGE_SPEED, MAX_CHARGE);
                    UpdateAura(hs);
                    UpdateAuraSpawns(hs);
                    // A strike can fire while the buttons are still held, not only after release.
                    if (FistTouchesEnemy(hs))
                        PerformStrike(hs);
                }
            }
            else if (hs.state == StrikeState.Armed)
            {
                if (comboActive && !hs.wasComboActive)
                {
                    // Charge, timers and the aura light are not reset here, so recharging
                    // continues from the amount left when Armed.
                    hs.state = StrikeState.Charging;
                }
                else
                {
                    hs.armedTimer -= Time.deltaTime;
                    if (hs.armedTimer <= 0f)
                    {
                        CleanupAura(hs);
                        hs.state = StrikeState.Cooldown;
                        // Cooldown has no branch in ProcessHand; only this coroutine moves the
                        // hand back to Idle.
                        MelonCoroutines.Start(ResetAfterCooldown(hs));
                        LoggerInstance.Msg("EXPIRED charge=" + hs.chargeAmount.ToString("F2"));
                    }
                    else
                    {
                        UpdateAura(hs);
                        UpdateAuraSpawns(hs);
                        if (FistTouchesEnemy(hs))
                            PerformStrike(hs);

                        _logTimer += Time.deltaTime;
                        if (_logTimer > 0.5f)
                        {
                            _logTimer = 0f;
                            LoggerInstance.Msg("ARMED... parts near fist=" + FindBodyPositions(hs.hand.transform.position, 0.6f));
                        }
                    }
                }
            }

            // Recorded in every state, Cooldown included, so the next Idle frame compares against
            // the real previous input.
            hs.wasComboActive = comboActive;
        }

        /// <summary>
        /// Resets charge and both spawn timers to 0, so the first UpdateAuraSpawns call spawns a
        /// flame and an ember immediately; CreateAuraLight replaces any leftover aura.
        /// </summary>
        private void StartCharging(HandState hs)
        {
            hs.state = StrikeState.Charging;
            hs.chargeAmount = 0f;
            hs.flameSpawnTimer = 0f;
            hs.emberSpawnTimer = 0f;
            CreateAuraLight(hs);
            LoggerInstance.Msg("Charge started");
        }

        /// <summary>
        /// Waits half a second of scaled game time and then allows a new charge.
        /// </summary>
        private IEnumerator ResetAfterCooldown(HandState hs)
        {
            yield return new WaitForSeconds(0.5f);
            hs.state = StrikeState.Idle;
        }

        private static bool IsBodyPart(string name)
        {
            for (int i = 0; i < BodyPartNames.Length; i++)
                if (name == BodyPartNames[i]) return true;
            return false;
        }

        /// <summary>
        /// Treats an object as the player's when its hierarchy root name contains "Hexa4Rig" or
        /// "Player", so any root named with "Player" is excluded from hits.
        /// </summary>
        private static bool IsPlayer(GameObject go)
        {
            if (go == null) return false;
            Transform root = go.transform.root;
            string rootName = root != null ? root.name : go.name;
            if (string.IsNullOrEmpty(rootName)) return false;
            return rootName.Contains("Hexa4Rig") || rootName.Contains("Player");
        }

        private bool FistTouchesEnemy(HandState hs)
        {
            if (hs.hand == null) return false;
            return FindBodyParts(hs.hand.transform.position, FIST_CHECK_RADIUS).Count > 0;
        }

        /// <summary>
        /// Returns hit collider objects whose nearest HVRGrabbable ancestor is a listed body part
        /// and not under a player root; OverlapSphere uses its default layer mask and trigger
        /// handling. The list holds the collider's own object, which may be a child of the
        /// grabbable.
        /// </summary>
        private List<GameObject> FindBodyParts(Vector3 center, float radius)
        {
            var result = new List<GameObject>();
            var seen = new HashSet<GameObject>();
            var colliders = Physics.OverlapSphere(center, radius);
            if (colliders == null) return result;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null || c.gameObject == null) continue;
                if (IsPlayer(c.gameObject)) continue;
                var grab = c.GetComponentInParent<HVRGrabbable>();
                if (grab == null) continue;
                if (!IsBodyPart(grab.gameObject.name)) continue;
                // Duplicates are removed by part object, not by name, so when two bodies are in
                // range the first collider found for each one's "Head" is kept.
                GameObject key = grab.gameObject;
                if (seen.Add(key))
                    result.Add(c.gameObject);
            }
            return result;
        }

        /// <summary>
        /// Log-only variant: counts matching colliders within the radius without de-duplicating, so
        /// one part with several colliders adds several, and returns the count as a string.
        /// </summary>
        private string FindBodyPositions(Vector3 center, float radius)
        {
            var colliders = Physics.OverlapSphere(center, radius);
            if (colliders == null) return "0";
            int body = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null || c.gameObject == null) continue;
                if (IsPlayer(c.gameObject)) continue;
                var grab = c.GetComponentInParent<HVRGrabbable>();
                if (grab != null && IsBodyPart(grab.gameObject.name)) body++;
            }
            return body.ToString();
        }

        /// <summary>
        /// The light is parented to the hand at local zero, so it follows the fist without
        /// per-frame repositioning; CleanupAura runs first so a hand never keeps two aura lights.
        /// </summary>
        private void CreateAuraLight(HandState hs)
        {
            if (hs.hand == null) return;
            CleanupAura(hs);
            hs.auraLightObj = new GameObject("BfAuraLight");
            hs.auraLightObj.transform.SetParent(hs.hand.transform);
            hs.auraLightObj.transform.localPosition = Vector3.zero;
            hs.auraLight = hs.auraLightObj.AddComponent<Light>();
            hs.auraLight.type = LightType.Point;
            hs.auraLight.color = BlueMid;
            hs.auraLight.intensity = LIGHT_INTENSITY_MIN;
            hs.auraLight.range = LIGHT_RANGE_MIN;
            hs.auraLight.shadows = LightShadows.None;
        }

        private void UpdateAura(HandState hs)
        {
            if (hs.auraLight == null) return;
            hs.flickerTime += Time.deltaTime;
            // Flicker: sum of sines -> [0..1]
            float noise = (Mathf.Sin(hs.flickerTime * 25f) * 0.5f + Mathf.Sin(hs.flickerTime * 41f + 1.7f) * 0.5f) * 0.5f + 0.5f;
            // Mathf.Lerp clamps its factor to 0..1. At charge 0.5 the intensity is 2.25 plus up to
            // 0.8 of flicker (2.25 to 3.05), and the range is 1.75.
            hs.auraLight.intensity = Mathf.Lerp(LIGHT_INTENSITY_MIN, LIGHT_INTENSITY_MAX, hs.chargeAmount) + noise * 0.8f;
            hs.auraLight.range = Mathf.Lerp(LIGHT_RANGE_MIN, LIGHT_RANGE_MAX, hs.chargeAmount);
        }

        /// <summary>
        /// Both timers count down by frame time and spawn when they reach zero: flames every 0.03 s
        /// (about one every other frame at 60 fps), embers at a random 0.08 to 0.20 s gap.
        /// </summary>
        private void UpdateAuraSpawns(HandState hs)
        {
            hs.flameSpawnTimer -= Time.deltaTime;
            if (hs.flameSpawnTimer <= 0f)
            {
                hs.flameSpawnTimer = FLAME_SPAWN_INTERVAL;
                SpawnFlameParticle(hs);
            }
            hs.emberSpawnTimer -= Time.deltaTime;
            if (hs.emberSpawnTimer <= 0f)
            {
                hs.emberSpawnTimer = UnityEngine.Random.Range(EMBER_SPAWN_INTERVAL_MIN, EMBER_SPAWN_INTERVAL_MAX);
                SpawnEmber(hs);
            }
        }

        /// <summary>
        /// Spawns one blue flame quad near the fist, with no collider, and hands it to
        /// FlameRoutine, which owns its movement, fading and destruction.
        /// </summary>
        private void SpawnFlameParticle(HandState hs)
        {
            if (hs.hand == null || _activeParticles >= MAX_PARTICLES) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            if (go == null) return;
            _activeParticles++;
            // The primitive's collider is removed so the quad cannot be hit by OverlapSphere or
            // push physics objects.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "BfFlame";

            Transform h = hs.hand.transform;
            // Jitter radius grows with charge, from 0.05 m at 0 to 0.12 m at full, with a 2 cm
            // upward bias.
            Vector3 jitter = UnityEngine.Random.insideUnitSphere * (0.05f + hs.chargeAmount * 0.07f);
            jitter.y += 0.02f;
            go.transform.position = h.position + jitter;

            // At full charge the factor is (0.7 + 0.8) / 1.2 = 1.25, giving widths of 0.025 to
            // 0.0625 m and heights 1.8 times that.
            float s = UnityEngine.Random.Range(0.02f, 0.05f) * (0.7f + hs.chargeAmount * 0.8f) / FLAME_SIZE_SCALE;
            go.transform.localScale = new Vector3(s, s * FLAME_STRETCH, s);

            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                // Each flame gets its own material instance so its colour and alpha can fade
                // independently; FlameRoutine destroys it at the end.
                var mat = new Material(GetFlameShader());
                SetupTransparent(mat);
                mat.color = BlueMid;
                r.material = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sortingOrder = 150;
            }

            // Rises at 0.35 to 0.8 m/s, plus a random spread and a slight drift along the hand's
            // forward direction.
            Vector3 vel = Vector3.up * UnityEngine.Random.Range(0.35f, 0.8f)
                        + UnityEngine.Random.insideUnitSphere * 0.15f
                        + h.forward * 0.1f;
            float life = UnityEngine.Random.Range(FLAME_LIFETIME_MIN, FLAME_LIFETIME_MAX);

            MelonCoroutines.Start(FlameRoutine(go, vel, life, s));
        }

        /// <summary>
        /// Moves the flame each frame, damping horizontal velocity by 5% per frame while adding 1.5
        /// m/s² upward. The size shrinks linearly to zero over its life, and alpha falls from 0.85
        /// to 0. The try/catch blocks end the loop if the object becomes unusable mid-flight, and
        /// the cleanup after the loop still runs.
        /// </summary>
        private IEnumerator FlameRoutine(GameObject particle, Vector3 vel, float life, float size)
        {
            if (particle == null) { if (_activeParticles > 0) _activeParticles--; yield break; }
            var r = particle.GetComponent<Renderer>();
            float elapsed = 0f;
            while (particle != null && elapsed < life)
            {
                float dt = Time.deltaTime;
                try { particle.transform.position += vel * dt; }
                catch { break; }
                vel = new Vector3(vel.x * 0.95f, vel.y + 1.5f * dt, vel.z * 0.95f);
                elapsed += dt;

                float t = elapsed / life;
                float s = size * (1f - t);
                // Size reaches the 0.001 cut-off just before the end of life, so the loop usually
                // ends here a frame early.
                if (s <= 0.001f) { break; }
                try
                {
                    particle.transform.localScale = new Vector3(s, s * FLAME_STRETCH, s);
                    if (r != null && r.material != null)
                    {
                        Color c = t < 0.4f
                            ? Color.Lerp(BlueStart, BlueMid, t / 0.4f)
                            : Color.Lerp(BlueMid, BlueDeep, (t - 0.4f) / 0.6f);
                        c.a = (1f - t) * 0.85f;
                        r.material.color = c;
                    }
                }
                catch { break; }
                yield return null;
            }
            // The material instance is destroyed separately because destroying the GameObject does
            // not destroy a material created with new Material.
            if (r != null) UnityEngine.Object.Destroy(r.material);
            if (particle != null) UnityEngine.Object.Destroy(particle);
            if (_activeParticles > 0) _activeParticles--;
        }

        /// <summary>
        /// Smaller, faster embers built from a copy of the shared additive material; EmberRoutine
        /// overwrites the colour set here from its first frame onward.
        /// </summary>
        private void SpawnEmber(HandState hs)
        {
            if (hs.hand == null || _activeParticles >= MAX_PARTICLES) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            if (go == null) return;
            _activeParticles++;
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "BfEmber";

            go.transform.position = hs.hand.transform.position + UnityEngine.Random.insideUnitSphere * 0.1f;
            float s = UnityEngine.Random.Range(0.012f, 0.028f);
            go.transform.localScale = new Vector3(s, s, s);

            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                var mat = new Material(GetAdditiveMaterial());
                mat.color = new Color(0.25f, 0.55f, 1f, 0.35f);
                r.material = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sortingOrder = 151;
            }

            Vector3 vel = Vector3.up * UnityEngine.Random.Range(0.8f, 1.8f);
            MelonCoroutines.Start(EmberRoutine(go, vel, 0.5f, s));
        }

        /// <summary>
        /// Like FlameRoutine with gentler damping (3% per frame) and 0.6 m/s² lift. Size only
        /// shrinks to 30% (factor 1 − 0.7t), colour is fixed to BlueMid, and alpha fades from 0.6
        /// to 0 over half a second.
        /// </summary>
        private IEnumerator EmberRoutine(GameObject go, Vector3 vel, float life, float size)
        {
            if (go == null) { if (_activeParticles > 0) _activeParticles--; yield break; }
            var r = go.GetComponent<Renderer>();
            float elapsed = 0f;
            while (go != null && elapsed < life)
            {
                float dt = Time.deltaTime;
                go.transform.position += vel * dt;
                vel = new Vector3(vel.x * 0.97f, vel.y + 0.6f * dt, vel.z * 0.97f);
                elapsed += dt;
                float t = elapsed / life;
                float s = size * (1f - t * 0.7f);
                if (s <= 0.001f) { break; }
                go.transform.localScale = new Vector3(s, s, s);
                if (r != null && r.material != null)
                {
                    Color c = BlueMid;
                    c.a = (1f - t) * 0.6f;
                    r.material.color = c;
                }
                yield return null;
            }
            if (r != null) UnityEngine.Object.Destroy(r.material);
            if (go != null) UnityEngine.Object.Destroy(go);
            if (_activeParticles > 0) _activeParticles--;
        }

        /// <summary>
        /// Returns the cached shader or the first one Shader.Find resolves from the list in order;
        /// if none resolves, it tries "Standard" once more, so the result can still be null.
        /// </summary>
        private Shader GetFlameShader()
        {
            if (_flameShader != null) return _flameShader;
            string[] names = new string[]
            {
                "Universal Render Pipeline/Particles/Unlit",
                "Sprites/Default",
                "Unlit/Texture",
                "UI/Default",
                "Unlit/Color",
                "Standard"
            };
            for (int i = 0; i < names.Length; i++)
            {
                var s = Shader.Find(names[i]);
                if (s != null)
                {
                    _flameShader = s;
                    LoggerInstance.Msg("Shader(main) = " + names[i]);
                    return s;
                }
            }
            _flameShader = Shader.Find("Standard");
            LoggerInstance.Warning("Shader(main) fallback=Standard");
            return _flameShader;
        }

        /// <summary>
        /// Built once and cached; SpawnEmber and the additive shards copy it with new Material
        /// instead of modifying the cached instance.
        /// </summary>
        private Material GetAdditiveMaterial()
        {
            if (_additiveMat != null) return _additiveMat;
            // Prefer dedicated additive/emission shaders
            string[] names = new string[]
            {
                "Legacy Shaders/Particles/Additive",
                "Mobile/Particles/Additive",
                "Universal Render Pipeline/Particles/Unlit",
                "Sprites/Default"
            };
            for (int i = 0; i < names.Length; i++)
            {
                var s = Shader.Find(names[i]);
                if (s == null) continue;
                var m = new Material(s);
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 1f);
                // Source and destination blend factors of 1 (One, One) make the colour add to what
                // is behind it.
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 1f);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 1f);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.SetColor("_BaseColor", Color.white);
                m.SetColor("_Color", Color.white);
                m.renderQueue = 3050; // Transparent+50
                _additiveMat = m;
                LoggerInstance.Msg("Shader(additive) = " + names[i]);
                return m;
            }
            // Last resort: main shader with transparent blend
            _additiveMat = new Material(GetFlameShader());
            SetupTransparent(_additiveMat);
            LoggerInstance.Warning("Additive shader not found, using main");
            return _additiveMat;
        }

        /// <summary>
        /// Switches a material to alpha blending only through the properties it actually exposes;
        /// the render queue of 3000 puts it in the transparent range, just before the additive
        /// material's 3050.
        /// </summary>
        private void SetupTransparent(Material m)
        {
            if (m == null) return;
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f); // Transparent
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f); // SrcAlpha
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3000;
        }

        /// <summary>
        /// Order matters here: the touched parts are collected and the effect spawned before
        /// damage, and the aura is cleared last, when the hand enters Cooldown. Charge is read but
        /// not reset, since StartCharging zeroes it on the next charge.
        /// </summary>
        private void PerformStrike(HandState hs)
        {
            Vector3 pos = hs.hand.transform.position;
            _flashCount++;

            var parts = FindBodyParts(pos, FIST_CHECK_RADIUS);
            SpawnBlackFlash(pos);
            Mci.Play();
            int hits = ApplyFlashDamage(pos, hs.chargeAmount, parts);
            _killHits += hits;

            CleanupAura(hs);
            hs.state = StrikeState.Cooldown;
            MelonCoroutines.Start(ResetAfterCooldown(hs));
            // "touched" counts body-part objects in the fist sphere, and "victims" counts distinct
            // StickHealth components that took damage.
            LoggerInstance.Msg("BLACK FLASH #" + _flashCount + " charge=" + hs.chargeAmount.ToString("F2") + " touched=" + parts.Count + " victims=" + hits);
        }

        /// <summary>
        /// Builds the strike effect: two point lights that fade over 0.6 s, 18 dark shards, 28
        /// stretched red shards, a dark sphere and an additive red glow, 48 shard objects in all,
        /// each running its own ShardRoutine.
        /// </summary>
        private void SpawnBlackFlash(Vector3 pos)
        {
            var core = new GameObject("BfFlashCore");
            core.transform.position = pos;
            var coreLight = core.AddComponent<Light>();
            coreLight.type = LightType.Point;
            coreLight.color = new Color(0.05f, 0.02f, 0.05f, 1f);
            // Both lights start at 0; FlashRoutine sets their intensity from the first frame.
            coreLight.intensity = 0f;
            coreLight.range = 1.5f;
            coreLight.shadows = LightShadows.None;

            var edge = new GameObject("BfFlashEdge");
            edge.transform.position = pos;
            var edgeLight = edge.AddComponent<Light>();
            edgeLight.type = LightType.Point;
            edgeLight.color = new Color(1f, 0.05f, 0.06f, 1f);
            edgeLight.intensity = 0f;
            edgeLight.range = 2.2f;
            edgeLight.shadows = LightShadows.None;

            // Random directions: the angle spans 0 to 2π, spread scales the horizontal part, and rise
            // sets the vertical component before normalizing, so directions lean upward for red
            // shards (range -0.5 to 0.9).
            for (int i = 0; i < 18; i++)
            {
                float ang = UnityEngine.Random.value * 6.2832f;
                float spread = UnityEngine.Random.value;
                float rise = UnityEngine.Random.Range(-0.6f, 0.6f);
                Vector3 dir = new Vector3(Mathf.Cos(ang) * spread, rise, Mathf.Sin(ang) * spread).normalized;
                MakeShard(pos + dir * 0.06f, dir * UnityEngine.Random.Range(1.5f, 4f), UnityEngine.Random.Range(0.18f, 0.38f), UnityEngine.Random.Range(0.35f, 0.6f), new Color(0.03f, 0.03f, 0.04f, 0.95f), "BfBlack", false, false);
            }
            for (int i = 0; i < 28; i++)
            {
                float ang = UnityEngine.Random.value * 6.2832f;
                float spread = UnityEngine.Random.value;
                float rise = UnityEngine.Random.Range(-0.5f, 0.9f);
                Vector3 dir = new Vector3(Mathf.Cos(ang) * spread, rise, Mathf.Sin(ang) * spread).normalized;
                MakeShard(pos, dir * UnityEngine.Random.Range(3f, 9f), UnityEngine.Random.Range(0.08f, 0.22f), UnityEngine.Random.Range(0.3f, 0.55f), new Color(0.85f, 0.04f, 0.05f, 0.95f), "BfRed", true, false);
            }

            // Zero velocity keeps both spheres in place at the strike point while they shrink and
            // fade.
            MakeShard(pos, Vector3.zero, 0.35f, 0.55f, new Color(0.01f, 0.01f, 0.02f, 0.8f), "BfSphere", false, false);
            MakeShard(pos, Vector3.zero, 0.5f, 0.35f, new Color(0.3f, 0.01f, 0.02f, 0.35f), "BfSphereGlow", true, true);

            _flashFx.Add(core);
            _flashFx.Add(edge);
            MelonCoroutines.Start(FlashRoutine(core, edge, coreLight, edgeLight));
        }

        /// <summary>
        /// Creates one effect quad with its own material: a copy of the additive material when
        /// additive is true, otherwise a transparent material on the flame shader. Stretched shards
        /// are 0.35 × size wide and 2.2 × size tall. The shard counts toward _activeParticles,
        /// which ShardRoutine decrements.
        /// </summary>
        private void MakeShard(Vector3 pos, Vector3 vel, float size, float life, Color col, string name, bool stretch, bool additive)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            if (go == null) return;
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.position = pos;
            go.transform.localScale = stretch
                ? new Vector3(size * 0.35f, size * 2.2f, size)
                : new Vector3(size, size, size);
            // Turns the quad's forward axis opposite to its velocity, which lines stretched shards
            // up with their motion.
            go.transform.rotation = Quaternion.LookRotation(-vel, Vector3.up);
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                var mat = additive ? GetAdditiveMaterial() : null;
                var m = mat != null ? new Material(mat) : new Material(GetFlameShader());
                if (mat == null) SetupTransparent(m);
                m.color = col;
                r.material = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sortingOrder = additive ? 230 : 220;
            }
            _activeParticles++;
            MelonCoroutines.Start(ShardRoutine(go, vel, life, size, stretch, name));
        }

        /// <summary>
        /// Moves the shard with 5% velocity damping per frame and no lift, shrinks it to 30% of its
        /// size, and fades alpha from 0.9 to 0 while keeping the RGB it was given.
        /// </summary>
        private IEnumerator ShardRoutine(GameObject go, Vector3 vel, float life, float size, bool stretch, string name)
        {
            if (go == null) { if (_activeParticles > 0) _activeParticles--; yield break; }
            var r = go.GetComponent<Renderer>();
            float elapsed = 0f;
            while (go != null && elapsed < life)
            {
                float dt = Time.deltaTime;
                go.transform.position += vel * dt;
                vel *= 0.95f;
                elapsed += dt;
                float t = elapsed / life;
                float s = size * (1f - t * 0.7f);
                if (s <= 0.001f) { break; }
                go.transform.localScale = stretch
                    ? new Vector3(s * 0.35f, s * 2.2f, s)
                    : new Vector3(s, s, s);
                if (r != null && r.material != null)
                {
                    Color c = r.material.color;
                    c.a = (1f - t) * 0.9f;
                    r.material.color = c;
                }
                yield return null;
            }
            if (r != null) UnityEngine.Object.Destroy(r.material);
            if (go != null) UnityEngine.Object.Destroy(go);
            if (_activeParticles > 0) _activeParticles--;
        }

        /// <summary>
        /// The lights fade linearly from 3.5 (core) and 5 (edge) to 0 over 0.6 s and are then
        /// destroyed; the first frame already runs at nearly full intensity.
        /// </summary>
        private IEnumerator FlashRoutine(GameObject core, GameObject edge, Light coreLight, Light edgeLight)
        {
            float t = 0f;
            float dur = 0.6f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = t / dur;
                if (coreLight != null) coreLight.intensity = 3.5f * (1f - k);
                if (edgeLight != null) edgeLight.intensity = 5f * (1f - k);
                yield return null;
            }
            if (core != null) UnityEngine.Object.Destroy(core);
            if (edge != null) UnityEngine.Object.Destroy(edge);
        }

        /// <summary>
        /// Charge scales both damage and force by 0.35 + 0.65 × charge: 0 gives 52.5 damage and 49
        /// force, 1 gives 150 and 140. Directly touched parts take that in full. Then every body
        /// part within FLASH_RADIUS takes it scaled by 1 − distance/3.5. The seen set is shared
        /// between both passes, so each StickHealth is damaged at most once per strike.
        /// </summary>
        private int ApplyFlashDamage(Vector3 pos, float charge, List<GameObject> direct)
        {
            int hits = 0;
            var seen = new HashSet<Component>();
            float mult = 0.35f + charge * 0.65f;

            if (direct != null)
            {
                for (int i = 0; i < direct.Count; i++)
                {
                    if (ApplyTo(direct[i], pos, FLASH_DAMAGE * mult, FLASH_FORCE * mult, seen)) hits++;
                }
            }

            var parts = FindBodyParts(pos, FLASH_RADIUS);
            for (int i = 0; i < parts.Count; i++)
            {
                float d = Vector3.Distance(pos, parts[i].transform.position);
                // Example: a part 1.75 m away gets k = 0.5, so at full charge 75 damage and 70
                // force; parts beyond about 3.46 m fall under the 0.01 cut-off and are skipped.
                float k = Mathf.Clamp01(1f - d / FLASH_RADIUS);
                if (k <= 0.01f) continue;
                if (ApplyTo(parts[i], pos, FLASH_DAMAGE * k * mult, FLASH_FORCE * k * mult, seen)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// Resolves the StickHealth above the part and skips it if already hit this strike. The
        /// push points from the strike centre to the health object's position, so a health object
        /// exactly at the centre gets a zero push.
        /// </summary>
        private bool ApplyTo(GameObject part, Vector3 from, float dmg, float force, HashSet<Component> seen)
        {
            if (part == null) return false;
            Component health = part.GetComponentInParent<Il2CppActiveRagdoll.StickHealth>();
            if (health == null) return false;
            if (!seen.Add(health)) return false;
            Vector3 hitPos = health.transform.position;
            Vector3 push = (hitPos - from).normalized * force;
            ApplyDamageTo(health, hitPos, dmg, push);
            return true;
        }

        /// <summary>
        /// Calls HitByBullet(hitPos, dmg, false) and ReceivedGeneralDamage(dmg / 2, Explosion or
        /// enum value 1, "torso", null) by reflection, skipping either when absent and ignoring
        /// exceptions thrown from the calls. At full charge and direct contact that is 150 and 75.
        /// </summary>
        private void ApplyDamageTo(Component sh, Vector3 hitPos, float dmg, Vector3 push)
        {
            if (sh == null) return;
            var t = sh.GetType();
            var hit = t.GetMethod("HitByBullet");
            if (hit != null) { try { hit.Invoke(sh, new object[] { hitPos, dmg, false }); } catch { } }
            var gen = t.GetMethod("ReceivedGeneralDamage");
            if (gen != null) { try { var enumT = t.GetNestedType("DamageType"); object ev = 1; if (enumT != null && enumT.IsEnum) { try { ev = Enum.Parse(enumT, "Explosion"); } catch { ev = Convert.ChangeType(1, enumT); } } gen.Invoke(sh, new object[] { dmg * 0.5f, ev, "torso", null }); } catch { } }
            var bodies = sh.GetComponentsInChildren<Rigidbody>();
            // The same impulse goes to every Rigidbody under the health component, so each changes
            // velocity by push ÷ its own mass and lighter limbs move more.
            if (bodies != null) for (int i = 0; i < bodies.Length; i++) { var r = bodies[i]; if (r == null) continue; r.AddForce(push, ForceMode.Impulse); }
        }

        /// <summary>
        /// Same reflection damage as ApplyDamageTo, but it finds StickHealth by type name on the
        /// object or its direct parent only, and it pushes the Rigidbodies under the given object,
        /// not under the health component.
        /// </summary>
        private void ApplyDamage(GameObject go, Vector3 hitPos, float dmg, Vector3 push)
        {
            Component health = FindComponent(go, "StickHealth");
            if (health == null && go.transform.parent != null)
                health = FindComponent(go.transform.parent.gameObject, "StickHealth");
            if (health == null) return;

            Type ht = health.GetType();
            MethodInfo hitByBullet = ht.GetMethod("HitByBullet");
            if (hitByBullet != null)
            {
                try { hitByBullet.Invoke(health, new object[] { hitPos, dmg, false }); }
                catch { }
            }

            MethodInfo receivedGeneralDamage = ht.GetMethod("ReceivedGeneralDamage");
            if (receivedGeneralDamage != null)
            {
                try
                {
                    Type enumT = ht.GetNestedType("DamageType");
                    object evVal = 1;
                    if (enumT != null && enumT.IsEnum)
                    {
                        try { evVal = Enum.Parse(enumT, "Explosion"); }
                        catch { evVal = Convert.ChangeType(1, enumT); }
                    }
                    receivedGeneralDamage.Invoke(health, new object[] { dmg * 0.5f, evVal, "torso", null });
                }
                catch { }
            }

            var bodies = go.GetComponentsInChildren<Rigidbody>();
            if (bodies != null) for (int i = 0; i < bodies.Length; i++) { var r = bodies[i]; if (r == null) continue; r.AddForce(push, ForceMode.Impulse); }
        }

        /// <summary>
        /// Returns the first component whose runtime type's simple name equals typeName exactly,
        /// ignoring namespace, or null when none or go is null.
        /// </summary>
        private Component FindComponent(GameObject go, string typeName)
        {
            if (go == null) return null;
            var comps = go.GetComponents<Component>();
            if (comps == null) return null;
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null) continue;
                if (c.GetType().Name == typeName) return c;
            }
            return null;
        }

        /// <summary>
        /// Destroying the light object also removes its Light; both references are cleared so
        /// UpdateAura stops at its null check.
        /// </summary>
        private void CleanupAura(HandState hs)
        {
            if (hs.auraLightObj != null)
            {
                UnityEngine.Object.Destroy(hs.auraLightObj);
                hs.auraLightObj = null;
                hs.auraLight = null;
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not shift entries that are still to be checked; the
        /// null test relies on Unity's destroyed-object equality.
        /// </summary>
        private void CleanupFlash()
        {
            for (int i = _flashFx.Count - 1; i >= 0; i--)
            {
                if (_flashFx[i] == null) _flashFx.RemoveAt(i);
            }
        }
    }
}
