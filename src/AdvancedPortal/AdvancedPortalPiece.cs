/*
 * Drives a portal piece whose name and destination are stored in its networked ZDO. Each frame it
 * reads the destination and eases a glow level towards lit or dark. That level drives the spinning
 * membrane layers, the rune emission, the lamp and the layer alpha, and the piece plays effects
 * copied from the game's wooden portal prefab. Use opens PortalWindow, and Shift + Use opens the
 * game's text box, whose result goes out as the routed call "AP_PortalName". Enter teleports a
 * player to the position, yaw and exit distance stored in the ZDO, after cooldown and game-rule
 * checks.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AdvancedPortal
{
    // A portal piece with a name and a destination, which glows while it has a destination
    // and sends a player who enters it there.
    public sealed class AdvancedPortalPiece : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// parts of the piece's model; any may be left null, and each use checks for that first.
        /// </summary>
        public MeshRenderer Runes;
        public GameObject Membrane;
        public Transform LayerA;
        public Transform LayerB;
        public Light Lamp;

        /// <summary>
        /// its ZDO holds the name, destination and exit data read by the properties below.
        /// </summary>
        private ZNetView view;
        private Material runes;

        private float level;        // how lit the stone is, easing up and down
        /// <summary>
        /// a random offset of 0 to 10 seconds added to the shimmer clock, so pieces side by side do
        /// not pulse in step.
        /// </summary>
        private float seed;
        /// <summary>
        /// the time before which Enter ignores the player.
        /// </summary>
        private float nextEnter;

        // the two membrane layers, whose texture coordinates are turned in opposite directions.
        private Mesh meshA;
        private Mesh meshB;
        /// <summary>
        /// the untouched coordinates, so each turn starts from the original instead of adding onto
        /// the last one.
        /// </summary>
        private Vector2[] baseA;
        private Vector2[] baseB;
        private float angleA;
        private float angleB;

        private GameObject swirl;
        private bool wasOn;              // whether or not there was a destination last update
        /// <summary>
        /// false until the first update has recorded the starting state.
        /// </summary>
        private bool seen;

        // the game's "target found" effect, shown while the local player is close to this portal.
        private GameObject near;
        private EffectFade nearFade;
        /// <summary>
        /// the time of the next proximity check, 0.4 s apart, or 30 s after a failure.
        /// </summary>
        private float nextNear;
        /// <summary>
        /// the state last handed to nearFade, so SetActive is called only when it changes.
        /// </summary>
        private bool nearOn;

        // how close someone has to be for the effect to show, and how big it is made.
        private const float NearRange = 5f;
        private const float NearScale = 1.5f;
        // how many more particles the effect's suck particles emit.
        private const float SparkFactor = 4f;

        /// <summary>
        /// the emission and glow colour.
        /// </summary>
        private static readonly Color Blue = new Color(0.35f, 0.75f, 1f);

        private void Awake()
        {
            if (LayerA != null)
            {
                // reading MeshFilter.mesh gives this renderer its own copy, so turning its
                // coordinates leaves other portals alone.
                meshA = LayerA.GetComponent<MeshFilter>().mesh;
                baseA = meshA.uv;
            }
            if (LayerB != null)
            {
                meshB = LayerB.GetComponent<MeshFilter>().mesh;
                baseB = meshB.uv;
            }

            view = GetComponent<ZNetView>();
            seed = UnityEngine.Random.value * 10f;
            // the material is ours for this one, so turning it off does not turn other
            // pieces off as well.
            if (Runes != null)
            {
                runes = Runes.material;
            }
        }

        /// <summary>
        /// null while the view is missing or not valid, so the properties below fall back to empty
        /// text or ZDOID.None.
        /// </summary>
        private ZDO Zdo => view != null && view.IsValid() ? view.GetZDO() : null;

        internal ZDOID Id => Zdo?.m_uid ?? ZDOID.None;
        internal string PortalName => Zdo?.GetString(AdvancedPortals.NameKey, "") ?? "";
        internal ZDOID Target => Zdo?.GetZDOID(AdvancedPortals.TargetKey) ?? ZDOID.None;
        internal string TargetName => Zdo?.GetString(AdvancedPortals.TargetNameKey, "") ?? "";

        private void Update()
        {
            bool on = !Target.IsNone();

            // the first update takes the state as it stands, so no effect is played for a
            // destination that was already there.
            if (!seen)
            {
                seen = true;
                wasOn = on;
            }

            // only the change from no destination to a destination plays the connected effect.
            if (on && !wasOn)
            {
                Connected();
            }
            else if (!on && wasOn && swirl != null)
            {
                UnityEngine.Object.Destroy(swirl);
                swirl = null;
            }
            wasOn = on;

            // the copied effect is thrown away once the destination is gone; MakeNear builds a
            // fresh one when needed again.
            if (!on && near != null)
            {
                UnityEngine.Object.Destroy(near);
                near = null;
                nearFade = null;
                nearOn = false;
            }

            // moves 1.2 per second, so a full fade in or out takes about 0.83 s.
            level = Mathf.MoveTowards(level, on ? 1f : 0f, Time.deltaTime * 1.2f);

            // the membrane is taken off entirely while there is no destination.
            if (Membrane != null && Membrane.activeSelf != level > 0.01f)
            {
                Membrane.SetActive(level > 0.01f);
            }

            // once dark, the rest of the update (spinning, lamp, proximity check, layer alpha) is
            // skipped.
            if (level <= 0.01f)
            {
                if (runes != null && runes.HasProperty("_EmissionColor"))
                {
                    runes.SetColor("_EmissionColor", Color.black);
                }
                return;
            }

            float t = Time.time + seed;
            // ranges from 0.82 - 0.2 - 0.08 = 0.54 up to 0.82 + 0.2 + 0.08 = 1.10.
            float shimmer = 0.82f + 0.2f * Mathf.Sin(t * 2.3f) + 0.08f * Mathf.Sin(t * 6.1f + 1f);

            if (meshA != null)
            {
                // layer A turns 14 degrees a second one way and layer B 27 a second the other.
                angleA += 14f * Time.deltaTime;
                Turn(meshA, baseA, angleA);
            }
            if (meshB != null)
            {
                angleB -= 27f * Time.deltaTime;
                Turn(meshB, baseB, angleB);
            }

            if (runes != null && runes.HasProperty("_EmissionColor"))
            {
                runes.EnableKeyword("_EMISSION");
                // at full level and peak shimmer this is Blue times 1.25 × 1.10 = 1.375.
                runes.SetColor("_EmissionColor", Blue * (1.25f * shimmer * level));
            }
            if (Lamp != null)
            {
                // for example, shimmer 1.0 and level 0.5 give an intensity of 0.9.
                Lamp.intensity = 1.8f * shimmer * level;
            }

            if (Time.time >= nextNear)
            {
                // set before Near, so a failure inside it can push this further out.
                nextNear = Time.time + 0.4f;
                Near(on);
            }

            // layer A fades with the level, and layer B reaches at most 80 percent opacity.
            foreach (Transform layer in new Transform[] { LayerA, LayerB })
            {
                if (layer == null)
                {
                    continue;
                }
                Renderer r = layer.GetComponent<Renderer>();
                Color c = r.material.color;
                c.a = (layer == LayerA ? 1f : 0.8f) * level;
                r.material.color = c;
            }
        }

        // Shows the game's "target found" effect while the local player is close to this
        // portal and it has a destination.
        private void Near(bool on)
        {
            // an error here is logged and the checks pause for 30 s instead of repeating every 0.4
            // s.
            try
            {
                Player me = Player.m_localPlayer;
                // the distance is measured from the membrane, not the piece's root.
                bool show = on && Membrane != null && me != null
                    && Vector3.Distance(me.transform.position, Membrane.transform.position) < NearRange;

                if (show && near == null)
                {
                    MakeNear();
                }
                // on the call that builds the effect, this switches it on straight away, since
                // nearOn starts false.
                if (nearFade != null && nearOn != show)
                {
                    nearFade.SetActive(show);
                    nearOn = show;
                }
            }
            catch (Exception e)
            {
                AdvancedPortalPlugin.Log.LogWarning("Advanced Portal: the near effect failed (" + e.Message + ")");
                nextNear = Time.time + 30f;
            }
        }

        /// <summary>
        /// copies the red, or else the plain, "target found" child of the wooden portal prefab onto
        /// the membrane, trims it and tints it blue.
        /// </summary>
        private void MakeNear()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject wood = scene != null ? scene.GetPrefab("portal_wood") : null;
            Transform found = wood != null
                ? wood.transform.Find("_target_found_red") ?? wood.transform.Find("_target_found")
                : null;
            if (found == null)
            {
                AdvancedPortalPlugin.Log.LogWarning("Advanced Portal: the game's portal effect was not found.");
                // overrides the 0.4 s set by Update, so the lookup is not retried every check.
                nextNear = Time.time + 30f;
                return;
            }

            // parented without keeping world position, so the scale and offset below are relative
            // to the membrane.
            near = UnityEngine.Object.Instantiate(found.gameObject, Membrane.transform, false);
            near.name = "near";

            near.transform.localScale = Vector3.one * NearScale;
            near.transform.localRotation = Quaternion.identity;
            near.transform.localPosition = new Vector3(0f, -2.055f, 0f);

            // the list is a snapshot taken before anything is destroyed.
            foreach (Transform tf in near.GetComponentsInChildren<Transform>(true).ToList())
            {
                if (tf == null)
                {
                    continue;
                }
                if (tf.name == "Black_suck" || tf.name == "blue flames")
                {
                    UnityEngine.Object.Destroy(tf.gameObject);
                }
            }

            foreach (ParticleSystem ps in near.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.name != "suck particles")
                {
                    continue;
                }
                ParticleSystem.EmissionModule emission = ps.emission;
                // the rate becomes four times the old constant, at least 1; for example 10 becomes
                // 40, and 0 becomes 4.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                    Mathf.Max(emission.rateOverTime.constantMax, 1f) * SparkFactor);
                ParticleSystem.MainModule main = ps.main;
                // raises the cap so the higher rate is not clipped; a larger cap is kept.
                main.maxParticles = Mathf.Max(main.maxParticles, 4000);
            }

            near.SetActive(true);
            PortalBlue.Apply(near);
            nearFade = near.GetComponent<EffectFade>();
            nearOn = false;
        }

        /// <summary>
        /// plays the wooden portal's connected effect list at the membrane with this piece's
        /// rotation, tinting each object made; errors are only logged.
        /// </summary>
        private void Connected()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject wood = scene != null ? scene.GetPrefab("portal_wood") : null;
                if (wood == null || Membrane == null)
                {
                    return;
                }

                // the game's own portal "connected" effect, played at the membrane.
                TeleportWorld teleport = wood.GetComponent<TeleportWorld>();
                if (teleport != null && teleport.m_connected != null)
                {
                    GameObject[] made = teleport.m_connected.Create(
                        Membrane.transform.position, transform.rotation, null);
                    if (made != null)
                    {
                        foreach (GameObject g in made)
                        {
                            if (g != null)
                            {
                                PortalBlue.Apply(g);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AdvancedPortalPlugin.Log.LogWarning(
                    "Advanced Portal: its connected effect could not be made (" + e.Message + ")");
            }
        }

        // Turns a mesh's texture coordinates about their centre by the given angle.
        private static void Turn(Mesh mesh, Vector2[] baseUv, float degrees)
        {
            float c = Mathf.Cos(degrees * Mathf.Deg2Rad);
            float s = Mathf.Sin(degrees * Mathf.Deg2Rad);
            Vector2[] uv = new Vector2[baseUv.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                float x = baseUv[i].x - 0.5f;
                float y = baseUv[i].y - 0.5f;
                uv[i] = new Vector2(0.5f + x * c - y * s, 0.5f + x * s + y * c);
            }
            // a new array is assigned each time, since changing the mesh's returned array would
            // not update the mesh.
            mesh.uv = uv;
        }

        // ---- the game's own hovering, so this works the same as everything else ----------

        public string GetHoverName() => "Advanced Portal";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            string name = PortalName;
            string head = name.Length > 0 ? "Advanced Portal \"" + name + "\"" : "Advanced Portal";
            // TargetName is shown as stored and is not looked up again here.
            string target = Target.IsNone() ? "<color=orange>(no destination)</color>" : "-> " + TargetName;
            return Localization.instance.Localize(
                head + " " + target
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Choose destination"
                + "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Name");
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // held use does nothing; true means the use was handled.
            if (hold)
            {
                return false;
            }
            // a player without ward access gets the game's no-access message and nothing opens.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return true;
            }
            if (alt)
            {
                // the game's own naming box.
                if (TextInput.instance != null)
                {
                    // the name is limited to 40 characters, and the result comes back through
                    // SetText.
                    TextInput.instance.RequestText(this, "Name", 40);
                }
                return true;
            }
            PortalWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // ---- name ------------------------------------------------------------------

        public string GetText()
        {
            return PortalName;
        }

        /// <summary>
        /// the name is not written to the ZDO here; the id and text go out in the routed call, and
        /// nothing is sent without a valid ZDO.
        /// </summary>
        public void SetText(string text)
        {
            if (Zdo == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Id);
            // a null name is sent as empty text.
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_PortalName", pkg);
        }

        // ---- entering ----------------------------------------------------------------

        internal void Enter(Player player)
        {
            ZDO zdo = Zdo;
            if (zdo == null || Target.IsNone() || Time.time < nextEnter)
            {
                return;
            }
            // set before the checks, so a blocked attempt also waits 2 s before the next.
            nextEnter = Time.time + 2f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            // with the boss rule on, a running boss event or any active boss count above zero
            // blocks travel.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                if (RandEventSystem.instance.GetBossEvent() != null
                    || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float bosses) && bosses > 0f))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return;
                }
            }
            // uses the game's own check on the player's inventory.
            if (!player.IsTeleportable(false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }

            // the player lands exit metres in front of the stored point along its yaw and 1 m up;
            // for example, yaw 90 and exit 1 give pos + (1, 1, 0), and a missing position means
            // the world origin.
            Vector3 pos = zdo.GetVec3(AdvancedPortals.PosKey, Vector3.zero);
            Quaternion rot = Quaternion.Euler(0f, zdo.GetFloat(AdvancedPortals.YawKey, 0f), 0f);
            float exit = zdo.GetFloat(AdvancedPortals.ExitKey, 1f);
            player.TeleportTo(pos + rot * Vector3.forward * exit + Vector3.up, rot, true);
        }
    }
}
