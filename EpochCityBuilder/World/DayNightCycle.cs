/*
 * Turns a normalised time of day into a sun angle, and from it sets the directional light, the
 * flat ambient colour, the fog colour, a global night-glow value and three sky-material
 * parameters. Awake fills in an unassigned simulation and light, copies the sky material into the
 * skybox and sets fog and reflections once. Update then feeds Apply the simulation's time each
 * frame, and OnDestroy destroys the copy.
 */
using UnityEngine;
using UnityEngine.Rendering;
using EpochCityBuilder.Simulation;

namespace EpochCityBuilder.World
{
    /// <summary>
    /// Drives the sky material and the main light through the in-game day: the sun
    /// is above the horizon for 70 % of it, and the light follows the moon at night.
    /// </summary>
    public sealed class DayNightCycle : MonoBehaviour
    {
        // Share of the in-game day spent above the horizon — the rest is night.
        private const float DayShare = 0.7f;

        /// <summary>
        /// Peak elevation in degrees, reached at sun angle 90; SkyDirection scales it by the sine
        /// of the angle, so the path meets the horizon at 0 and 180.
        /// </summary>
        [SerializeField, Range(20f, 85f)] private float maxElevation = 60f;

        [SerializeField] private Material skyMaterial;

        [SerializeField] private Light sun;

        [SerializeField] private CitySimulation simulation;

        /// <summary>
        /// Read only in Awake; changing it afterwards leaves the fog as it was.
        /// </summary>
        [SerializeField, Range(0f, 0.01f)] private float fogDensity = 0.0016f;

        // Extra turn about world Y so the sun's path lines up with the map.
        [SerializeField] private float azimuthOffset;

        private Material sky;

        public float SunAngle { get; private set; }

        public float NightGlow { get; private set; }

        /// <summary>
        /// Only stores the material; the copy is made in Awake, so this must run before Awake for
        /// the sky to use it.
        /// </summary>
        public void Configure(Material material)
        {
            skyMaterial = material;
        }

        private void Awake()
        {
            if (simulation == null)
            {
                simulation = FindAnyObjectByType<CitySimulation>();
            }

            if (sun == null)
            {
                sun = RenderSettings.sun;
            }

            if (sun == null)
            {
                // Last resort: the first directional light found, and with
                // FindObjectsSortMode.None the order among several is unspecified.
                foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light.type == LightType.Directional)
                    {
                        sun = light;
                        break;
                    }
                }
            }

            if (skyMaterial != null)
            {
                sky = new Material(skyMaterial);
                RenderSettings.skybox = sky;
            }

            // Ambient is one flat colour, which Apply blends through the day, night and dawn.
            RenderSettings.ambientMode = AmbientMode.Flat;

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = fogDensity;

            // Skybox reflections are switched off.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            RenderSettings.customReflectionTexture = null;
            RenderSettings.reflectionIntensity = 0f;
        }

        private void Update()
        {
            // With no simulation the cycle holds at time 0.1, a sun angle of 10 + 170 × 0.1 / 0.7
            // ≈ 34 degrees.
            Apply(simulation != null ? (float)simulation.NormalizedTimeOfDay : 0.1f);
        }

        public void Apply(float time)
        {
            time = Mathf.Repeat(time, 1f);
            // Day sweeps 10 to 180 degrees over the first 70 % and night 180 to 370 over the rest,
            // e.g. 0.35 → 95 and 0.85 → 275; 370 wraps to 10, so time 1 meets time 0 without a
            // jump.
            SunAngle = time < DayShare
                ? Mathf.Lerp(10f, 180f, time / DayShare)
                : Mathf.Lerp(180f, 370f, (time - DayShare) / (1f - DayShare));
            SunAngle = Mathf.Repeat(SunAngle, 360f);

            Vector3 sunDirection = SkyDirection(SunAngle);
            float height = sunDirection.y;

            // While the sun is down the light follows the opposite body, the moon.
            float lightMix = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.25f, height));
            // lightMix ramps from 0 to 1 as height rises from -0.1 to 0.25; dawnMix is 1 on the
            // horizon and 0 once the sun is 0.3 above or below it.
            float dawnMix = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f,
                Mathf.Abs(height)));
            // Both branches give zero intensity at height -0.05, so handing the light from sun to
            // moon causes no flash.
            bool sunVisible = height > -0.05f;
            // SkyDirection(angle - 180) is exactly the negated sun direction, so the moon is up
            // whenever the sun is down.
            Vector3 bodyDirection = sunVisible ? sunDirection : SkyDirection(SunAngle - 180f);

            if (sun != null)
            {
                sun.transform.rotation = Quaternion.LookRotation(-bodyDirection);
                if (sunVisible)
                {
                    sun.color = Color.Lerp(new Color(1f, 0.55f, 0.3f), new Color(1f, 0.96f, 0.88f),
                        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.4f, height)));
                    sun.intensity = 2f * Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(-0.05f, 0.15f, height));
                }
                else
                {
                    sun.color = new Color(0.6f, 0.7f, 1f);
                    sun.intensity = 0.55f * Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.05f, 0.25f, -height));
                }
            }

            Color ambientDay = new Color(0.45f, 0.5f, 0.6f);
            Color ambientNight = new Color(0.07f, 0.09f, 0.17f);
            Color ambientDawn = new Color(0.55f, 0.35f, 0.3f);
            // Night-to-day by lightMix, then pulled at most 35 % toward the dawn tint near the
            // horizon.
            RenderSettings.ambientLight = Color.Lerp(
                Color.Lerp(ambientNight, ambientDay, lightMix), ambientDawn, dawnMix * 0.35f);

            RenderSettings.fogColor = Color.Lerp(
                Color.Lerp(new Color(0.05f, 0.07f, 0.12f), new Color(0.62f, 0.78f, 0.93f),
                    lightMix),
                new Color(0.85f, 0.5f, 0.3f), dawnMix * 0.4f);

            // Stays 1 until lightMix passes 0.15 and reaches 0 at 0.6; the global lets shaders
            // read it without a reference to this component.
            NightGlow = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.6f, lightMix));
            Shader.SetGlobalFloat(NightGlowId, NightGlow);

            if (sky != null)
            {
                sky.SetVector("_SunDirection", bodyDirection);
                sky.SetFloat("_Daylight", lightMix);
                sky.SetFloat("_Twilight", dawnMix);
            }
        }

        private Vector3 SkyDirection(float angle)
        {
            float a = angle * Mathf.Deg2Rad;
            float tilt = maxElevation * Mathf.Deg2Rad * Mathf.Sin(a);
            // arc is a unit horizontal heading, so the sum below is already unit length with y =
            // sin(tilt); with maxElevation 60, angle 10 gives tilt ≈ 10.4 degrees and y ≈ 0.18.
            Vector3 arc = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a));
            return (Quaternion.Euler(0f, azimuthOffset, 0f) * arc * Mathf.Cos(tilt)
                    + Vector3.up * Mathf.Sin(tilt)).normalized;
        }

        private void OnDestroy()
        {
            if (sky != null)
            {
                Destroy(sky);
            }
        }

        // Night fraction of the city (0 day → 1 night).
        private static readonly int NightGlowId = Shader.PropertyToID("_EpochNightGlow");
    }
}
