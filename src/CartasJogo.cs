/*
 * Swaps the eye and mouth textures of the game character's face for textures from Plugin.TexRosto,
 * and restores them on disable. Criar accepts only exactly two eye renderers (the third eye is
 * skipped) plus an optional mouth, then collects the cosmetic eye and mouth textures from the
 * Customization singleton. Those sets decide which current textures Trocar may replace. Montar
 * records local rotations and the base scale and turns the renderers; Aplicar swaps the textures;
 * Desmontar undoes both and clears the records.
 */
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace IvoryPeak
{
    // Cartas no rosto do Ivory: troca as texturas dos olhos e da boca do personagem do jogo
    // e devolve as originais ao desligar.
    internal sealed class CartasJogo
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int EyePos = Shader.PropertyToID("_EyePosition");
        private static readonly int BaseScale = Shader.PropertyToID("_BaseScale");
        private static readonly int TalkSprite = Shader.PropertyToID("_TalkSprite");

        private readonly List<Renderer> olhos = new List<Renderer>();
        /// <summary>
        /// Originals recorded by Montar and Trocar, and cleared by Desmontar.
        /// </summary>
        private readonly Dictionary<Renderer, Quaternion> rotOrig = new Dictionary<Renderer, Quaternion>();
        private readonly Dictionary<Renderer, float> escalaOrig = new Dictionary<Renderer, float>();
        private readonly Dictionary<Renderer, Texture> texOrig = new Dictionary<Renderer, Texture>();
        private Renderer boca;
        private HashSet<Texture> cosmOlhos;
        private HashSet<Texture> cosmBocas;
        /// <summary>
        /// Fallbacks used when restoring a renderer that has no recorded original.
        /// </summary>
        private Texture primeiroOlho;
        private Texture primeiraBoca;

        internal bool TemBoca { get { return boca != null; } }
        /// <summary>
        /// Eyes first, then the mouth if one was accepted.
        /// </summary>
        internal IEnumerable<Renderer> Renderers { get { foreach (var r in olhos) yield return r; if (boca != null) yield return boca; } }

        internal static CartasJogo Criar(CustomizationRefs refs, out string motivo)
        {
            motivo = null;
            // Returns null and sets motivo whenever the face cannot be handled.
            if (Plugin.Mascaras.Count == 0) { motivo = "mascaras do rosto nao carregaram"; return null; }
            if (refs == null || refs.EyeRenderers == null) { motivo = "sem EyeRenderers"; return null; }

            var cartas = new CartasJogo();
            var terceiro = refs.thirdEye != null ? refs.thirdEye.transform : null;
            foreach (var r in refs.EyeRenderers)
            {
                if (r == null) continue;
                // Third-eye renderers are excluded by hierarchy and by name.
                if (terceiro != null && r.transform.IsChildOf(terceiro)) continue;
                if (r.name.IndexOf("Third", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var mat = r.sharedMaterial;
                if (mat == null || !mat.HasProperty(MainTex) || !mat.HasProperty(EyePos)) continue;
                if (r.transform.parent == null) continue;
                cartas.olhos.Add(r);
            }
            // Anything other than exactly two eyes aborts.
            if (cartas.olhos.Count != 2) { motivo = "cartas de olho do scout: " + cartas.olhos.Count; return null; }

            var rBoca = refs.mouthRenderer;
            // The mouth is optional and gated by the BocaJogo setting.
            if (Plugin.BocaJogo.Value && rBoca != null && rBoca.sharedMaterial != null
                && rBoca.sharedMaterial.HasProperty(MainTex) && rBoca.sharedMaterial.HasProperty(TalkSprite)
                && rBoca.transform.parent != null)
                cartas.boca = rBoca;

            cartas.Cosmeticos();
            return cartas;
        }

        private void Cosmeticos()
        {
            cosmOlhos = new HashSet<Texture>();
            cosmBocas = new HashSet<Texture>();
            var cu = Singleton<Customization>.Instance;
            if (cu == null) return;
            if (cu.eyes != null) foreach (var o in cu.eyes)
                if (o != null && o.texture != null) { cosmOlhos.Add(o.texture); if (primeiroOlho is null) primeiroOlho = o.texture; }
            if (cu.mouths != null) foreach (var o in cu.mouths)
                if (o != null && o.texture != null) { cosmBocas.Add(o.texture); if (primeiraBoca is null) primeiraBoca = o.texture; }
        }

        internal void Montar()
        {
            var frente = Vector3.zero;
            // Forward is the average of both eyes' world-space left axes.
            foreach (var r in olhos) frente += r.transform.rotation * Vector3.left;
            frente.Normalize();

            foreach (var r in olhos)
            {
                // Call Montar once per Desmontar, since a second call would record the
                // already-turned rotation as the original.
                rotOrig[r] = r.transform.localRotation;
                Mirar(r.transform, frente, Plugin.OlhoGiro.Value, Plugin.OlhoAltura.Value);
                r.forceRenderingOff = false;
                // Renderer.material gives a per-renderer material instance, so scale changes do
                // not reach shared materials.
                var m = r.material;
                if (m.HasProperty(BaseScale)) { escalaOrig[r] = m.GetFloat(BaseScale); m.SetFloat(BaseScale, Plugin.OlhoEscala.Value); }
            }
            if (boca != null) { rotOrig[boca] = boca.transform.localRotation; Mirar(boca.transform, frente, 0f, Plugin.BocaAltura.Value); boca.forceRenderingOff = false; }
        }

        /// <summary>
        /// Tries ±|giro| degrees about the parent's up axis: positive giro picks the turn that
        /// leaves the left axis farther from frente, negative the closer one. A nonzero altura then
        /// tilts by ±|altura| so the left axis rises for positive values and drops for negative
        /// ones.
        /// </summary>
        private static void Mirar(Transform t, Vector3 frente, float giro, float altura)
        {
            var eixo = t.parent.up;
            var esq = t.rotation * Vector3.left;
            if (Mathf.Abs(giro) > 0.001f)
            {
                var a = Quaternion.AngleAxis(Mathf.Abs(giro), eixo);
                var b = Quaternion.AngleAxis(-Mathf.Abs(giro), eixo);
                var rt = giro > 0f == (Vector3.Angle(a * esq, frente) > Vector3.Angle(b * esq, frente)) ? a : b;
                t.rotation = rt * t.rotation;
                esq = rt * esq;
            }
            if (Mathf.Abs(altura) > 0.001f)
            {
                var lado = Vector3.Cross(esq, eixo);
                // Skips the tilt when the left axis is parallel to the up axis and no side axis
                // exists.
                if (lado.sqrMagnitude < 1e-8f) return;
                lado.Normalize();
                var up = Quaternion.AngleAxis(Mathf.Abs(altura), lado);
                var dn = Quaternion.AngleAxis(-Mathf.Abs(altura), lado);
                t.rotation = (altura > 0f == (Vector3.Dot(up * esq, eixo) > Vector3.Dot(dn * esq, eixo)) ? up : dn) * t.rotation;
            }
        }

        internal void Aplicar(Texture olho, Texture tBoca)
        {
            foreach (var r in olhos) Trocar(r, olho, cosmOlhos);
            if (boca != null) Trocar(boca, tBoca, cosmBocas);
        }

        private void Trocar(Renderer r, Texture nova, HashSet<Texture> cosm)
        {
            if (r == null || nova == null) return;
            var mat = r.material;
            var atual = mat.GetTexture(MainTex);
            if (atual == nova) return;
            // Replaces only plugin or known cosmetic textures. The original is recorded only when
            // it is not a plugin texture, so repeated Aplicar calls keep the first cosmetic.
            bool nossa = atual != null && Plugin.TexRosto.Contains(atual);
            if (!nossa && atual != null && !cosm.Contains(atual)) return; // textura nao reconhecida: nao mexe
            if (!nossa && atual != null) texOrig[r] = atual;
            mat.SetTexture(MainTex, nova);
        }

        internal void Desmontar()
        {
            // Rotations are restored before textures and scale.
            foreach (var kv in rotOrig) if (kv.Key != null) kv.Key.transform.localRotation = kv.Value;
            foreach (var r in Renderers)
            {
                if (r == null) continue;
                try
                {
                    var m = r.material;
                    if (escalaOrig.TryGetValue(r, out var e)) m.SetFloat(BaseScale, e);
                    var atual = m.GetTexture(MainTex);
                    // Only plugin textures are reverted: to the recorded original, otherwise to
                    // the first cosmetic.
                    if (atual != null && Plugin.TexRosto.Contains(atual))
                    {
                        texOrig.TryGetValue(r, out var t);
                        if (t == null) t = r == boca ? primeiraBoca : primeiroOlho;
                        if (t != null) m.SetTexture(MainTex, t);
                    }
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("cartas do rosto ao desligar: " + e.Message); }
            }
            // Cleared so the next Montar records fresh originals.
            rotOrig.Clear(); escalaOrig.Clear(); texOrig.Clear();
        }
    }
}
