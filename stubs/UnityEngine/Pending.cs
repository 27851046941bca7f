// Stand-in for the Unity engine: pending types.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public class Material : Object { }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class ParticleSystem : Component { }
    public class Sprite : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Mesh : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh; }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class RectTransform : Transform { }
    public class Gradient { }
    public struct GradientAlphaKey { }
    public struct GradientColorKey { }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
    public class LineRenderer : Renderer { }
    public class Light : Behaviour { }
    public class ParticleSystemRenderer : Renderer { }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum KeyCode { None = 0, Z = 122, LeftControl = 306 }
    public struct LayerMask { }
    public class Shader : Object { }
    public class Canvas : Behaviour { }
    public class Camera : Behaviour { }
}
namespace UnityEngine.UI
{
    public class Image : Behaviour { }
    public class CanvasScaler : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
namespace TMPro { public class TextMeshProUGUI : UnityEngine.Behaviour { } }
