/*
 * Replaces the visible player body, on a Character, a passport dummy or a petrified statue, with
 * an instance of Plugin.Prefab. Each frame it copies the world pose of every scout bone onto the
 * rig bone with the same name. Montar builds everything at once (bone pairs, cloned materials,
 * face cards, shadow copies and the list of game renderers to hide) and throws whenever a piece is
 * not ready. Tentar then calls Desmontar and tries again a second later, giving up after ten
 * attempts. Once pronto is set, Quadro runs every frame, from Laco or else from LateUpdate. It
 * poses the rig, steps the optional physics, mirrors the game's status, opacity and stone values,
 * and picks face textures. Desmontar destroys what was built and makes the hidden game renderers
 * draw again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Photon.Pun;
using Zorro.Core;

namespace IvoryPeak;

// Coloca a Ivory inteira no corpo de quem ela representa. Anexado ao boneco
// (passaporte) ou ao Character (personagem). Copia pose por posição e rotação
// de cada osso; material só é trocado na criação.
[DefaultExecutionOrder(31000)]
public class IvoryAvatar : MonoBehaviour
{
    /// <summary>
    /// Divisor applied to the scout's world scale to get the rig's scale, and used again as the
    /// head height when only the Ivory head bone exists.
    /// </summary>
    private const float EscalaScout = 0.33078676f;

    /// <summary>
    /// Set when the component sits on a Character. In that case boneco stays null, so exactly one
    /// of the two is used as the source.
    /// </summary>
    private Character ch;
    /// <summary>
    /// Looked up only when there is no Character.
    /// </summary>
    private PlayerCustomizationDummy boneco;
    /// <summary>
    /// True only for a dummy that also carries a PetrifiedScout. It switches to stone materials, a
    /// neutral face and no status mirroring or physics.
    /// </summary>
    private bool estatua;
    private Renderer estatuaCorpo;
    private CustomizationRefs refs;

    /// <summary>
    /// Cached shader property IDs, so the per-frame checks do not hash strings.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    private static readonly int Ghost = Shader.PropertyToID("_VertexGhost");
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    private static readonly int StatusGlow = Shader.PropertyToID("_StatusGlow");
    private static readonly int StatusColor = Shader.PropertyToID("_StatusColor");
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");
    private static readonly int Tint = Shader.PropertyToID("_Tint");
    private static readonly int Petrify = Shader.PropertyToID("_Petrify");
    /// <summary>
    /// Target colour the tint is blended towards as the petrify weight goes from 0 to 1.
    /// </summary>
    private static readonly Color CorPedra = new Color(0.56f, 0.55f, 0.53f);

    // Corte de alfa das cartas do rosto.
    private const float CorteRosto = 0.45f;

    // Câmera dentro deste raio em torno da cabeça: olhos e boca somem.
    private const float RaioCabeca = 0.42f;
    /// <summary>
    /// Keyed by GameObject instance ID and shared by every instance. Quadro adds one per crash, and
    /// a build that gives up writes 99.
    /// </summary>
    internal static readonly Dictionary<int, int> Falhas = new Dictionary<int, int>();
    /// <summary>
    /// Written by Visual and read by AntesDaCamera. It is true only when the body is drawn for the
    /// local first-person view.
    /// </summary>
    private bool rostoPerto;
    private Transform cabecaScout, cabecaIvory;

    /// <summary>
    /// Root of the instantiated prefab. Every object in it, the shadow copies included, is
    /// destroyed with it in Desmontar.
    /// </summary>
    private GameObject raiz;
    /// <summary>
    /// Parallel to parIvory: the same index holds the scout bone and the rig bone that share a
    /// name.
    /// </summary>
    private Transform[] parScout;
    private Transform[] parIvory;
    private SkinnedMeshRenderer corpo, costas, olhos, boca;
    private Material mOlhos, mBoca, mCor;
    private bool temFantasma;
    /// <summary>
    /// Gates Quadro and AntesDaCamera. While it is false, LateUpdate only retries the build.
    /// </summary>
    private bool pronto;
    private Balanco balanco;
    /// <summary>
    /// Timestamps that throttle work: a build retry every 1 s, the backpack check every 0.25 s and
    /// the player colour every 1 s.
    /// </summary>
    private float tentarEm;
    private float mochilaEm;
    private float corEm;
    private int tentativas;
    /// <summary>
    /// Cached result of the backpack check. It hides the back mesh and its shadow when
    /// EsconderAljava is on.
    /// </summary>
    private bool mochila;
    private CartasJogo cartas;

    private readonly List<SkinnedMeshRenderer> sombras = new List<SkinnedMeshRenderer>();
    private readonly List<Renderer> escondidos = new List<Renderer>();
    private readonly List<Renderer> pedraJogo = new List<Renderer>();
    /// <summary>
    /// Every material made through Novo. Desmontar destroys them, so any clone made elsewhere would
    /// leak.
    /// </summary>
    private readonly List<Material> criados = new List<Material>();
    private readonly List<Material> fantasmas = new List<Material>();
    private readonly List<Material> espelhoStatus = new List<Material>();
    private readonly List<Material> espelhoOpacidade = new List<Material>();
    /// <summary>
    /// Tint each material had right after the build. The stone blend always starts from this value,
    /// so blends do not compound frame after frame.
    /// </summary>
    private readonly Dictionary<Material, Color> tintaBase = new Dictionary<Material, Color>();

    /// <summary>
    /// Start at -1 so the first value read, unless it is itself -1, counts as a change and gets
    /// written.
    /// </summary>
    private Color corAtual = new Color(-1, -1, -1);
    private float glowAtual = -1, opAtual = -1, pedraAtual = -1;
    private Color statusAtual = new Color(-1, -1, -1);

    // --- rosto
    private static readonly FieldInfo CampoEmote = typeof(CharacterAnimations)
        .GetField("emoting", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// proxPisca is when the next blink starts; fimPisca is when the current one ends.
    /// </summary>
    private float proxPisca, fimPisca;
    /// <summary>
    /// Key of the texture last applied. Null forces the next Proprias call to apply.
    /// </summary>
    private string olhoAtual = null, bocaAtual = null;

    /// <summary>
    /// First attempt only. Later attempts come from LateUpdate once tentarEm has passed.
    /// </summary>
    private void Start() => Tentar();

    /// <summary>
    /// Any exception from Montar counts as not ready yet. Desmontar clears the partial state before
    /// the next attempt, so each attempt starts empty.
    /// </summary>
    private void Tentar()
    {
        tentativas++;
        try { Montar(); pronto = true; }
        catch (Exception e)
        {
            Desmontar();
            // Depois de 10 tentativas desiste em vez de tentar todo segundo.
            if (tentativas >= 10)
            {
                Plugin.Log.LogError($"IvoryAvatar desistiu em {name}: {e}");
                // 99 marks a build that was abandoned, unlike the crash counts that Quadro adds.
                Falhas[gameObject.GetInstanceID()] = 99;
                enabled = false;
            }
            else tentarEm = Time.time + 1f;
        }
    }

    /// <summary>
    /// Must run in this order. Materiais swaps the prefab materials that Sombras then copies.
    /// Cartas must exist before ListaEscondidos, which leaves its renderers out. Copiar poses the
    /// rig before the first frame.
    /// </summary>
    private void Montar()
    {
        ch = GetComponent<Character>();
        boneco = ch == null ? GetComponent<PlayerCustomizationDummy>() : null;
        estatua = boneco != null && GetComponent<Peak.PetrifiedScout>() != null;
        refs = ch != null ? ch.refs?.customization?.refs : boneco?.refs;
        // Throwing here makes Tentar retry in a second, since the customization refs may appear
        // after Start.
        if (refs == null || refs.mainRenderer == null) throw new Exception("CustomizationRefs ainda nao existe");

        // Esqueleto do scout indexado pelo nome do osso.
        var ossosIvory = new Dictionary<string, Transform>();
        // Null bones are skipped, and the first bone with a given name wins.
        foreach (var t in refs.mainRenderer.bones)
            if (t != null && !ossosIvory.ContainsKey(t.name)) ossosIvory[t.name] = t;
        // Fewer than 100 distinct bone names is treated as a skeleton that is still loading, not
        // as a permanent error.
        if (ossosIvory.Count < 100) throw new Exception("esqueleto do scout incompleto: " + ossosIvory.Count);

        // Na estátua, a malha "Statue" serve de referência para o material de pedra.
        estatuaCorpo = null;
        // Searches inactive children too and stops at the first mesh named exactly Statue.
        if (estatua) foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (r.name == "Statue") { estatuaCorpo = r; break; }
        // The rig becomes a sibling of the refs object. If refs has no parent, it is placed under
        // refs itself.
        var pai = refs.transform.parent != null ? refs.transform.parent : refs.transform;
        raiz = Instantiate(Plugin.Prefab, pai, false);
        raiz.name = "IvoryPeak";
        raiz.transform.localPosition = Vector3.zero;
        raiz.transform.localRotation = Quaternion.identity;
        // Escala relativa ao pai, medida a partir da escala do scout.
        float escala = refs.transform.lossyScale.x / EscalaScout
                     / Mathf.Max(pai.lossyScale.x, 1e-6f);
        // Example: refs world scale 0.66157 (twice EscalaScout) under a parent of world scale 2
        // gives escala 2 / 2 = 1, so the rig ends up at world scale 2. The Max guards against
        // dividing by zero. When the parent is refs itself, a fixed factor is used.
        raiz.transform.localScale = Vector3.one * (pai == refs.transform ? 3.0230956f : escala);

        // Mesma camada do corpo do jogador em todo o rig da Ivory.
        int layer = refs.mainRenderer.gameObject.layer;
        // Rig transforms by name, first one wins. Balanco receives this map.
        var ossosRaiz = new Dictionary<string, Transform>();
        var pares = new List<Transform>();
        var pareados = new List<Transform>();
        // GetComponentsInChildren lists parents before children. Since Copiar sets world poses in
        // this order, placing a parent never moves a child that is already placed.
        foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
        {
            // Every transform in the rig takes the body's layer, so cameras and culling treat the
            // rig like the body.
            t.gameObject.layer = layer;
            if (!ossosRaiz.ContainsKey(t.name)) ossosRaiz[t.name] = t;
            if (ossosIvory.TryGetValue(t.name, out var origem)) { pares.Add(origem); pareados.Add(t); }
        }
        // Fewer than 100 matched names means the prefab and the skeleton do not fit, and the
        // attempt fails.
        if (pareados.Count < 100) throw new Exception("rig da Ivory nao casou com o scout: " + pareados.Count);
        parScout = pares.ToArray();
        parIvory = pareados.ToArray();
        // Either head may be missing. AntesDaCamera has fallbacks for that case.
        ossosIvory.TryGetValue("Head", out cabecaScout);
        ossosRaiz.TryGetValue("Head", out cabecaIvory);

        // Pelo nome, não pela ordem dos renderers
        foreach (var r in raiz.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Renderers are found by name, so their order in the prefab does not matter.
            if (r.name == "Ivory_Corpo") corpo = r;
            else if (r.name == "Ivory_Costas") costas = r;
            else if (r.name == "Ivory_Olhos") olhos = r;
            else if (r.name == "Ivory_Boca") boca = r;
        }
        // Only the body is required. The back, eyes and mouth are null-checked everywhere they are
        // used.
        if (corpo == null) throw new Exception("Ivory_Corpo ausente no prefab");

        // Only the body keeps bounds recomputed from the pose while offscreen.
        corpo.updateWhenOffscreen = true;

        // Costas, olhos e boca com bounds fixos, sem atualização fora da tela.
        foreach (var skin in new[] { costas, olhos, boca })
        {
            if (skin == null) continue;
            skin.updateWhenOffscreen = false;
            // A fixed cube of size 4 around the local origin, so these meshes are culled without
            // recomputing bounds.
            skin.localBounds = new Bounds(Vector3.zero, Vector3.one * 4f);
        }
        // Eyes and mouth never cast shadows.
        if (olhos) olhos.shadowCastingMode = ShadowCastingMode.Off;
        if (boca) boca.shadowCastingMode = ShadowCastingMode.Off;

        Materiais();
        Cartas();
        Sombras();
        ListaEscondidos();
        Copiar();

        // Estátua não recebe física.
        if (Plugin.Fisica.Value && Plugin.Dados != null && !estatua)
            balanco = new Balanco(Plugin.Dados, ossosRaiz);

        // The first blink comes 2 to 6 seconds after the build.
        proxPisca = Time.time + UnityEngine.Random.Range(2f, 6f);
        string onde = ch != null ? "personagem" : estatua ? "estatua" : "passaporte";
        Plugin.Log.LogInfo($"Ivory em {name} ({onde}, local={ch != null && ch.IsLocal}, zumbi={ch != null && ch.isZombie}, "
                         + $"ossos={pareados.Count}, escala={raiz.transform.lossyScale.x:0.###}, shader do jogo={temFantasma || estatua}, "
                         + $"rosto={(cartas != null ? "cartas do jogo" + (cartas.TemBoca ? " (olhos+boca)" : " (olhos)") : NomeShader(mOlhos))}, "
                         + $"balanco={(balanco != null ? balanco.Cadeias : 0)} cadeias)");
    }

    // Cartas do rosto pelo shader do jogo. Nunca aborta a Ivory: qualquer
    // problema desliga as cartas e fica com as proprias.
    private void Cartas()
    {
        // Reset first, so an early return leaves the face on the rig's own cards.
        cartas = null;
        // Runs only when ModoOlhos, trimmed and ignoring case, is "Game". Null reads as empty, and
        // statues never use it.
        if (estatua || !string.Equals((Plugin.ModoOlhos.Value ?? "").Trim(), "Game", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // A null result comes with a reason, which is logged before falling back.
            cartas = CartasJogo.Criar(refs, out var porque);
            if (cartas == null)
            {
                Plugin.Log.LogWarning($"rosto em {name}: {porque}; usando as cartas proprias");
                return;
            }
            cartas.Montar();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"rosto em {name}: cartas do jogo falharam ({e.Message}); usando as cartas proprias");
            // Tears down a partly built set of cards. Errors from that teardown are ignored so the
            // fallback still happens.
            try { cartas?.Desmontar(); } catch { }
            cartas = null;
        }
    }

    /// <summary>
    /// Gives "-" for a missing material or shader, for the log line.
    /// </summary>
    private static string NomeShader(Material m) =>
        m != null && m.shader != null ? m.shader.name : "-";

    /// <summary>
    /// Copies the source material and records the copy in criados, so Desmontar destroys it.
    /// </summary>
    private Material Novo(Material origem, string nome)
    {
        var m = new Material(origem) { name = nome };
        criados.Add(m);
        return m;
    }

    private static void Textura(Material m, Texture t)
    {
        // A null texture leaves the material as it is. Proprias relies on this to keep the current
        // face.
        if (t == null) return;
        // Scale and offset are reset so the atlas maps one to one, whatever the cloned material
        // had.
        if (m.HasProperty(MainTex)) { m.SetTexture(MainTex, t); m.SetTextureScale(MainTex, Vector2.one); m.SetTextureOffset(MainTex, Vector2.zero); }
        if (m.HasProperty(BaseMap)) m.SetTexture(BaseMap, t);
    }

    /// <summary>
    /// Sets the float only if the shader has the property, so a missing property is silently
    /// skipped.
    /// </summary>
    private static void F(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

    // Material da primeira roupa do jogo, ou null se não existir.
    private static Material RoupaDoJogo()
    {
        // Any exception while reading the customization data yields null, and the caller falls
        // back to the main renderer's second slot.
        try
        {
            var c = Customization.Instance;
            if (c != null && c.fits != null && c.fits.Length > 0 && c.fits[0] != null && c.fits[0].fitMaterial != null)
                return c.fits[0].fitMaterial;
        }
        catch { }
        return null;
    }

    // Clona os materiais do jogo para a Ivory com o atlas dela e troca os
    // materiais do prefab pelo prefixo do nome.
    private void Materiais()
    {
        // Without the atlas, gameShader is false and the prefab keeps clones of its own materials.
        Plugin.Tex.TryGetValue("ivory_atlas", out var atlas);
        var mats = refs.mainRenderer.sharedMaterials;
        var roupa = RoupaDoJogo() ?? (mats.Length > 1 ? mats[1] : null);
        Material pele = mats.Length > 0 ? mats[0] : null;
        Material mAtlas = null, mPele = null, mVidro = null;
        mCor = null;
        temFantasma = false;

        bool gameShader = Plugin.ShaderJogo.Value && roupa != null && roupa.HasProperty(MainTex)
            && atlas != null;
        // In a statue all four roles share one material. It clones the Statue mesh's stone
        // material, or else the outfit material with the atlas applied.
        if (gameShader && estatua)
        {
            // Estátua: cópia por instância do material da malha Statue.
            Material pedra = estatuaCorpo != null ? estatuaCorpo.sharedMaterial : null;
            mAtlas = pedra != null ? Novo(pedra, "IV_Pedra") : Novo(roupa, "IV_Atlas");
            if (pedra == null) Textura(mAtlas, atlas);
            mPele = mVidro = mCor = mAtlas;
        }
        else if (gameShader)
        {
            // The base atlas material clones the game outfit, with skin tone and status glow
            // turned off.
            var mat = Novo(roupa, "IV_Atlas");
            Textura(mat, atlas);
            F(mat, "_UseSkinTone", 0f);
            F(mat, "_StatusGlow", 0f);
            mAtlas = mat;
            mVidro = mat;
            // Both the PeleScout and the CorJogador clones need a skin material that has _MainTex.
            // Without one, both roles fall back to the atlas material.
            bool peleBase = pele != null && pele.HasProperty(MainTex);

            // PeleScout ligado: a base usa um clone do material da pele do scout.
            if (Plugin.PeleScout.Value && peleBase)
            {
                mPele = Novo(pele, "IV_AtlasPele");
                Textura(mPele, atlas);
                F(mPele, "_UseSkinTone", 0f);
                F(mPele, "_StatusGlow", 0f);
                if (mPele.HasProperty(Tint)) mPele.SetColor(Tint, Color.white);
            }
            else { mPele = mAtlas; }

            // CorJogador ligado: clone da pele com _UseSkinTone=1 para a cor do jogador.
            if (Plugin.CorJogador.Value && peleBase)
            {
                mCor = Novo(pele, "IV_AtlasCor");
                Textura(mCor, atlas);
                F(mCor, "_UseSkinTone", 1f);
                F(mCor, "_StatusGlow", 0f);
            }
            else { mCor = mAtlas; }
            // Only this path can set temFantasma. Visual then keeps the body drawn for the local
            // player and drives _VertexGhost.
            temFantasma = mat.HasProperty(Ghost);
        }

        // Reset so a failed lookup leaves them null. Rosto and Proprias check for that.
        mOlhos = mBoca = null;
        var renderers = raiz.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var rd in renderers)
        {
            var atuais = rd.sharedMaterials;
            // Each material slot is mapped by name prefix. The more specific prefixes are tested
            // first because "IC_Atlas" also matches the others. Example: "IC_AtlasPele_1" gets
            // mPele, not mAtlas. Without a game shader, the atlas slots fall through to a plain
            // clone, and null slots stay null.
            for (int i = 0; i < atuais.Length; i++)
            {
                string nome = atuais[i] != null ? atuais[i].name : "";
                if (nome.StartsWith("IC_Olhos") || nome.StartsWith("IC_Boca"))
                    atuais[i] = Carta(atuais[i], nome, gameShader ? (mPele ?? mAtlas) : null, roupa);
                else if (mAtlas != null && nome.StartsWith("IC_AtlasCor")) atuais[i] = mCor;
                else if (mAtlas != null && nome.StartsWith("IC_AtlasVidro")) atuais[i] = mVidro;
                else if (mAtlas != null && nome.StartsWith("IC_AtlasPele")) atuais[i] = mPele;
                else if (mAtlas != null && nome.StartsWith("IC_Atlas")) atuais[i] = mAtlas;
                else if (atuais[i] != null) atuais[i] = Novo(atuais[i], "IV_" + nome);
                // Records whatever Carta returned, which can be null.
                if (nome.StartsWith("IC_Olhos")) mOlhos = atuais[i];
                if (nome.StartsWith("IC_Boca")) mBoca = atuais[i];
            }
            // sharedMaterials returns a copy of the array, so the edited array has to be assigned
            // back.
            rd.sharedMaterials = atuais;
        }

        // Cleared before the statue return, so a statue ends up with empty mirror lists.
        fantasmas.Clear(); espelhoStatus.Clear(); espelhoOpacidade.Clear(); tintaBase.Clear();
        // Estátua: sem espelho de status, opacidade nem tinta.
        if (estatua) return;

        // Distinct makes a material shared by several roles appear once in each list.
        var todos = new[] { mAtlas, mPele, mCor, mVidro }
            .Where(x => x != null).Distinct().ToList();
        foreach (var m in todos)
        {
            if (m.HasProperty(Ghost)) fantasmas.Add(m);
            if (m.HasProperty(StatusGlow)) espelhoStatus.Add(m);
        }
        foreach (var m in todos.Concat(new[] { mOlhos, mBoca }).Where(x => x != null).Distinct())
        {
            if (m.HasProperty(Opacity)) espelhoOpacidade.Add(m);
            // The tint read here is the base that the stone effect blends from. The player-colour
            // clone stays out; without one, mCor is the atlas itself, which does turn to stone.
            if (m.HasProperty(Tint) && (m != mCor || m == mAtlas)) tintaBase[m] = m.GetColor(Tint);
        }
    }

    /// <summary>
    /// The card texture comes from the prefab material, from _MainTex or else _BaseMap. "facecard"
    /// clones the scout's mouth material. Any mode except "bundle" clones the skin material (the
    /// outfit for a statue) with an alpha cut. Everything else clones the prefab material. If the
    /// mouth material is missing in "facecard" mode, the else-if is skipped and the result falls to
    /// the plain clone.
    /// </summary>
    private Material Carta(Material reserva, string nome, Material pele, Material roupa)
    {
        Texture atlas = null;
        if (reserva != null) atlas = reserva.HasProperty(MainTex) ? reserva.GetTexture(MainTex) : null;
        if (atlas == null && reserva != null && reserva.HasProperty(BaseMap)) atlas = reserva.GetTexture(BaseMap);
        // The mode is compared trimmed and lower-case. Null reads as empty, which takes the
        // skin-clone branch.
        string modo = (Plugin.ShaderRosto.Value ?? "").Trim().ToLowerInvariant();

        // "facecard": clone do material da boca do scout com a carta como textura.
        if (modo == "facecard" && Plugin.ShaderJogo.Value && !estatua)
        {
            var face = refs.mouthRenderer != null ? refs.mouthRenderer.sharedMaterial : null;
            if (face != null && face.HasProperty(MainTex))
            {
                var m = Novo(face, "IV_" + nome);
                Textura(m, atlas);
                if (m.HasProperty("_Scale")) m.SetVector("_Scale", new Vector4(1f, 1f, 0f, 0f));
                F(m, "_BaseScale", 1f);
                F(m, "_IsEyes", 0f);
                m.DisableKeyword("_ISEYES_ON");
                F(m, "_UseTalkSprites", 0f);
                F(m, "_Spin", 0f);    F(m, "_Opacity", 1f);
                F(m, "_Desaturate", 0f); F(m, "_ShaderEyeTracking", 0f);
                return m;
            }
        }
        // Fora do modo "bundle": clone da pele (ou roupa na estátua) com recorte por alfa.
        else if (modo != "bundle" && ((estatua ? roupa : pele) is Material baseRosto))
        {
            var m = Novo(baseRosto, "IV_" + nome);
            Textura(m, atlas);
            F(m, "_UseTextureAlpha", 1f);
            F(m, "_AlphaClip", CorteRosto);
            F(m, "_UseSkinTone", 0f);
            F(m, "_StatusGlow", 0f);
            F(m, "_VertexGhost", 0f);
            if (m.HasProperty(Tint)) m.SetColor(Tint, Color.white);
            // Clears any layers in _Texture1 to _Texture4 and makes their colours transparent, so
            // only the card texture shows.
            for (int t = 1; t <= 4; t++)
            {
                string prop = "_Texture" + t, cor = "_Color" + t;
                if (m.HasProperty(prop) && m.GetTexture(prop) != null)
                {
                    m.SetTexture(prop, null);
                    if (m.HasProperty(cor)) m.SetColor(cor, new Color(1, 1, 1, 0));
                }
            }
            return m;
        }
        // With no prefab material and no branch taken, the slot stays empty.
        if (reserva == null) return null;
        return Novo(reserva, "IV_" + nome);
    }

    // Cópias de corpo e costas que só projetam sombra, com o material de
    // sombra do jogo; começam desligadas.
    private void Sombras()
    {
        // Shadow-only copies of the body and back. Every slot uses the game's shadow material, or,
        // when that is missing, the material already swapped into the same slot.
        var origem = refs.mainRendererShadow != null
            ? refs.mainRendererShadow.sharedMaterial
            : null;
        foreach (var origemR in new[] { corpo, costas })
        {
            if (origemR == null) continue;
            // Same parent, local pose, bones and root bone as the source, so the copy deforms with
            // the same pose. It is destroyed along with raiz.
            var go = new GameObject(origemR.name + "_Sombra") { layer = origemR.gameObject.layer };
            go.transform.SetParent(origemR.transform.parent, false);
            go.transform.localPosition = origemR.transform.localPosition;
            go.transform.localRotation = origemR.transform.localRotation;
            go.transform.localScale = origemR.transform.localScale;
            var sr = go.AddComponent<SkinnedMeshRenderer>();
            sr.sharedMesh = origemR.sharedMesh;
            sr.bones = origemR.bones;
            sr.rootBone = origemR.rootBone;
            var mats = new Material[origemR.sharedMaterials.Length];
            for (int i = 0; i < mats.Length; i++) mats[i] = origem ?? origemR.sharedMaterials[i];
            sr.sharedMaterials = mats;
            sr.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            sr.receiveShadows = false;
            sr.updateWhenOffscreen = origemR.updateWhenOffscreen;
            // The back has fixed bounds, so the copy takes the same box and is culled like the
            // original.
            if (!origemR.updateWhenOffscreen) sr.localBounds = origemR.localBounds;
            // Starts off. Visual turns it on only when the body is drawn for the local
            // first-person view.
            sr.enabled = false;
            sombras.Add(sr);
        }
    }

    // Tudo que o corpo do jogador desenha que não seja a Ivory.
    private void ListaEscondidos()
    {
        // Renderers in fora are never hidden: the skeleton, the chicken and the game face cards
        // that CartasJogo draws.
        var fora = new HashSet<Renderer>();
        if (refs.skeletonRenderer) fora.Add(refs.skeletonRenderer);
        if (refs.chickenRenderer) fora.Add(refs.chickenRenderer);
        if (cartas != null) foreach (var r in cartas.Renderers) fora.Add(r);
        var todos = new List<Renderer>();
        void Add(Renderer r)
        {
            // Skips nulls, excluded renderers and duplicates, since several ref lists overlap.
            if (r == null || fora.Contains(r) || todos.Contains(r)) return;
            todos.Add(r);
        }
        void AddAll(IEnumerable<Renderer> rs) { if (rs != null) foreach (var r in rs) Add(r); }

        AddAll(refs.AllRenderers);
        AddAll(refs.PlayerRenderers);
        AddAll(refs.EyeRenderers);
        AddAll(refs.playerHats);
        Add(refs.mainRenderer); Add(refs.mainRendererShadow); Add(refs.mouthRenderer);
        Add(refs.accessoryRenderer); Add(refs.shorts); Add(refs.skirt);
        Add(refs.shortsShadow); Add(refs.skirtShadow); Add(refs.headShadow);
        Add(refs.sashRenderer); Add(refs.medalRenderer);
        if (refs.thirdEye) AddAll(refs.thirdEye.GetComponentsInChildren<Renderer>(true));
        if (refs.hatShadowMeshFilter) Add(refs.hatShadowMeshFilter.GetComponent<Renderer>());
        if (refs.hatTransform) AddAll(refs.hatTransform.GetComponentsInChildren<Renderer>(true));
        // Renderers de pedra do jogo: escondidos e lidos para o efeito de petrificação.
        pedraJogo.Clear();
        // Stone renderers are hidden, but they are also read by Espelhar for the petrify weight.
        if (refs.stoneRenderers != null) foreach (var r in refs.stoneRenderers)
            if (r) { Add(r); pedraJogo.Add(r); }
        if (estatua) foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (r.name.StartsWith("Statue")) Add(r);

        // hideTheBody exists only on a Character. A dummy has nothing more to add.
        var hide = ch != null ? ch.refs.hideTheBody : null;
        if (hide != null)
        {
            if (hide.headRend) Add(hide.headRend);
            if (hide.shadowCaster) AddAll(hide.shadowCaster.GetComponentsInChildren<Renderer>(true));
            if (hide.shadowCasterHat) AddAll(hide.shadowCasterHat.GetComponentsInChildren<Renderer>(true));
            if (hide.face) AddAll(hide.face.GetComponentsInChildren<Renderer>(true));
        }

        // Appended, not replaced. Desmontar clears the list before any rebuild.
        escondidos.AddRange(todos);
    }

    // Com os laços rodando, eles chamam Quadro; senão o próprio LateUpdate chama.
    private void OnEnable() { if (!Laco.Ativos.Contains(this)) Laco.Ativos.Add(this); }
    private void OnDisable() => Laco.Ativos.Remove(this);
    private void LateUpdate()
    {
        // While not ready, retries once tentarEm has passed. A component that gave up has enabled
        // false and stops here.
        if (!pronto) { if (Time.time >= tentarEm && enabled) Tentar(); return; }
        // When the Laco loop is running it calls Quadro itself, so this path does not also run it.
        if (!Laco.Rodando) Quadro();
    }

    /// <summary>
    /// Pose first, then physics on top of the copied pose, then visibility and materials, then
    /// hiding the game renderers. Any exception counts a failure in Falhas and destroys the
    /// component. OnDestroy then runs Desmontar, so the game body becomes visible again.
    /// </summary>
    internal void Quadro()
    {
        if (!pronto || !isActiveAndEnabled || (ch == null && boneco == null) || raiz == null) return;
        try
        {
            Copiar();
            if (balanco != null && Plugin.Fisica.Value) balanco.Passo(Time.deltaTime);
            Visual();
            // Não há SetActive, nem renderer.enabled do jogo aqui: só forceRenderingOff.
            foreach (var r in escondidos)
                if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true;
        }
        catch (Exception e)
        {
            int id = gameObject.GetInstanceID();
            Falhas.TryGetValue(id, out int anteriores); Falhas[id] = anteriores + 1;
            Plugin.Log.LogError($"IvoryAvatar.Quadro ({anteriores + 1}a falha em {name}): {e}");
            pronto = false;
            enabled = false;
            Destroy(this);
        }
    }

    // Copia posição e rotação de cada osso do scout para o osso da Ivory.
    private void Copiar()
    {
        // Pose is copied in world space, so the rig matches even where its local hierarchy
        // differs. Scout bones destroyed in the meantime are skipped.
        for (int a = 0; a < parIvory.Length; a++)
        {
            var origem = parScout[a];
            if (origem == null) continue;
            parIvory[a].SetPositionAndRotation(origem.position, origem.rotation);
        }
    }

    /// <summary>
    /// Decides each frame which rig meshes draw, and mirrors the game state onto the materials.
    /// </summary>
    private void Visual()
    {
        var d = ch != null ? ch.data : null;
        // A statue follows its Statue mesh. Otherwise the body shows only while the main renderer
        // is drawn and the skeleton is not active.
        bool corpoVisivel = estatua
            ? estatuaCorpo != null && estatuaCorpo.gameObject.activeInHierarchy
            : refs.mainRenderer.enabled && refs.mainRenderer.gameObject.activeInHierarchy
              && !(refs.skeletonRenderer != null && refs.skeletonRenderer.gameObject.activeInHierarchy);

        // Stays true for dummies. For a Character it is false only for the local, living,
        // conscious, non-dummy player, or for a remote player the local player is carrying.
        bool escondido = true;
        if (ch != null && d != null)
        {
            var hide = ch.refs.hideTheBody;
            escondido = !ch.IsLocal || d.fullyPassedOut || d.dead
                || (hide != null && hide.isDummy);
            if (!ch.IsLocal && d.carrier != null && d.carrier.IsLocal)
                escondido = false;
        }
        // Backpack type is sampled every 0.25 s. An exception leaves mochila false for that
        // interval.
        if (ch != null && Time.time >= mochilaEm)
        {
            mochilaEm = Time.time + .25f;
            mochila = false;
            try
            {
                var pl = ch.player;
                if (pl != null && pl.backpackSlot != null)
                {
                    var tipo = pl.backpackSlot.backpackType;
                    mochila = tipo == BackpackSlot.BackpackType.Backpack
                        || tipo == BackpackSlot.BackpackType.MountainProvisions
                        || tipo == BackpackSlot.BackpackType.RoundHangThing;
                }
            }
            catch { }
        }
        // Cor do jogador no material de cor, no máximo uma vez por segundo.
        if (!estatua && mCor != null && Plugin.CorJogador.Value && Time.time >= corEm)
        {
            // Player colour is read at most once per second and written only when it changed.
            // Exceptions are ignored until the next second.
            corEm = Time.time + 1f;
            try
            {
                var cor = CorDoJogador();
                if (cor != corAtual) { corAtual = cor; if (mCor.HasProperty(SkinColor)) mCor.SetColor(SkinColor, cor); }
            }
            catch { }
        }

        // Espelha status, opacidade e pedra do renderer do jogo; a estátua fica de fora.
        if (!estatua) Espelhar();

        // The ghost value is 1 only for the local first-person view. This is the one case where
        // the body draws with escondido false, and only with the ghost shader.
        float ghost = escondido ? 0f : 1f;
        foreach (var m in fantasmas) m.SetFloat(Ghost, ghost);

        // Without the ghost property, the local player's own body is not drawn at all. The shadow
        // copies below still cast its shadow.
        corpo.enabled = corpoVisivel && (escondido || temFantasma);
        if (costas) costas.enabled = corpoVisivel && (escondido || temFantasma)
            && (!mochila || !Plugin.EsconderAljava.Value);
        // Lets AntesDaCamera hide the face only in the local first-person view.
        rostoPerto = !escondido;
        // The rig's own eyes draw only without game cards. The own mouth also draws when the cards
        // have no mouth.
        if (olhos) olhos.enabled = corpoVisivel && cartas == null;
        if (boca) boca.enabled = corpoVisivel && (cartas == null || !cartas.TemBoca);
        foreach (var s in sombras)
            s.enabled = corpoVisivel && !escondido
                && (s.name != "Ivory_Costas_Sombra" || !mochila || !Plugin.EsconderAljava.Value);
        if (corpoVisivel) Rosto(d);
    }

    // Copia para os materiais da Ivory o brilho de status, a opacidade e o
    // grau de petrificação dos renderers do jogo, só quando mudam.
    private void Espelhar()
    {
        // Reads glow and colour from the first player renderer whose material has _StatusGlow, or
        // else from the main renderer. Values are pushed to the clones only when they change.
        Material fonte = null;
        if (refs.PlayerRenderers != null)
            foreach (var r in refs.PlayerRenderers)
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.HasProperty(StatusGlow)) { fonte = r.sharedMaterial; break; }
        if (fonte == null) fonte = refs.mainRenderer.sharedMaterial;
        if (fonte != null && espelhoStatus.Count > 0 && fonte.HasProperty(StatusGlow))
        {
            float g = fonte.GetFloat(StatusGlow);
            Color cor = fonte.HasProperty(StatusColor) ? fonte.GetColor(StatusColor) : Color.white;
            if (g != glowAtual || cor != statusAtual)
            {
                glowAtual = g; statusAtual = cor;
                foreach (var m in espelhoStatus)
                {
                    m.SetFloat(StatusGlow, g);
                    if (m.HasProperty(StatusColor)) m.SetColor(StatusColor, cor);
                }
            }
        }
        var op = refs.mainRenderer.sharedMaterial;
        // With no _Opacity on the source, the rig is held at 1.
        float opacidade = op != null && op.HasProperty(Opacity) ? op.GetFloat(Opacity) : 1f;
        if (opacidade != opAtual)
        {
            opAtual = opacidade;
            foreach (var m in espelhoOpacidade) m.SetFloat(Opacity, opacidade);
        }

        // Pedra: o maior _Petrify entre os renderers de pedra ativos tinge a Ivory.
        float peso = 0f;
        // Example: two active stone renderers with _Petrify 0.3 and 1.4 clamp to 0.3 and 1, so
        // peso is 1. A material without the property counts as 1. With none active, peso is 0 and
        // the base tints return.
        for (int i = 0; i < pedraJogo.Count; i++)
        {
            var jogo = pedraJogo[i];
            if (jogo == null || !jogo.gameObject.activeInHierarchy) continue;
            var mj = jogo.sharedMaterial;
            peso = Mathf.Max(peso, mj != null && mj.HasProperty(Petrify)
                ? Mathf.Clamp01(mj.GetFloat(Petrify)) : 1f);
        }
        if (peso != pedraAtual)
        {
            pedraAtual = peso;
            foreach (var kv in tintaBase)
                kv.Key.SetColor(Tint, Color.Lerp(kv.Value, CorPedra, peso));
        }
    }

    // Cor do personagem; fora dele, a cor da pele salva do jogador local.
    private Color CorDoJogador() => ch != null
        ? ch.refs.customization.PlayerColor
        : Customization.Instance.skins[CharacterCustomization.GetSkinIndex(
              GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer))].color;

    // Chamado antes da câmera renderizar: esconde olhos e boca quando ela
    // está dentro da cabeça.
    internal void AntesDaCamera(Camera cam)
    {
        // The target is one unit up in the scout head's space. Without that head it is the Ivory
        // head raised by the scaled scout height, then the eyes, then the root.
        if (!pronto || raiz == null) return;
        bool perto = false;
        if (rostoPerto && cam != null)
        {
            Vector3 alvo;
            if (cabecaScout != null) alvo = cabecaScout.TransformPoint(Vector3.up);
            else if (cabecaIvory != null) alvo = cabecaIvory.position + cabecaIvory.up * (EscalaScout * raiz.transform.lossyScale.x);
            else alvo = olhos != null ? olhos.transform.position : raiz.transform.position;
            // The radius scales with the rig. At world scale 1 the face hides when the squared
            // distance is below 0.42 × 0.42 = 0.1764.
            float raio = RaioCabeca * raiz.transform.lossyScale.x;
            perto = (cam.transform.position - alvo).sqrMagnitude < raio * raio;
        }

        // Written on every call, so the face draws again once the camera leaves the head.
        if (olhos) olhos.forceRenderingOff = perto;
        if (boca) boca.forceRenderingOff = perto;
    }

    // --- Rosto -------------------------------------------------------------

    private void Rosto(CharacterData d)
    {
        // Estátua: rosto neutro, com a variante de pedra se existir.
        if (estatua)
        {
            // Uses the stone variants only when those textures were loaded.
            Proprias(Plugin.Tex.ContainsKey("olhos_neutro_pedra") ? "olhos_neutro_pedra" : "olhos_neutro",
                     Plugin.Tex.ContainsKey("boca_neutra_pedra") ? "boca_neutra_pedra" : "boca_neutra");
            return;
        }
        // Each state below overrides only what it sets. The rest keeps the neutral defaults.
        string olho = "neutro", bo = "neutra";
        bool falando = false;
        // Prioridade: morta, desmaiada, queda, emote, escalada cansada; depois piscar e fala.
        if (Plugin.Rosto.Value)
        {
            if (d != null && d.dead) olho = "morta";
            else if (d != null && (d.passedOut || d.fullyPassedOut)) { olho = "tonta"; bo = "o"; }
            else
            {
                // Emote: lido do campo privado 'emoting' das animações.
                bool emoting = false;
                var anim = ch != null ? ch.refs.animations : null;
                if (anim != null && CampoEmote != null)
                    try { emoting = (bool)CampoEmote.GetValue(anim); } catch { }

                // A fall longer than 0.6 s outranks an emote, and an emote outranks tired climbing
                // below 0.15 total stamina.
                if (d != null && d.fallSeconds > 0.6f) { olho = "surpresa"; bo = "o"; }
                else if (emoting) { olho = "feliz"; bo = "sorriso"; }
                // Escalando com stamina quase acabando
                else if (d != null && ch != null && (d.isClimbing || d.isRopeClimbing)
                         && ch.GetTotalStamina() < 0.15f) { olho = "mirar"; }

                // Piscar aleatorio, curto, fora do emote
                float t = Time.time;
                // A blink lasts 0.12 s: half closed for the first 0.03 s, closed for 0.06 s, half
                // closed for the last 0.03 s, then another in 4 to 8 s. It overrides every eye
                // except "feliz".
                if (Plugin.Piscar.Value && olho != "feliz")
                {
                    if (t >= proxPisca) { fimPisca = t + 0.12f; proxPisca = t + UnityEngine.Random.Range(4f, 8f); }
                    if (t < fimPisca) olho = (fimPisca - t) > 0.09f || (fimPisca - t) < 0.03f ? "meio" : "fechado";
                }

                var fala = ch != null ? ch.refs.animatedMouth : null;
                if (fala != null && fala.isSpeaking)
                {
                    falando = true;
                    // The open mouth needs amplitudeIndex at least max(2, count - 1). With 5
                    // textures that is 4; with 3 or none it is 2.
                    int sons = fala.mouthTextures != null ? fala.mouthTextures.Length : 3;
                    bo = fala.amplitudeIndex >= Mathf.Max(2, sons - 1) ? "o" : "falando";
                }
            }
        }
        // Com as cartas do jogo: máscaras por humor; sem elas, as texturas proprias.
        if (cartas != null)
        {
            // Dead and dazed eyes have no masks of their own and use the neutral one. While
            // talking, the card mouth stays neutral.
            string humor = olho == "morta" || olho == "tonta" ? "neutro" : olho;
            string humorBoca = falando ? "neutra" : bo;
            // A mask that is not found arrives as null in Aplicar.
            Plugin.Mascaras.TryGetValue($"olho_{humor}", out var cartaOlho);
            Plugin.Mascaras.TryGetValue($"boca_{humorBoca}", out var cartaBoca);
            cartas.Aplicar(cartaOlho, cartaBoca);
            // Cards without a mouth still get the rig's own mouth texture. A null eye key skips
            // the eyes.
            if (!cartas.TemBoca) Proprias(null, "boca_" + bo);
        }
        else Proprias("olhos_" + olho, "boca_" + bo);
    }

    // Se uma textura não existe ela não substitui a atual.
    private void Proprias(string olho, string bo)
    {
        // The key is remembered only when a texture was applied, so a missing texture is looked up
        // again on every call.
        if (olho != null && olho != olhoAtual && mOlhos != null && Plugin.Tex.TryGetValue(olho, out var tOlho))
        { Textura(mOlhos, tOlho); olhoAtual = olho; }
        if (bo != null && bo != bocaAtual && mBoca != null && Plugin.Tex.TryGetValue(bo, out var tBoca))
        { Textura(mBoca, tBoca); bocaAtual = bo; }
    }

    /// <summary>
    /// Also runs after Quadro destroys the component, which restores the game renderers.
    /// </summary>
    private void OnDestroy() => Desmontar();

    /// <summary>
    /// Every step checks for null or clears a list, so calling it again after a teardown changes
    /// nothing more.
    /// </summary>
    private void Desmontar()
    {
        if (cartas != null) { try { cartas.Desmontar(); } catch (Exception e) { Plugin.Log.LogWarning($"rosto ao desligar: {e.Message}"); } cartas = null; }
        // Returns every hidden game renderer to normal drawing before the list is dropped.
        foreach (var r in escondidos) if (r != null) r.forceRenderingOff = false;
        escondidos.Clear(); pedraJogo.Clear();
        if (raiz != null) Destroy(raiz);
        raiz = null;
        foreach (var m in criados) if (m != null) Destroy(m);
        criados.Clear(); fantasmas.Clear(); sombras.Clear(); espelhoStatus.Clear(); espelhoOpacidade.Clear(); tintaBase.Clear();
        corpo = costas = olhos = boca = null;
        mOlhos = mBoca = mCor = null; balanco = null; pronto = false; olhoAtual = bocaAtual = null;
        // Resets the sentinels so the next build writes status, opacity and tint again.
        glowAtual = opAtual = pedraAtual = -1f;
    }
}
