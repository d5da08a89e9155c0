// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, Transform) and
// for the engine's frame (Motor), written from the mod's calls. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int contador;
        int id = ++contador;
        internal bool morto;
        string nome = "";
        public virtual string name { get => nome; set => nome = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Um objeto destruido e igual a null, como na Unity
        static bool Vivo(Object o) => !ReferenceEquals(o, null) && !o.morto;
        public static bool operator ==(Object a, Object b) => Vivo(a) ? ReferenceEquals(a, b) : !Vivo(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivo(o);
        /// <summary>
        /// Plain reference equality, unlike Unity, where a destroyed object also Equals null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        public static void Destroy(Object o) { if (o) Motor.destruir.Add(o); }
        public static void DestroyImmediate(Object o) => Motor.Apagar(o);
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene kept across loads, and this stub
        /// has no scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The sort mode is ignored, so results always come in the order of the object list, even
        /// when InstanceID order is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode modo) where T : Object =>
            Motor.objetos.Where(g => g.activeInHierarchy).SelectMany(g => g.componentes.OfType<T>()).ToArray();

        /// <summary>
        /// Copies the whole hierarchy and its components. A copied field (or array or list
        /// element) that points into the copied hierarchy points at its copy; anything else stays
        /// shared.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var mapa = new Dictionary<Object, Object>();
            Clonar(go, mapa);
            foreach (var c in mapa.Values) { c.id = ++contador; Remapear(c, mapa); }
            var copia = (GameObject)mapa[go];
            foreach (var g in mapa.Values.OfType<GameObject>()) Motor.objetos.Add(g);
            copia.transform.SetParent(parent, worldPositionStays);
            copia.name = go.name + "(Clone)";
            foreach (var b in mapa.Values.OfType<Behaviour>()) { b.comecou = false; Motor.Acordar(b); }
            return (T)mapa[original];
        }

        static void Clonar(GameObject go, Dictionary<Object, Object> mapa)
        {
            // MemberwiseClone copies every field, private and unserialized ones too, while Unity's
            // Instantiate copies only serialized fields.
            mapa[go] = (Object)go.MemberwiseClone();
            foreach (var c in go.componentes) mapa[c] = (Object)c.MemberwiseClone();
            foreach (var f in go.transform.filhos) Clonar(f.gameObject, mapa);
        }

        static void Remapear(Object o, Dictionary<Object, Object> mapa)
        {
            object Trocar(object v) => v is Object x && mapa.TryGetValue(x, out var y) ? y : v;
            for (var t = o.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(o);
                    if (v is Object) f.SetValue(o, Trocar(v));
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) n.SetValue(Trocar(a.GetValue(i)), i);
                        f.SetValue(o, n);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) n.Add(Trocar(e));
                        f.SetValue(o, n);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> componentes = new List<Component>();
        bool ativo = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Motor.objetos.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => ativo;
        public bool activeInHierarchy => ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: unlike Unity, no OnEnable or OnDisable reaches the object's
        /// behaviours, and none is awakened by it.
        /// </summary>
        public void SetActive(bool value) => ativo = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo, true);
            c.go = this;
            componentes.Add(c);
            if (c is Behaviour b) Motor.Acordar(b);
            return c;
        }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var lista = new List<T>();
            void Juntar(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                lista.AddRange(g.componentes.OfType<T>());
                foreach (var f in g.transform.filhos) Juntar(f.gameObject);
            }
            Juntar(this);
            return lista.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool ligado = true;
        internal bool acordado, comecou;
        internal int ordem;
        public bool enabled
        {
            get => ligado;
            set
            {
                if (ligado == value) return;
                ligado = value;
                if (acordado && go.activeInHierarchy) Motor.Mensagem(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => ligado && !morto && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform pai;
        internal List<Transform> filhos = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => pai;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            pai?.filhos.Remove(this);
            pai = p;
            p?.filhos.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            get => pai == null ? localPosition : pai.TransformPoint(localPosition);
            set => localPosition = pai == null ? value : pai.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => pai == null ? localRotation : pai.rotation * localRotation;
            set => localRotation = pai == null ? value : Quaternion.Inverse(pai.rotation) * value;
        }
        public Vector3 lossyScale => pai == null ? localScale : Vector3.Scale(pai.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return pai == null ? l : pai.TransformPoint(l);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(localRotation) * ((pai == null ? p : pai.InverseTransformPoint(p)) - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }

        /// <summary>
        /// Matches only a direct child's name, while Unity's Find also walks slash-separated paths.
        /// </summary>
        public Transform Find(string n) => filhos.FirstOrDefault(f => f.name == n);
        public bool IsChildOf(Transform t) => this == t || (pai != null && pai.IsChildOf(t));
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// anchorMin and anchorMax default to zero here, not to Unity's (0.5, 0.5).
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            // Just the local x and y, while Unity measures it from the anchors' reference point.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        /// <summary>
        /// Size comes from sizeDelta alone; Unity adds the parent's size times the anchor span, so
        /// stretched anchors give a different rect.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] cantos)
        {
            var r = rect;
            cantos[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            cantos[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            cantos[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            cantos[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    /// <summary>
    /// The engine's frame, the host's part: one Quadro advances the time, walks the current
    /// PlayerLoop, fires beginCameraRendering for each camera, calls OnGUI and then runs the
    /// deferred destroys.
    /// </summary>
    public static class Motor
    {
        internal static readonly List<GameObject> objetos = new List<GameObject>();
        internal static readonly List<Object> destruir = new List<Object>();
        static readonly List<Behaviour> comportamentos = new List<Behaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> metodos = new Dictionary<(Type, string), MethodInfo>();

        public static void Quadro(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Time.Avancar();
                InputSystem.Keyboard.current.Quadro();
                Andar(LowLevel.PlayerLoop.atual);
                foreach (var c in comportamentos.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray())
                    Rendering.RenderPipelineManager.Renderizar(c);
                GUI.desenhados.Clear();
                Chamar("OnGUI");
                GUI.clique = null;
                // Um OnDestroy pode pedir mais destruicoes, que entram no mesmo quadro
                while (destruir.Count > 0)
                {
                    var lote = destruir.ToArray();
                    destruir.Clear();
                    foreach (var o in lote) Apagar(o);
                }
            }
        }

        static void Andar(LowLevel.PlayerLoopSystem s)
        {
            s.updateDelegate?.Invoke();
            if (s.subSystemList != null) foreach (var f in s.subSystemList) Andar(f);
        }

        // Update, LateUpdate e OnGUI de cada comportamento vivo e ligado; Start antes do primeiro
        internal static void Chamar(string msg)
        {
            foreach (var b in comportamentos.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.comecou) { b.comecou = true; Mensagem(b, "Start"); }
                if (b.isActiveAndEnabled) Mensagem(b, msg);
            }
        }

        internal static void Acordar(Behaviour b)
        {
            b.ordem = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            int i = comportamentos.FindIndex(x => x.ordem > b.ordem);
            comportamentos.Insert(i < 0 ? comportamentos.Count : i, b);
            // Awake is sent at once even on an inactive GameObject, while Unity waits until the
            // object first becomes active.
            Mensagem(b, "Awake");
            b.acordado = true;
            if (b.isActiveAndEnabled) Mensagem(b, "OnEnable");
        }

        internal static void Mensagem(Behaviour b, string msg)
        {
            var chave = (b.GetType(), msg);
            if (!metodos.TryGetValue(chave, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                metodos[chave] = m;
            }
            // Como na Unity, uma excecao vai para o log e o quadro continua
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {b.GetType().Name}.{msg}: {e.InnerException}"); }
        }

        internal static void Apagar(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                g.transform.pai?.filhos.Remove(g.transform);
                foreach (var f in g.transform.filhos.ToArray()) Apagar(f.gameObject);
                foreach (var c in g.componentes.ToArray()) Apagar(c);
                objetos.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.acordado && b.isActiveAndEnabled) Mensagem(b, "OnDisable");
                    // Sent even to a behaviour whose GameObject was never active, though Unity
                    // calls OnDestroy only on objects that were active before.
                    Mensagem(b, "OnDestroy");
                    comportamentos.Remove(b);
                }
                c.go.componentes.Remove(c);
            }
            o.morto = true;
        }

        /// <summary>Destroys every object and starts the time, the input and the loop anew.</summary>
        public static void Zerar()
        {
            foreach (var g in objetos.Where(g => g.transform.parent == null).ToArray()) Apagar(g);
            destruir.Clear();
            Time.Zerar();
            LowLevel.PlayerLoop.atual = LowLevel.PlayerLoop.Padrao();
        }
    }
}
