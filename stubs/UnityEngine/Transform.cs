// Stand-in for Unity's Transform: a position, a rotation and a scale with a parent and children.
// Plain: world values are stored; local values are kept relative to the parent's position.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform m_parent;
		internal List<Transform> m_children = new();
		private Vector3 m_position;
		private Quaternion m_rotation = Quaternion.identity;

		public Vector3 position
		{
			get => m_position;
			set
			{
				Vector3 delta = value - m_position;
				m_position = value;
				foreach (var c in m_children) c.position += delta;
			}
		}
		public Quaternion rotation { get => m_rotation; set => m_rotation = value; }
		public Vector3 localPosition
		{
			get => m_parent == null ? m_position : m_position - m_parent.position;
			set => position = m_parent == null ? value : m_parent.position + value;
		}
		/// <summary>
		/// Unlike Unity, relative to nothing: this is the world rotation.
		/// </summary>
		public Quaternion localRotation { get => m_rotation; set => m_rotation = value; }
		public Vector3 localScale { get; set; } = Vector3.one;
		public Vector3 lossyScale => localScale;
		public Vector3 eulerAngles { get => m_rotation.eulerAngles; set => m_rotation = Quaternion.Euler(value); }
		public Vector3 forward { get => m_rotation * Vector3.forward; set => m_rotation = Quaternion.LookRotation(value); }
		public Vector3 right => m_rotation * Vector3.right;
		public Vector3 up => m_rotation * Vector3.up;

		public Transform parent { get => m_parent; set => SetParent(value); }
		public Transform root => m_parent == null ? this : m_parent.root;

		public void SetParent(Transform p) => SetParent(p, true);
		/// <summary>
		/// worldPositionStays is ignored: the world position is always kept, where Unity with false
		/// keeps the local values.
		/// </summary>
		public void SetParent(Transform p, bool worldPositionStays)
		{
			m_parent?.m_children.Remove(this);
			m_parent = p;
			p?.m_children.Add(this);
		}

		public Transform Find(string n)
		{
			string[] parts = n.Split('/');
			Transform t = this;
			foreach (string part in parts)
			{
				t = t.m_children.FirstOrDefault(c => c.gameObject.name == part);
				if (t == null) return null;
			}
			return t;
		}


		public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
	}
}
