/*
 * Adds a character toggle button to the passport screen by cloning the manager's medal button and
 * its name label. Atualizar is the entry point: it rebuilds through Criar when the manager changes
 * or the clone has been destroyed, and it remembers a manager whose build threw so that instance
 * is never retried. After that it repaints the border, icon and label only when Plugin.Ativo
 * differs from the last painted state. All state is static, so there is a single button at a time.
 * Texturas loads an embedded PNG once and derives a muted copy for the off state.
 */
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IvoryPeak
{
    // Ivory (botao do passaporte): Instantiate do PassportButton achado em runtime.
    internal static class BotaoIvory
    {
        /// <summary>
        /// dono is the manager the current clone belongs to.
        /// </summary>
        private static PassportManager dono;
        /// <summary>
        /// Manager on which Criar threw; Atualizar ignores it from then on.
        /// </summary>
        private static PassportManager falhouEm;
        private static GameObject raiz;
        private static RawImage icone;
        private static Image borda;
        private static TextMeshProUGUI titulo, valor;
        /// <summary>
        /// null means nothing painted yet, which forces the next Atualizar to repaint.
        /// </summary>
        private static bool? mostrado;
        private static Texture2D texCor, texApagada;
        private const float Caixa = 60f;
        private const float Folga = 12f;

        /// <summary>
        /// True only when the clone was built for this very manager and still exists.
        /// </summary>
        internal static bool Pronto(PassportManager pm)
            => pm != null && pm == dono && raiz != null;

        internal static void Atualizar(PassportManager pm, System.Action alternar)
        {
            if (pm == null || pm == falhouEm) return;
            if (pm != dono || raiz == null)
            {
                // Any failure while building destroys the partial clone through Limpar and leaves
                // the rest of the plugin running.
                try { Criar(pm, alternar); }
                catch (System.Exception e)
                {
                    falhouEm = pm;
                    Limpar();
                    Plugin.Log.LogWarning("botao do passaporte: " + e.Message + " (usando o botao simples)");
                    return;
                }
            }

            bool ligado = Plugin.Ativo.Value;
            // Repaints only when the on/off state has changed since the last paint.
            if (mostrado == ligado) return;
            mostrado = ligado;
            borda.color = ligado ? pm.activeBorderColor : pm.inactiveBorderColor;
            icone.texture = ligado ? texCor : texApagada;
            valor.text = ligado ? "Ivory" : "Scout";
        }

        private static void Limpar()
        {
            if (raiz != null) Object.Destroy(raiz);
            // Textures are not cleared, so rebuilds reuse them.
            raiz = null; dono = null; icone = null; borda = null; valor = null; titulo = null;
            mostrado = null;
        }

        private static void Criar(PassportManager pm, System.Action alternar)
        {
            Limpar();
            Texturas();

            var mb = pm.medalButton;
            if (mb == null) throw new System.Exception("sem medalButton");
            var fileira = mb.transform.parent as RectTransform;
            if (fileira == null) throw new System.Exception("medalButton sem pai");

            // Cloned into the same row with worldPositionStays false, so it keeps the medal
            // button's local layout.
            raiz = Object.Instantiate(mb.gameObject, fileira, false);
            raiz.name = "UI_IvoryToggle";

            var pb = raiz.GetComponent<PassportButton>();
            if (pb == null || pb.icon == null || pb.border == null) throw new System.Exception("PassportButton mudou");
            icone = pb.icon;
            borda = pb.border;
            if (pb.lockedIcon != null) pb.lockedIcon.gameObject.SetActive(false);
            // The component is destroyed only after its icon and border references have been
            // taken.
            Object.Destroy(pb);

            var btn = raiz.GetComponent<Button>();
            if (btn == null) throw new System.Exception("sem Button");
            // A fresh event drops the listeners copied with the medal button, so alternar is the
            // only click handler.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => alternar());

            icone.gameObject.SetActive(true);
            icone.material = null;
            icone.color = Color.white;
            icone.uvRect = new Rect(0f, 0f, 1f, 1f);

            var rt = (RectTransform)raiz.transform;
            var rmb = (RectTransform)mb.transform;
            // Fallback X when there is no Portrait child; with one, X is the portrait's
            // bottom-left corner in row space plus 30.
            float lado = rmb.localPosition.x - 171.3f;
            var port = fileira.Find("Portrait") as RectTransform;
            if (port != null)
            {
                var cantos = new Vector3[4];
                port.GetWorldCorners(cantos);
                lado = fileira.InverseTransformPoint(cantos[0]).x + 30f;
            }
            // The difference between the wanted local X and the medal's X shifts the clone
            // sideways and keeps its Y.
            rt.anchoredPosition = rmb.anchoredPosition + new Vector2(lado - rmb.localPosition.x, 0f);

            var modelo = pm.nameText != null ? pm.nameText.transform.parent : null;
            if (modelo == null) throw new System.Exception("sem nameText");
            var nova = Object.Instantiate(modelo.gameObject, raiz.transform, false);
            nova.name = "IvoryLabel";
            // Removed immediately rather than at frame end, so none are left on the label when its
            // text is set below.
            foreach (var loc in nova.GetComponentsInChildren<LocalizedText>(true))
                Object.DestroyImmediate(loc);

            var t = nova.transform.Find("Title");
            var v = nova.transform.Find("Text");
            titulo = t != null ? t.GetComponent<TextMeshProUGUI>() : null;
            valor = v != null ? v.GetComponent<TextMeshProUGUI>() : null;
            if (titulo == null || valor == null) throw new System.Exception("campo do nome mudou");
            titulo.text = Titulo();

            // Title gets 95×24 and value 80×32, both set to no wrapping with overflow allowed.
            foreach (var (campo, largura, altura) in new[] { (titulo, 95f, 24f), (valor, 80f, 32f) })
            {
                campo.raycastTarget = true;
                campo.textWrappingMode = TextWrappingModes.NoWrap;
                campo.overflowMode = TextOverflowModes.Overflow;
                campo.rectTransform.sizeDelta = new Vector2(largura, altura);
            }
            RectTransform nr = (RectTransform)nova.transform;
            nr.anchorMin = nr.anchorMax = nr.pivot = new Vector2(0.5f, 0.5f);
            // With centered anchors, X = 42 + half the width puts the label's left edge 42 units
            // right of the button's center and 4 units down.
            nr.anchoredPosition = new Vector2(42f + nr.rect.width / 2f, -4f);
            nova.transform.localScale = Vector3.one;

            dono = pm;
            // Resetting forces Atualizar to paint the current state right after the build.
            mostrado = null;
            raiz.SetActive(true);
            Plugin.Log.LogInfo("botao do passaporte pronto (" + titulo.text + ")");
        }

        private static string Titulo()
        {
            // Chooses the title from the game's current language and falls back to English.
            switch (LocalizedText.CURRENT_LANGUAGE)
            {
                case LocalizedText.Language.French: return "Personnage";
                case LocalizedText.Language.Italian: return "Personaggio";
                case LocalizedText.Language.German: return "Charakter";
                case LocalizedText.Language.SpanishSpain:
                case LocalizedText.Language.SpanishLatam: return "Personaje";
                case LocalizedText.Language.BRPortuguese: return "Personagem";
                case LocalizedText.Language.Russian:
                case LocalizedText.Language.Ukrainian: return "Персонаж";
                case LocalizedText.Language.SimplifiedChinese:
                case LocalizedText.Language.TraditionalChinese: return "角色";
                case LocalizedText.Language.Japanese: return "キャラクター";
                case LocalizedText.Language.Korean: return "캐릭터";
                default: return "Character";
            }
        }

        private static void Texturas()
        {
            // Built once and kept across rebuilds.
            if (texCor != null && texApagada != null) return;

            byte[] png;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryPeak.ivory_botao.png"))
            {
                if (s == null) throw new System.Exception("ivory_botao.png nao esta na dll");
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    png = ms.ToArray();
                }
            }

            // The 2×2 size is only a start; LoadImage resizes the texture to the PNG's size.
            texCor = Nova("IvoryBotao", 2, 2);
            if (!ImageConversion.LoadImage(texCor, png, false))
                throw new System.Exception("ivory_botao.png ilegivel");
            var px = texCor.GetPixels32();
            var apag = new Color(0.46f, 0.42f, 0.35f);
            var rosa = new Color(0.80f, 0.76f, 0.67f);
            for (int i = 0; i < px.Length; i++)
            {
                var p = px[i];
                // Rec. 601 luma; luminance from 0.10 to 0.85 maps smoothly between two muted tones
                // with alpha kept, so luma 0.475 lands halfway.
                float luz = (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f;
                var c = Color.Lerp(apag, rosa, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.10f, 0.85f, luz)));
                px[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), p.a);
            }
            texApagada = Nova("IvoryBotaoOff", texCor.width, texCor.height);
            texApagada.SetPixels32(px);
            // Apply(true, true) also makes a texture non-readable, so texCor's pixels had to be
            // read before its own Apply below.
            texApagada.Apply(true, true);
            texCor.Apply(true, true);
        }

        private static Texture2D Nova(string nome, int w, int h)
        {
            // RGBA32 with mipmaps, clamped and trilinear; HideAndDontSave keeps it out of scene
            // unloads.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = nome };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
    }
}
