// Stand-in for Unity's Transform and RectTransform: a hierarchy with sibling order, positions
// that add up through the parents (no rotation), and a rect's world corners from its position,
// pivot, size and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();
        internal Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = _parent != null ? _parent.lossyScale : Vector3.one;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 position
        {
            get
            {
                if (_parent == null) return localPosition;
                Vector3 s = _parent.lossyScale;
                return _parent.position + new Vector3(localPosition.x * s.x, localPosition.y * s.y, localPosition.z * s.z);
            }
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale, d = value - _parent.position;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
            }
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string n)
        {
            // Only a direct child whose name matches exactly is found; Unity's Find also takes a
            // path such as a/b through descendants.
            foreach (Transform c in Children) if (c && c.name == n) return c;
            return null;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(i, 0, _parent.Children.Count), this);
        }

        public IEnumerator GetEnumerator() => new List<Transform>(Children).GetEnumerator();

        internal override Component Copy()
        {
            var t = (Transform)base.Copy();
            t.Children = new List<Transform>();
            t._parent = null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            // Plain localPosition x and y here; Unity measures it from the anchors' reference
            // point.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// Size comes from sizeDelta alone, whatever anchorMin and anchorMax hold; in Unity,
        /// anchors set apart add that share of the parent's size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom left, top left, top right, bottom right, as Unity orders them.</summary>
        public void GetWorldCorners(Vector3[] c)
        {
            Vector3 p = position, s = lossyScale;
            Rect r = rect;
            float x0 = p.x + r.xMin * s.x, x1 = p.x + r.xMax * s.x, y0 = p.y + r.yMin * s.y, y1 = p.y + r.yMax * s.y;
            c[0] = new Vector3(x0, y0, p.z);
            c[1] = new Vector3(x0, y1, p.z);
            c[2] = new Vector3(x1, y1, p.z);
            c[3] = new Vector3(x1, y0, p.z);
        }
    }
}
