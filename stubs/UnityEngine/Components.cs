// Stand-in for the Unity engine (UnityEngine): transforms, rect transforms, canvas, physics, camera, particles, audio and assets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine {
    public class Transform : Component {
        internal Transform p;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal virtual Vector3 LP { get => lp; set => lp = value; }
        internal virtual Quaternion LR => lr;
        internal virtual Vector3 LS => ls;
        // The transform that world math goes through (none for a screen-space canvas root).
        internal virtual Transform Up => p;
        public Transform parent => p;
        public Transform Find(string n) {
            Transform t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.go.objName == part); if (t is null) return null; }
            return t;
        }
        public bool IsChildOf(Transform parent) {
            for (var x = this; !(x is null); x = x.p) if (ReferenceEquals(x, parent)) return true;
            return false;
        }
        public void SetAsLastSibling() { if (p is null) return; p.children.Remove(this); p.children.Add(this); }
        public void SetParent(Transform parent, bool worldPositionStays) {
            if (ReferenceEquals(parent, p) || !(parent is null) && parent.IsChildOf(this)) return;
            var snap = go.Snap(); Link(parent, worldPositionStays); GameObject.Fire(snap);
        }
        internal void Link(Transform parent, bool worldPositionStays) {
            Vector3 wp = position, ws = lossyScale, l = localPosition; Quaternion wr = rotation;
            p?.children.Remove(this); p = parent; parent?.children.Add(this);
            if (!worldPositionStays) { localPosition = l; return; }
            position = wp; rotation = wr; localScale = Div(ws, Up is null ? Vector3.one : Up.lossyScale);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
        public Vector3 localPosition { get => LP; set => LP = value; }
        public Quaternion localRotation { get => LR; set => lr = value; }
        public Vector3 localScale { get => LS; set => ls = value; }
        public Vector3 position { get => Up is null ? LP : Up.TransformPoint(LP); set => LP = Up is null ? value : Up.InverseTransformPoint(value); }
        public Quaternion rotation { get => Up is null ? LR : Up.rotation * LR; set => lr = Up is null ? value : Quaternion.Inverse(Up.rotation) * value; }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => Up is null ? LS : Vector3.Scale(Up.lossyScale, LS);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        internal Vector3 TransformPoint(Vector3 point) { point = LP + LR * Vector3.Scale(LS, point); return Up is null ? point : Up.TransformPoint(point); }
        internal Vector3 InverseTransformPoint(Vector3 point) {
            if (!(Up is null)) point = Up.InverseTransformPoint(point);
            return Div(Quaternion.Inverse(LR) * (point - LP), LS);
        }
    }

    // localPosition = anchor reference point in the parent rect (relative to the parent pivot) + anchoredPosition3D.
    public class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100, 100);
        public Vector3 anchoredPosition3D;
        public Vector2 anchoredPosition { get => anchoredPosition3D; set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z); }
        // A screen-space overlay canvas is the screen: Screen.width x Screen.height, corners at pixels.
        bool ScreenRoot => !(p is RectTransform) && go.GetComponent<Canvas>() is Canvas c && c.renderMode == RenderMode.ScreenSpaceOverlay;
        internal override Transform Up => ScreenRoot ? null : p;
        internal override Vector3 LP {
            get => ScreenRoot ? new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0) : Anchor() + anchoredPosition3D;
            set => anchoredPosition3D = value - Anchor();
        }
        internal override Quaternion LR => ScreenRoot ? Quaternion.identity : lr;
        internal override Vector3 LS => ScreenRoot ? Vector3.one : ls;
        Vector3 Anchor() {
            if (!(p is RectTransform parent)) return Vector3.zero;
            var r = parent.rect;
            return new Vector3(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x), r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y), 0);
        }
        public Rect rect {
            get {
                Vector2 s = ScreenRoot ? new Vector2(Screen.width, Screen.height)
                    : p is RectTransform parent ? sizeDelta + Vector2.Scale(parent.rect.size, anchorMax - anchorMin) : sizeDelta;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        // Bottom-left, top-left, top-right, bottom-right in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray) {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.y, 0));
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
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var d = direction.normalized; var hits = new List<RaycastHit>();
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var g in EngineLoop.objects) {
                if (!g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (var c in g.comps) {
                    if (!(c is SphereCollider s) || !s.enabled) continue;
                    var scale = s.transform.lossyScale; var center = s.transform.position;
                    float r = s.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
                    var oc = origin - center; float b = Vector3.Dot(oc, d), k = oc.sqrMagnitude - r * r, disc = b * b - k;
                    // A ray that starts inside a collider does not hit it.
                    if (k <= 0 || disc < 0) continue;
                    float t = -b - Mathf.Sqrt(disc);
                    if (t < 0 || t > maxDistance) continue;
                    var point = origin + d * t;
                    hits.Add(new RaycastHit { point = point, normal = (point - center).normalized, distance = t, collider = s });
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public class Camera : Behaviour {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        // From the camera position through the viewport point ((0.5, 0.5) = straight ahead); 60 degrees field of view.
        public Ray ViewportPointToRay(Vector3 pos) {
            float h = (float)Math.Tan(30 * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            return new Ray(transform.position, transform.rotation * new Vector3((pos.x * 2 - 1) * h * aspect, (pos.y * 2 - 1) * h, 1));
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
        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren) {
            foreach (var s in Systems(withChildren)) if (!s.emitting) { s.playing = s.emitting = true; s.since = Time.time; }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
            foreach (var s in Systems(withChildren)) {
                if (s.emitting) { s.emitting = false; s.since = Time.time; }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear && s.playing) s.Finish();
            }
        }
        void Finish() {
            playing = emitting = false;
            if (stopAction == ParticleSystemStopAction.Disable) go.SetActive(false);
            else if (stopAction == ParticleSystemStopAction.Destroy) Destroy(go);
        }
        internal override void Toggle(bool on) { if (on && playOnAwake) Play(false); }
        internal override void Tick() { if (playing && !emitting && Time.time - since >= 5) Finish(); }
        public struct MainModule {
            internal ParticleSystem s;
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct EmissionModule {
            internal ParticleSystem s;
            public float rateOverTime { get => s.rate; set => s.rate = value; }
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
