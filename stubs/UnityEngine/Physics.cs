// Stand-in for the Unity engine: colliders, ray hits and the camera's screen rays.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || !Intersect(ray, maxDistance, out float distance))
                return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = this };
            return true;
        }

        /// <summary>Distance along the (unit) ray to the first point of the collider.</summary>
        internal abstract bool Intersect(Ray ray, float maxDistance, out float distance);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, float maxDistance, out float distance)
        {
            // In the box's own space the ray keeps its parameter, so the slab distances are world metres.
            Vector3 origin = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 direction = transform.InverseTransformVector(ray.direction);
            // near starts at 0, so a ray whose origin is inside the box hits at distance 0.
            // Unity's raycasts do not detect a collider that contains the ray's origin.
            float near = 0f, far = maxDistance;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * 0.5f;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < -half || o > half)
                        return false;
                    continue;
                }
                float t1 = (-half - o) / d, t2 = (half - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far)
                    return false;
            }
            distance = near;
            return true;
        }

        internal override void CopyTo(GameObject target)
        {
            var copy = target.AddComponent<BoxCollider>();
            copy.center = center;
            copy.size = size;
            copy.enabled = enabled;
        }
    }

    public static class Physics
    {
        /// <summary>The nearest hit on any active collider.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            // layerMask and queryTriggerInteraction are not read, so every active, enabled
            // collider is tested, while Unity filters by both.
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (collider.Raycast(ray, out RaycastHit hit, maxDistance) && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            return any;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.enabled && camera.gameObject.tag == "MainCamera")
                        return camera;
                return null;
            }
        }

        /// <summary>A ray from the camera through a pixel, origin at the bottom left of the screen.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float aspect = Screen.width / (float)Screen.height;
            var local = new Vector3((pos.x / Screen.width * 2f - 1f) * tan * aspect, (pos.y / Screen.height * 2f - 1f) * tan, 1f);
            // The ray starts at the camera's position here, while Unity's ray starts on the near
            // clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
