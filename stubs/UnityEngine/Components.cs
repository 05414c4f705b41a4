// Stand-in for the Unity engine (UnityEngine): transforms, rect transforms, canvas, physics, camera, particles, audio and assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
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
        public Transform parent { get => p; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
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
        public void SetParent(Transform parent) => SetParent(parent, true);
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
        public Vector3 localEulerAngles { get => LR.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 position { get => Up is null ? LP : Up.TransformPoint(LP); set => LP = Up is null ? value : Up.InverseTransformPoint(value); }
        public Quaternion rotation { get => Up is null ? LR : Up.rotation * LR; set => lr = Up is null ? value : Quaternion.Inverse(Up.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => Up is null ? LS : Vector3.Scale(Up.lossyScale, LS);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 point) { point = LP + LR * Vector3.Scale(LS, point); return Up is null ? point : Up.TransformPoint(point); }
        public Vector3 InverseTransformPoint(Vector3 point) {
            if (!(Up is null)) point = Up.InverseTransformPoint(point);
            return Div(Quaternion.Inverse(LR) * (point - LP), LS);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    // localPosition = anchor reference point in the parent rect (relative to the parent pivot) + anchoredPosition3D.
    public class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100, 100);
        public Vector3 anchoredPosition3D;
        public Vector2 anchoredPosition {
            get => anchoredPosition3D;
            set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z);
        }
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
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.y));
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
        public Vector3 velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
    public class Collider : Component {
        public bool enabled = true, isTrigger;
    }
    public class SphereCollider : Collider {
        public float radius = 0.5f;
        public Vector3 center;
    }
    public class BoxCollider : Collider {
        public Vector3 size = Vector3.one, center;
    }
    public class Renderer : Component {
        public bool enabled = true;
    }
    public class MeshRenderer : Renderer {}
    public class Light : Behaviour {}

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    // The world has no geometry: rays hit enabled sphere colliders on active objects in the mask.
    public static class Physics {
        public const int DefaultRaycastLayers = -5;
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var d = direction.normalized; var hits = new List<RaycastHit>();
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var g in EngineLoop.objects) {
                if (!g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (var c in g.comps) {
                    if (!(c is SphereCollider s) || !s.enabled || s.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                    var scale = s.transform.lossyScale; var center = s.transform.TransformPoint(s.center);
                    float r = s.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
                    var oc = origin - center; float b = Vector3.Dot(oc, d), k = oc.sqrMagnitude - r * r, disc = b * b - k;
                    // A ray that starts inside a collider does not hit it.
                    if (k <= 0 || disc < 0) continue;
                    float t = -b - Mathf.Sqrt(disc);
                    if (t < 0 || t > maxDistance) continue;
                    var point = origin + d * t;
                    hits.Add(new RaycastHit { point = point, normal = (point - center).normalized, distance = t, hitCollider = s });
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public class Camera : Behaviour {
        public float fieldOfView = 60;
        public float aspect => (float)Screen.width / Screen.height;
        public static Camera main {
            get {
                return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
            }
        }
        // From the camera position through the viewport point ((0.5, 0.5) = straight ahead).
        public Ray ViewportPointToRay(Vector3 pos) {
            float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Ray(transform.position, transform.rotation * new Vector3((pos.x * 2 - 1) * h * aspect, (pos.y * 2 - 1) * h, 1));
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    // Particles are not simulated: a system emits while playing and stays "playing" for
    // startLifetime after emission ends (at once when cleared); then its stopAction runs.
    public class ParticleSystem : Component {
        bool playing, emitting, emissionEnabled = true, playOnAwake = true, loop = true;
        float since, duration = 5;
        ParticleSystemStopAction stopAction;
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        MinMaxCurve startLifetime = 5, rateOverTime = 10;
        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) {
            foreach (var s in Systems(withChildren)) if (!s.emitting) { s.playing = s.emitting = true; s.since = Time.time; }
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) {
            foreach (var s in Systems(withChildren)) {
                if (s.emitting) { s.emitting = false; s.since = Time.time; }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear && s.playing) s.Finish();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Systems(withChildren)) if (s.playing && !s.emitting) s.Finish(); }
        void Finish() {
            playing = emitting = false;
            if (stopAction == ParticleSystemStopAction.Disable) go.SetActive(false);
            else if (stopAction == ParticleSystemStopAction.Destroy) Destroy(go);
            else if (stopAction == ParticleSystemStopAction.Callback) foreach (var b in GetComponents<MonoBehaviour>()) EngineLoop.Send(b, "OnParticleSystemStopped");
        }
        internal override void Toggle(bool on) { if (on && playOnAwake) Play(false); }
        internal override void Tick() {
            if (emitting && !loop && Time.time - since >= duration) { emitting = false; since = Time.time; }
            if (playing && !emitting && Time.time - since >= startLifetime.constant) Finish();
        }
        public struct MinMaxCurve {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MainModule {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        }
        public struct EmissionModule {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
    }

    public sealed class AudioClip : Object {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    // Plays by the clock: a non-looping clip ends clip.length / pitch (unscaled) seconds after Play.
    public class AudioSource : Behaviour {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, maxDistance = 500;
        public AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        float end = -1, shotEnd = -1;
        public bool isPlaying => playing && (loop || Time.unscaledTime < end) || Time.unscaledTime < shotEnd;
        float Length(AudioClip c) => pitch == 0 ? float.PositiveInfinity : c.length / Math.Abs(pitch);
        public void Play() {
            if (!clip || !isActiveAndEnabled) return;
            playing = true; end = Time.unscaledTime + Length(clip);
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) {
            if (clip && isActiveAndEnabled) shotEnd = Math.Max(shotEnd, Time.unscaledTime + Length(clip));
        }
        public void Stop() { playing = false; end = shotEnd = -1; }
        internal override void Toggle(bool on) { if (!on) Stop(); else if (playOnAwake && clip) Play(); }
    }

    public class Texture : Object {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture {
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }
    public class Material : Object {}
}

namespace UnityEngine.Audio {
    public class AudioMixerGroup : Object {}
}
