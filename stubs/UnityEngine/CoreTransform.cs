// Stand-in for Unity's Transform: a parent/child tree with local position, rotation and scale; world values compose up the chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal long rootOrder;
        Vector3 lp = Vector3.zero;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        protected Transform() { }

        public Vector3 localPosition { get => lp; set { lp = value; } }
        public Quaternion localRotation { get => lr; set { lr = value; } }
        public Vector3 localScale { get => ls; set { ls = value; } }

        public Vector3 position
        {
            get => parentT == null ? lp : parentT.TransformPoint(lp);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// World scale here is the component-wise product of the local scales up the chain, and
        /// parent rotation is ignored. Unity's lossyScale comes from the world matrix, so there a
        /// rotated parent with non-uniform scale changes it.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        internal static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 r = lp + lr * Vector3.Scale(ls, position);
            return parentT == null ? r : parentT.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (parentT != null) position = parentT.InverseTransformPoint(position);
            return DivScale(Quaternion.Inverse(lr) * (position - lp), ls);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 r = lr * Vector3.Scale(ls, vector);
            return parentT == null ? r : parentT.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (parentT != null) vector = parentT.InverseTransformVector(vector);
            return DivScale(Quaternion.Inverse(lr) * vector, ls);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("SetParent: " + parent.name + " is a child of " + name); return; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            Attach(parent);
            if (worldPositionStays)
            {
                localScale = parent == null ? ws : DivScale(ws, parent.lossyScale);
                rotation = wr; position = wp;
            }
            EngineLoop.RefreshTree(go);
        }
        /// <summary>Moves in the tree without touching local values or running callbacks.</summary>
        internal void Attach(Transform parent)
        {
            int sceneHandle = root.go.sceneHandle;
            if (parentT != null) parentT.children.Remove(this);
            parentT = parent;
            if (parent != null) parent.children.Add(this);
            else { go.sceneHandle = sceneHandle; rootOrder = EngineLoop.NextRootOrder(); }
        }
        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; t != null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        /// <summary>A descendant by name or path "a/b" (inactive ones too).</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.children) if (c.go.objectName == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        List<Transform> Siblings() => parentT != null ? parentT.children : EngineLoop.SceneRoots(go.sceneHandle);
        public int GetSiblingIndex() => Siblings().IndexOf(this);
        /// <summary>
        /// The loop runs over a copy of the children taken at the call, so reparenting or removing
        /// children during the loop neither skips nor repeats any. Unity's Transform enumerator
        /// reads children by index as it goes.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
