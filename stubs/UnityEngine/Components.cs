// Stand-in for the Unity engine (UnityEngine): transforms, rect transforms, canvas, physics, camera, particles, audio and assets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine {
    public class Transform : Component {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 storedLocalPosition;
        internal Quaternion storedLocalRotation = Quaternion.identity;
        internal Vector3 storedLocalScale = Vector3.one;
        internal virtual Vector3 EffectiveLocalPosition { get => storedLocalPosition; set => storedLocalPosition = value; }
        internal virtual Quaternion EffectiveLocalRotation => storedLocalRotation;
        internal virtual Vector3 EffectiveLocalScale => storedLocalScale;
        // The transform that world math goes through (none for a screen-space canvas root).
        internal virtual Transform MathParent => parentTransform;
        public Transform parent => parentTransform;
        public Transform Find(string path) {
            Transform current = this;
            foreach (var part in path.Split('/')) { current = current.children.FirstOrDefault(c => c.owner.objectName == part); if (current is null) return null; }
            return current;
        }
        public bool IsChildOf(Transform parent) {
            for (var current = this; !(current is null); current = current.parentTransform) if (ReferenceEquals(current, parent)) return true;
            return false;
        }
        public void SetAsLastSibling() { if (parentTransform is null) return; parentTransform.children.Remove(this); parentTransform.children.Add(this); }
        public void SetParent(Transform parent, bool worldPositionStays) {
            if (ReferenceEquals(parent, parentTransform) || !(parent is null) && parent.IsChildOf(this)) return;
            var snap = owner.Snap(); Link(parent, worldPositionStays); GameObject.Fire(snap);
        }
        internal void Link(Transform parent, bool worldPositionStays) {
            Vector3 worldPosition = position, worldScale = lossyScale, localBefore = localPosition; Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this); parentTransform = parent; parent?.children.Add(this);
            if (!worldPositionStays) { localPosition = localBefore; return; }
            position = worldPosition; rotation = worldRotation; localScale = Div(worldScale, MathParent is null ? Vector3.one : MathParent.lossyScale);
        }
        static float Div(float dividend, float divisor) => divisor == 0 ? 0 : dividend / divisor;
        static Vector3 Div(Vector3 dividend, Vector3 divisor) => new Vector3(Div(dividend.x, divisor.x), Div(dividend.y, divisor.y), Div(dividend.z, divisor.z));
        public Vector3 localPosition { get => EffectiveLocalPosition; set => EffectiveLocalPosition = value; }
        public Quaternion localRotation { get => EffectiveLocalRotation; set => storedLocalRotation = value; }
        public Vector3 localScale { get => EffectiveLocalScale; set => storedLocalScale = value; }
        public Vector3 position { get => MathParent is null ? EffectiveLocalPosition : MathParent.TransformPoint(EffectiveLocalPosition); set => EffectiveLocalPosition = MathParent is null ? value : MathParent.InverseTransformPoint(value); }
        public Quaternion rotation { get => MathParent is null ? EffectiveLocalRotation : MathParent.rotation * EffectiveLocalRotation; set => storedLocalRotation = MathParent is null ? value : Quaternion.Inverse(MathParent.rotation) * value; }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => MathParent is null ? EffectiveLocalScale : Vector3.Scale(MathParent.lossyScale, EffectiveLocalScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        internal Vector3 TransformPoint(Vector3 point) { point = EffectiveLocalPosition + EffectiveLocalRotation * Vector3.Scale(EffectiveLocalScale, point); return MathParent is null ? point : MathParent.TransformPoint(point); }
        internal Vector3 InverseTransformPoint(Vector3 point) {
            if (!(MathParent is null)) point = MathParent.InverseTransformPoint(point);
            return Div(Quaternion.Inverse(EffectiveLocalRotation) * (point - EffectiveLocalPosition), EffectiveLocalScale);
        }
    }

    // localPosition = anchor reference point in the parent rect (relative to the parent pivot) + anchoredPosition3D.
    public class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100, 100);
        public Vector3 anchoredPosition3D;
        public Vector2 anchoredPosition { get => anchoredPosition3D; set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z); }
        // A screen-space overlay canvas is the screen: Screen.width x Screen.height, corners at pixels.
        bool ScreenRoot => !(parentTransform is RectTransform) && owner.GetComponent<Canvas>() is Canvas canvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay;
        internal override Transform MathParent => ScreenRoot ? null : parentTransform;
        internal override Vector3 EffectiveLocalPosition {
            get => ScreenRoot ? new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0) : Anchor() + anchoredPosition3D;
            set => anchoredPosition3D = value - Anchor();
        }
        internal override Quaternion EffectiveLocalRotation => ScreenRoot ? Quaternion.identity : storedLocalRotation;
        internal override Vector3 EffectiveLocalScale => ScreenRoot ? Vector3.one : storedLocalScale;
        Vector3 Anchor() {
            if (!(parentTransform is RectTransform parent)) return Vector3.zero;
            var parentRect = parent.rect;
            return new Vector3(parentRect.x + parentRect.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x), parentRect.y + parentRect.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y), 0);
        }
        public Rect rect {
            get {
                Vector2 size = ScreenRoot ? new Vector2(Screen.width, Screen.height)
                    : parentTransform is RectTransform parent ? sizeDelta + Vector2.Scale(parent.rect.size, anchorMax - anchorMin) : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        // Bottom-left, top-left, top-right, bottom-right in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray) {
            var bounds = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(bounds.x, bounds.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(bounds.x, bounds.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(bounds.xMax, bounds.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(bounds.xMax, bounds.y, 0));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Rigidbody : Component {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        /// <summary>
        /// Setting position here moves the transform at once; in Unity a write to
        /// Rigidbody.position reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
    public class Collider : Component { public bool enabled = true; }
    public class SphereCollider : Collider { public float radius = 0.5f; }
    public class Renderer : Component { public bool enabled = true; }
    public class Light : Behaviour {}

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    // The world has no geometry: rays hit enabled sphere colliders on active objects in the mask.
    public static class Physics {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Unity returns RaycastAll hits in no set order and tests every collider type; this stub
        /// sorts hits by distance, tests sphere colliders only and ignores queryTriggerInteraction.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var unit = direction.normalized; var hits = new List<RaycastHit>();
            if (unit == Vector3.zero) return hits.ToArray();
            foreach (var candidate in EngineLoop.objects) {
                if (!candidate.activeInHierarchy || (layerMask & (1 << candidate.layer)) == 0) continue;
                foreach (var component in candidate.componentList) {
                    if (!(component is SphereCollider sphere) || !sphere.enabled) continue;
                    var scale = sphere.transform.lossyScale; var center = sphere.transform.position;
                    float radius = sphere.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
                    var offset = origin - center; float along = Vector3.Dot(offset, unit), excess = offset.sqrMagnitude - radius * radius, discriminant = along * along - excess;
                    // A ray that starts inside a collider does not hit it.
                    if (excess <= 0 || discriminant < 0) continue;
                    float distance = -along - Mathf.Sqrt(discriminant);
                    if (distance < 0 || distance > maxDistance) continue;
                    var point = origin + unit * distance;
                    hits.Add(new RaycastHit { point = point, normal = (point - center).normalized, distance = distance, collider = sphere });
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public class Camera : Behaviour {
        /// <summary>
        /// Unity's Camera.main takes the first enabled camera tagged MainCamera; this stub ignores
        /// tags and takes any enabled camera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        // From the camera position through the viewport point ((0.5, 0.5) = straight ahead); 60 degrees field of view.
        public Ray ViewportPointToRay(Vector3 point) {
            float halfHeight = (float)Math.Tan(30 * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            // The ray starts at the camera position, whereas Unity starts it on the camera's near
            // plane and uses the camera's own field of view.
            return new Ray(transform.position, transform.rotation * new Vector3((point.x * 2 - 1) * halfHeight * aspect, (point.y * 2 - 1) * halfHeight, 1));
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    // Particles are not simulated: a system emits while playing and stays "playing" for 5 s (the start
    // lifetime) after emission ends (at once when cleared); then its stopAction runs.
    public class ParticleSystem : Component {
        bool playing, emitting, playOnAwake = true;
        float since, rate = 10;
        ParticleSystemStopAction stopAction;
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public bool isPlaying => playing;
        public MainModule main => new MainModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren) {
            foreach (var system in Systems(withChildren)) if (!system.emitting) { system.playing = system.emitting = true; system.since = Time.time; }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
            foreach (var system in Systems(withChildren)) {
                if (system.emitting) { system.emitting = false; system.since = Time.time; }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear && system.playing) system.Finish();
            }
        }
        void Finish() {
            playing = emitting = false;
            if (stopAction == ParticleSystemStopAction.Disable) owner.SetActive(false);
            else if (stopAction == ParticleSystemStopAction.Destroy) Destroy(owner);
        }
        internal override void Toggle(bool on) { if (on && playOnAwake) Play(false); }
        internal override void Tick() { if (playing && !emitting && Time.time - since >= 5) Finish(); }
        public struct MainModule {
            internal ParticleSystem system;
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => system.stopAction; set => system.stopAction = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
        }
        public struct EmissionModule {
            internal ParticleSystem system;
            /// <summary>
            /// Unity's rateOverTime is a MinMaxCurve; here it is a plain float.
            /// </summary>
            public float rateOverTime { get => system.rate; set => system.rate = value; }
        }
    }

    public sealed class AudioClip : Object {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0 };
    }

    // Plays by the clock: a non-looping clip ends clip.length / pitch (unscaled) seconds after Play.
    public class AudioSource : Behaviour {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, maxDistance = 500;
        public AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        float end;
        public bool isPlaying => playing && (loop || Time.unscaledTime < end);
        public void Play() {
            // Unity logs a warning when a disabled audio source is told to play; this stub just
            // returns.
            if (!clip || !isActiveAndEnabled) return;
            playing = true; end = Time.unscaledTime + (pitch == 0 ? float.PositiveInfinity : clip.length / Math.Abs(pitch));
        }
        public void Stop() => playing = false;
        internal override void Toggle(bool on) { if (!on) Stop(); else if (playOnAwake && clip) Play(); }
    }

    public class Texture : Object {}
    public class Texture2D : Texture {
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D { name = "UnityWhite" };
    }
    public class Material : Object {}
}

namespace UnityEngine.Audio {
    public class AudioMixerGroup : Object {}
}
