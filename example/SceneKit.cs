// Small helpers the scene builders use in place of the Unity editor: objects, boxes with meshes,
// materials, placeholder assets from Resources, and setting serialized private fields.
using System;
using System.Reflection;
using UnityEngine;

namespace Yard
{
    public static class SceneKit
    {
        /// <summary>A top-level object, created inactive so its components wake only once wired.</summary>
        public static GameObject Root(string name, Vector3 position, float yaw = 0f)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            return go;
        }

        public static GameObject Child(GameObject parent, string name, Vector3 localPosition, Vector3 localEuler = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(localEuler);
            return go;
        }

        /// <summary>
        /// A box child: a mesh of the given size (so renderer bounds are real), a renderer with the
        /// material when one is given, and a box collider unless collider is false.
        /// </summary>
        public static GameObject Box(GameObject parent, string name, Vector3 localPosition, Vector3 size, Material material,
            bool collider = true, Vector3 localEuler = default)
        {
            var go = Child(parent, name, localPosition, localEuler);
            AddBoxVisual(go, size, Vector3.zero, material);
            if (collider)
            {
                var box = go.AddComponent<BoxCollider>();
                box.size = size;
            }
            return go;
        }

        public static MeshRenderer AddBoxVisual(GameObject go, Vector3 size, Vector3 center, params Material[] materials)
        {
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.name, size, center);
            if (materials == null || materials.Length == 0 || materials[0] == null) return null;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            return renderer;
        }

        public static Mesh BoxMesh(string name, Vector3 size, Vector3 center)
        {
            Vector3 h = size * 0.5f;
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { name = name + " mesh" };
            mesh.vertices = vertices;
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3,  4, 5, 6, 5, 7, 6,  0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7,  0, 4, 2, 2, 4, 6,  1, 3, 5, 3, 7, 5,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Material Mat(string name, Color color)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            return material;
        }

        /// <summary>A ground material: the footstep and rain code read its name and water response.</summary>
        public static Material Surface(string name, Color color, float wetResponse, float puddleStrength)
        {
            var material = Mat(name, color);
            material.SetFloat("_WetResponse", wetResponse);
            material.SetFloat("_PuddleStrength", puddleStrength);
            return material;
        }

        public static Light AddLight(GameObject go, LightType type, Color color, float intensity, float range = 10f)
        {
            var light = go.AddComponent<Light>();
            light.type = type;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            return light;
        }

        public static AudioClip Clip(string path)
        {
            var clip = Resources.Load<AudioClip>(path);
            if (clip == null) Debug.LogWarning("[scene] missing placeholder clip Resources/" + path);
            return clip;
        }

        public static AnimationClip Anim(string path)
        {
            var clip = Resources.Load<AnimationClip>(path);
            if (clip == null) Debug.LogWarning("[scene] missing placeholder animation Resources/" + path);
            return clip;
        }

        /// <summary>
        /// Sets a serialized field, private ones included, as the editor would have. A missing
        /// field is a builder bug, so it throws.
        /// </summary>
        public static void Set(object target, string field, object value)
        {
            if (!TrySet(target, field, value))
                throw new MissingFieldException(target.GetType().FullName, field);
        }

        /// <summary>Sets a field or property if the type has it; returns whether it did.</summary>
        public static bool TrySet(object target, string member, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(member, flags);
                if (field != null && (value == null || field.FieldType.IsInstanceOfType(value)))
                {
                    field.SetValue(target, value);
                    return true;
                }
                PropertyInfo property = type.GetProperty(member, flags);
                if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value)))
                {
                    property.SetValue(target, value);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Activates the given top-level objects in order, like a scene load would wake them.</summary>
        public static void Activate(params GameObject[] roots)
        {
            foreach (var root in roots) if (root != null) root.SetActive(true);
        }
    }
}
