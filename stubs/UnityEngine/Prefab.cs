// Stand-in for the engine's Instantiate: copies a whole hierarchy with its components, as the engine
// does for prefabs. Public fields are copied where the engine would serialize them, and references
// that point inside the copied hierarchy (fields, arrays and lists) point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Prefab
    {
        internal static T Clone<T>(T original, Vector3? position) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();

            GameObject copy = CopyTree(source, copies);
            copy.name = source.name + "(Clone)";
            copy.active = source.active;

            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component)
                {
                    CopyFields((Component)pair.Key, (Component)pair.Value, copies);
                }
            }

            copy.transform.position = position ?? source.transform.position;

            if (copy.activeInHierarchy)
            {
                EngineLoop.ActivationChanged(copy, true);
            }

            return (T)copies[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name);
            copy.tag = source.tag;
            copies[source] = copy;
            copies[source.transform] = copy.transform;

            foreach (Component component in source.components)
            {
                if (!(component is Transform))
                {
                    copies[component] = copy.Attach(component.GetType());
                }
            }

            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, copies);
                childCopy.active = child.gameObject.active;
                childCopy.transform.parent = copy.transform;
            }

            return copy;
        }

        private static void CopyFields(Component source, Component copy, Dictionary<Object, Object> copies)
        {
            if (source is Behaviour)
            {
                ((Behaviour)copy).isEnabled = ((Behaviour)source).isEnabled;
            }

            // Only public fields are copied here. Unity also copies private fields marked
            // SerializeField and skips fields marked NonSerialized.
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (IsSerialized(field.FieldType))
                {
                    field.SetValue(copy, Remap(field.GetValue(source), copies));
                }
            }
        }

        private static bool IsSerialized(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerialized(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerialized(type.GetGenericArguments()[0]);
            }

            // A field that holds an instance of one of the game's own Serializable classes is left
            // as the new component's constructor set it. Unity copies that instance.
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type);
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            Object reference = value as Object;
            Array array = value as Array;
            IList list = value as IList;

            if (reference is not null)
            {
                return copies.TryGetValue(reference, out Object copy) ? copy : reference;
            }

            if (array != null)
            {
                Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);

                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(Remap(array.GetValue(i), copies), i);
                }

                return arrayCopy;
            }

            if (list != null)
            {
                IList listCopy = (IList)Activator.CreateInstance(value.GetType());

                foreach (object item in list)
                {
                    listCopy.Add(Remap(item, copies));
                }

                return listCopy;
            }

            return value;
        }
    }
}
