// Part of the stand-in for the Unity engine: position, rotation and scale in a parent-child hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        /// <summary>
        /// Enumerates a copy of the child list, so reparenting during a foreach still visits every
        /// original child; Unity walks the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Inverse(parentT.rotation) * value;
        }

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        /// <summary>With worldPositionStays the object keeps its place in the world (position and rotation; scale as far as it is axis-aligned).</summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.Children.Remove(this);
            parentT = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(SafeDiv(scale.x, ps.x), SafeDiv(scale.y, ps.y), SafeDiv(scale.z, ps.z));
        }

        /// <summary>As Unity's safe inverse: under a parent scaled to zero the child's scale becomes zero, not infinite.</summary>
        static float SafeDiv(float a, float b) => b == 0f ? 0f : a / b;

        Vector3 lossyScale
        {
            get
            {
                var ps = parentT == null ? Vector3.one : parentT.lossyScale;
                return new Vector3(ps.x * localScale.x, ps.y * localScale.y, ps.z * localScale.z);
            }
        }

        public void DetachChildren()
        {
            foreach (var c in Children.ToArray()) c.parent = null;
        }

        internal void CopyPose(Transform t)
        {
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
        }

        /// <summary>Destroying a transform destroys its GameObject and, with it, the children.</summary>
        internal override void OnDestroyed()
        {
            // Unity refuses to destroy a Transform and only logs an error; this stub instead tears
            // down the object and its whole subtree at once.
            parentT?.Children.Remove(this);
            foreach (var c in Children.ToArray()) DestroyImmediate(c.gameObject);
            DestroyImmediate(gameObject);
        }
    }
}
