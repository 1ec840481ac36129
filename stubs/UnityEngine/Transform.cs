// Stand-in for the Unity engine: position, rotation and scale in a parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        internal Transform(GameObject owner) { gameObject = owner; }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches only a direct child's exact name, whereas Unity's Find also takes a path such as
        /// a/b to reach deeper children.
        /// </summary>
        public Transform Find(string childName) => children.Find(child => child.name == childName);

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        /// <summary>The world scale, ignoring any skew that rotated parents may add.</summary>
        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
            return Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale);
        }

        /// <summary>A world direction in local units, scale included.</summary>
        internal Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = parentTransform != null ? parentTransform.InverseTransformVector(vector) : vector;
            return Divide(Quaternion.Inverse(localRotation) * local, localScale);
        }

        static Vector3 Divide(Vector3 v, Vector3 scale) => new Vector3(v.x / scale.x, v.y / scale.y, v.z / scale.z);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            bool was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent != null ? Divide(scale, newParent.lossyScale) : scale;
            }
            if (was != gameObject.activeInHierarchy)
                Engine.ActivityChanged(gameObject, !was);
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        internal void CopyLocal(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }
    }
}
