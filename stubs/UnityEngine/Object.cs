// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// Objects, GameObjects and their components, MonoBehaviour coroutines, Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this Object does not override ==, so a destroyed object never compares equal
    /// to null; StepCoroutines checks m_Destroyed instead.
    /// </summary>
    public class Object
    {
        string m_Name = string.Empty;
        internal bool m_Destroyed;

        public string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        /// <summary>
        /// Unlike Unity, which removes the object at the end of the frame, Destroy here only sets
        /// flags at once: a destroyed component stays in its GameObject's list, so GetComponent
        /// still returns it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.m_Destroyed = true;
                foreach (Component component in go.m_Components)
                {
                    component.m_Destroyed = true;
                }
            }
            obj.m_Destroyed = true;
        }

        /// <summary>
        /// A Component argument fails the cast and throws here, where Unity clones its GameObject
        /// and returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // src instantiates only prefab GameObjects.
            return (T)(Object)((GameObject)(Object)original).Clone();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject != null ? m_GameObject.transform : null; }
        }

        public T GetComponent<T>()
        {
            return m_GameObject != null ? m_GameObject.GetComponent<T>() : default(T);
        }
    }

    public class Behaviour : Component
    {
    }

    public sealed class Coroutine
    {
        internal IEnumerator m_Routine;
        internal MonoBehaviour m_Owner;

        internal Coroutine()
        {
        }

        // Runs the routine up to its next yield (any yielded value waits one frame); returns
        // false once it has finished.
        internal bool Step()
        {
            return m_Routine.MoveNext();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // As in Unity, the routine runs at once up to its first yield.
            Coroutine coroutine = new Coroutine();
            coroutine.m_Owner = this;
            coroutine.m_Routine = routine;
            if (coroutine.Step())
            {
                s_Coroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>
        /// Stand-in addition for the host (not Unity API): steps every running coroutine once.
        /// Call once a frame, after Update. Coroutines whose owner was destroyed or whose
        /// GameObject is inactive are dropped, as Unity stops them.
        /// </summary>
        public static void StepCoroutines()
        {
            Coroutine[] running = s_Coroutines.ToArray();
            foreach (Coroutine coroutine in running)
            {
                MonoBehaviour owner = coroutine.m_Owner;
                bool alive = !owner.m_Destroyed && (owner.gameObject == null || (!owner.gameObject.m_Destroyed && owner.gameObject.activeSelf));
                if (!alive || !coroutine.Step())
                {
                    s_Coroutines.Remove(coroutine);
                }
            }
        }
    }

    /// <summary>
    /// Stand-in addition for the host (not Unity API): Unity calls the messages Awake, Start,
    /// Update, LateUpdate, OnPreRender, OnApplicationQuit... by reflection; the host does it here.
    /// </summary>
    public static class HostMessages
    {
        /// <summary>
        /// Invokes the parameterless instance method of that name (public or private, declared on
        /// the component's class or a base class) if it exists.
        /// </summary>
        public static void Call(MonoBehaviour m, string method)
        {
            for (Type type = m.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    try
                    {
                        info.Invoke(m, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        bool m_Active = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
        }

        public Transform transform
        {
            get { return (Transform)m_Components[0]; }
        }

        public bool activeSelf
        {
            get { return m_Active; }
        }

        /// <summary>
        /// Unlike Unity, no OnEnable or OnDisable message is sent here; only the flag changes.
        /// </summary>
        public void SetActive(bool value)
        {
            m_Active = value;
        }

        /// <summary>
        /// Unity sends Awake to a newly added component at once; this stub sends no message.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_GameObject = this;
            m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        // Instantiate: a new GameObject with a new instance of each component, public fields
        // copied shallowly.
        internal GameObject Clone()
        {
            GameObject clone = new GameObject(name + "(Clone)");
            clone.m_Active = m_Active;
            Transform t = transform;
            Transform ct = clone.transform;
            ct.m_LocalPosition = t.position;
            ct.m_LocalRotation = t.rotation;
            ct.m_LocalScale = t.m_LocalScale;
            for (int i = 1; i < m_Components.Count; i++)
            {
                Component source = m_Components[i];
                Type type = source.GetType();
                Component copy = (Component)Activator.CreateInstance(type, true);
                copy.m_GameObject = clone;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(copy, field.GetValue(source));
                    }
                }
                clone.m_Components.Add(copy);
            }
            return clone;
        }
    }

    public class Transform : Component
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = new Quaternion(0, 0, 0, 1);
        internal Vector3 m_LocalScale = new Vector3(1, 1, 1);
        Transform m_Parent;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                // As in Unity, the world position, rotation and scale are kept.
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                Vector3 worldScale = lossyScale;
                m_Parent = value;
                position = worldPosition;
                rotation = worldRotation;
                if (m_Parent == null)
                {
                    m_LocalScale = worldScale;
                }
                else
                {
                    Vector3 parentScale = m_Parent.lossyScale;
                    m_LocalScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
                }
            }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPointInternal(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPointInternal(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.InverseInternal(m_Parent.rotation) * value; }
        }

        Vector3 TransformPointInternal(Vector3 point)
        {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return m_Parent == null ? p : m_Parent.TransformPointInternal(p);
        }

        Vector3 InverseTransformPointInternal(Vector3 point)
        {
            Vector3 p = m_Parent == null ? point : m_Parent.InverseTransformPointInternal(point);
            Vector3 r = Quaternion.InverseInternal(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(r.x / m_LocalScale.x, r.y / m_LocalScale.y, r.z / m_LocalScale.z);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }
}
