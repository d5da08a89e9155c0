// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle), uGUI (RawImage, Image, Button), TextMeshPro and
// the Input System keyboard: they keep what is drawn, clicked and pressed. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyleState { public Color textColor; public Texture2D background; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Copies only the font size, style and alignment, so the normal, hover and active states
        /// start fresh; Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle o) { fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; }
    }

    public class GUISkin { public GUIStyle button = new GUIStyle(), label = new GUIStyle(); }

    /// <summary>Keeps what OnGUI drew in this frame; a click set by the host hits the button under it.</summary>
    public static class GUI
    {
        internal static readonly List<(Rect area, string texto, bool botao)> desenhados = new List<(Rect, string, bool)>();
        internal static Vector2? clique;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The style is ignored here, and this returns true whenever GUI.clique lies inside the
        /// area; Unity's GUI.Button returns true only on the frame a click is released over it.
        /// </summary>
        public static bool Button(Rect area, string texto, GUIStyle estilo)
        {
            desenhados.Add((area, texto, true));
            return clique.HasValue && area.Contains(clique.Value);
        }

        public static void Label(Rect area, string texto, GUIStyle estilo) => desenhados.Add((area, texto, false));
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = Color.white; public Material material; }
    public class RawImage : Graphic { public Texture texture; public Rect uvRect; }
    public class Image : Graphic { }

    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> ouvintes = new List<Action>();
            public void AddListener(Action a) => ouvintes.Add(a);
            public void Invoke() { foreach (var a in ouvintes.ToArray()) a(); }
        }
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text;
        public bool raycastTarget;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backquote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl { public bool wasPressedThisFrame { get; internal set; } }

    /// <summary>A key pressed by the host counts as pressed during the next frame only.</summary>
    public class Keyboard
    {
        Key proxima, apertada;
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key k] => new KeyControl { wasPressedThisFrame = k != Key.None && k == apertada };
        public void Apertar(Key k) => proxima = k;
        internal void Quadro() { apertada = proxima; proxima = Key.None; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }

    /// <summary>
    /// The default loop has three phases: Update calls Update, PreLateUpdate calls LateUpdate,
    /// PostLateUpdate starts empty. Motor walks whatever loop was set last.
    /// </summary>
    public static class PlayerLoop
    {
        internal static PlayerLoopSystem atual = Padrao();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copia(atual);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => atual = Copia(loop);

        static PlayerLoopSystem Copia(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copia);
            return s;
        }

        internal static PlayerLoopSystem Padrao() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), updateDelegate = () => Motor.Chamar("Update") },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), updateDelegate = () => Motor.Chamar("LateUpdate") },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
            },
        };
    }
}
