/*
 * Orbits a camera around a focal point that sits on the surface of a SeededTerrain, driven by
 * keyboard and mouse each frame. Update reads pan, rotate and orbit input. Zoom sets a target
 * distance and queues a pan toward the point under the cursor, and Update eases both the distance
 * and the queued pan in exponentially. ApplyView then clamps the focus, sets its height from the
 * surface and places the camera. ResetView, FocusOn and Configure write the shared focus, yaw,
 * pitch and distance state directly, and world and view must be set before ApplyView can run.
 */
using System;
using EpochCityBuilder.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EpochCityBuilder.CameraControl
{
    /// <summary>RTS-style camera: WASD/arrows pan, Q/E rotate, right-drag orbits, wheel zooms toward cursor, Home resets.</summary>
    public sealed class CityCamera : MonoBehaviour
    {
        [SerializeField] private SeededTerrain world;
        [SerializeField] private Camera view;
        [SerializeField] private float moveSpeed = 80f;
        [SerializeField] private float rotationSpeed = 65f;
        [SerializeField] private float mouseSensitivity = 0.15f;
        [SerializeField] private float minDistance = 8f, maxDistance = 450f;

        /// <summary>Keep the camera focal point within the map bounds.</summary>
        [SerializeField] private bool clampToWorld = true;

        /// <summary>
        /// pendingPan is an offset not yet added to focus; each Update moves focus by a fraction of
        /// it and shrinks it by that same fraction, so the total movement equals the queued pan.
        /// </summary>
        private Vector3 focus, pendingPan;
        /// <summary>
        /// distance is what ApplyView renders with, while Zoom only changes targetDistance; Update
        /// eases distance toward targetDistance. Pitch is in degrees and is only clamped to 25–80
        /// while right-drag orbiting.
        /// </summary>
        private float yaw, pitch = 55f, distance = 240f, targetDistance = 240f;
        private bool invertVertical;
        /// <summary>
        /// Set by SetPreferences to scale pan speed, yaw and pitch rates, and the zoom exponent;
        /// each defaults to 1.
        /// </summary>
        private float moveMultiplier = 1f, rotationMultiplier = 1f, zoomMultiplier = 1f;
        /// <summary>
        /// Each wheel notch multiplies the target distance by 0.8 when zooming in or divides by it
        /// when zooming out; ZoomSharpness is the per-second rate of the exponential easing.
        /// </summary>
        private const float ZoomStep = 0.8f, ZoomSharpness = 16f;
        public bool InputEnabled { get; set; } = true;

        /// <summary>
        /// Values are stored unchecked: a zoom multiplier of 0 makes the Pow in Zoom equal 1 so the
        /// wheel has no effect, and a negative value reverses the zoom direction.
        /// </summary>
        public void SetPreferences(float move, float rotation, float zoom, bool invert)
        {
            moveMultiplier = move; rotationMultiplier = rotation; zoomMultiplier = zoom; invertVertical = invert;
        }

        /// <summary>Optional limit for the focal point, applied while <see cref="ClampToWorld"/> is off.</summary>
        public Func<Vector3, Vector3> FocusLimit { get; set; }

        public bool ClampToWorld { get => clampToWorld; set => clampToWorld = value; }

        /// <summary>Current focal point of the orbit (map coordinates, on the ground).</summary>
        public Vector3 Focus => focus;

        /// <summary>Current orbit distance in world units.</summary>
        public float Distance => distance;

        /// <summary>Current horizontal orbit angle in degrees.</summary>
        public float Yaw => yaw;

        /// <summary>
        /// Does not reset the view itself; Start does that, so a call after Start only takes effect
        /// at the next ResetView or input frame.
        /// </summary>
        public void Configure(SeededTerrain terrain, Camera cameraView)
        {
            world = terrain;
            view = cameraView;
        }

        /// <summary>
        /// If Configure has not supplied world and view by now, ResetView returns silently and the
        /// default orbit values stay in place.
        /// </summary>
        private void Start() => ResetView();

        public void ResetView()
        {
            if (world == null || view == null) return;
            focus = world.Center;
            pendingPan = Vector3.zero;
            yaw = 0f;
            pitch = 55f;
            // Example: MapSize 500 gives 240, which is inside the range; MapSize 1000 gives 480,
            // which is clamped to maxDistance 450.
            distance = Mathf.Clamp(world.MapSize * 0.48f, minDistance, maxDistance);
            // Matching the target keeps Update from easing back toward a zoom level set before the
            // reset.
            targetDistance = distance;
            ApplyView();
        }

        /// <summary>
        /// Unlike the overload with a distance, this one ignores InputEnabled. Clearing pendingPan
        /// stops a queued zoom pan from carrying the camera away from the new point.
        /// </summary>
        public void FocusOn(Vector3 point)
        {
            if (world == null || view == null) return;
            focus = point;
            pendingPan = Vector3.zero;
            ApplyView();
        }

        /// <summary>Focus on a point AND set an orbit distance (world units). No-op while input is disabled.</summary>
        public void FocusOn(Vector3 point, float requestedDistance)
        {
            if (!InputEnabled || world == null || view == null) return;
            focus = point;
            pendingPan = Vector3.zero;
            // Both values are set, so the jump is instant with no easing.
            targetDistance = distance = Mathf.Clamp(requestedDistance, minDistance, maxDistance);
            ApplyView();
        }

        public void Zoom(float scroll)
        {
            if (!InputEnabled || scroll == 0f)
                return;

            // Magnitudes of 20 or more are read as raw wheel deltas of 120 per notch (240 gives 2
            // steps); smaller values are taken as notch counts.
            float steps = Mathf.Abs(scroll) >= 20f ? scroll / 120f : scroll;
            steps = Mathf.Clamp(steps, -5f, 5f);
            float oldDistance = targetDistance;
            // Example: an old target of 200 with steps 1 and multiplier 1 gives 160, and steps −1
            // gives 250; positive scroll zooms in.
            targetDistance = Mathf.Clamp(
                oldDistance * Mathf.Pow(ZoomStep, steps * zoomMultiplier),
                minDistance, maxDistance);

            // Without a mouse position, the distance still changes but there is no pan toward a
            // pivot.
            if (world == null || view == null || Mouse.current == null)
                return;

            Ray ray = view.ScreenPointToRay(Mouse.current.position.ReadValue());
            var terrain = world.GetComponentInChildren<Terrain>();
            Vector3 pivot;
            if (terrain != null
                && terrain.GetComponent<TerrainCollider>().Raycast(ray, out RaycastHit hit, 3000f))
            {
                pivot = hit.point;
            }
            else
            {
                // As a fallback, a horizontal plane at the focus surface height is used. A
                // parallel ray, a plane behind the camera or a hit at 3000 or further skips the
                // pan but keeps the new target distance.
                var groundPlane = new Plane(Vector3.up, new Vector3(0f, world.SurfaceHeight(focus), 0f));
                if (!groundPlane.Raycast(ray, out float enter) || enter >= 3000f)
                    return;
                pivot = ray.GetPoint(enter);
            }
            // Moves the eventual focus toward the pivot by 1 − new/old, so the point under the
            // cursor stays put. For example, 200→160 moves it 20% of the way. Including pendingPan
            // lets consecutive notches compound on the already-queued target.
            pendingPan += (pivot - (focus + pendingPan)) * (1f - targetDistance / oldDistance);
        }

        private void Update()
        {
            // This early return also freezes the distance and pan easing, so a zoom still in
            // progress waits until focus and input return.
            if (world == null || view == null || !Application.isFocused || !InputEnabled) return;

            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            // Clamp the step so a frame hitch cannot teleport the camera; then ease the animated distance.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (keyboard != null)
            {
                if (keyboard.homeKey.wasPressedThisFrame) ResetView();
                float right = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f)
                    - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                float forwardAxis = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f)
                    - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
                // Normalizing keeps diagonal movement from being faster; a zero input normalizes
                // to zero. The yaw rotation makes W follow the camera heading.
                Vector3 planar = Quaternion.Euler(0f, yaw, 0f) * new Vector3(right, 0f, forwardAxis).normalized;
                // Pan speed grows with the square root of zoom: at distance 200 it equals
                // moveSpeed, at 50 it is half, and at 450 it is 1.5 times. Shift doubles it.
                float speed = moveSpeed * moveMultiplier * Mathf.Sqrt(distance / 200f)
                    * ((keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) ? 2f : 1f);
                focus += planar * (speed * dt);
                yaw += ((keyboard.eKey.isPressed ? 1f : 0f) - (keyboard.qKey.isPressed ? 1f : 0f))
                    * rotationSpeed * rotationMultiplier * dt;
            }

            if (mouse != null)
            {
                // Hold the right button to orbit around the focal point.
                if (mouse.rightButton.isPressed)
                {
                    Vector2 mouseDelta = mouse.delta.ReadValue();
                    // Mouse delta is in pixels; multiplying by the sensitivity turns it into
                    // degrees.
                    yaw += mouseDelta.x * mouseSensitivity * rotationMultiplier;
                    // Moving the mouse up lowers the pitch toward a flatter view, and
                    // invertVertical flips this.
                    pitch = Mathf.Clamp(pitch - mouseDelta.y * mouseSensitivity * rotationMultiplier
                        * (invertVertical ? -1f : 1f),
                        25f, 80f);
                }

                Zoom(mouse.scroll.ReadValue().y);
            }

            // This makes the easing independent of frame rate. At 60 fps, dt ≈ 0.0167 gives a
            // factor of about 0.234 per frame.
            float factor = 1f - Mathf.Exp(-ZoomSharpness * dt);
            // Snaps once within 0.05 so the lerp actually finishes.
            distance = Mathf.Abs(targetDistance - distance) < 0.05f
                ? targetDistance
                : Mathf.Lerp(distance, targetDistance, factor);
            focus += pendingPan * factor;
            pendingPan *= 1f - factor;

            ApplyView();
        }

        private void ApplyView()
        {
            // Only x and z are taken from the limit, because y is always recomputed from the
            // surface below.
            if (!clampToWorld && FocusLimit != null)
            {
                Vector3 limited = FocusLimit(focus);
                focus.x = limited.x;
                focus.z = limited.z;
            }

            // Clamps to the square from the world origin to origin + MapSize on both axes.
            if (clampToWorld)
            {
                Vector3 worldRoot = world.transform.position;
                focus.x = Mathf.Clamp(focus.x, worldRoot.x, worldRoot.x + world.MapSize);
                focus.z = Mathf.Clamp(focus.z, worldRoot.z, worldRoot.z + world.MapSize);
            }
            focus.y = world.SurfaceHeight(focus);

            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Steps back along the view direction; a positive pitch looks down, so the camera ends
            // up above the focus.
            Vector3 position = focus - rotation * Vector3.forward * distance;

            // No free-camera below the terrain, even when an edge sample is lower.
            position.y = Mathf.Max(position.y, world.SurfaceHeight(position) + 2f);
            // The rotation is recomputed from the final position because the terrain lift may have
            // changed the direction to the focus.
            view.transform.SetPositionAndRotation(position, Quaternion.LookRotation(focus - position));
        }
    }
}
