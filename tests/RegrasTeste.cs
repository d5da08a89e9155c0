/*
 * Checks the rules the jobs rely on. These cover Balanco chain physics on a hand-built bone set,
 * Gerente's choice of who gets an IvoryAvatar and its property sync, the toggle key and Laco's
 * player-loop entry. They also cover the passport button fallback, the game's face cards and the
 * expression priority. Each test advances frames with Rodar or Passagem and asserts on components,
 * textures, log text or custom properties.
 */
using System.Collections.Generic;
using System.Linq;
using IvoryPeak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using UnityEngine.UI;
using Xunit;

// As regras em que os trabalhos se apoiam.
public class BalancoTeste : Base
{
    // Cabeca com uma cadeia de tres ossos pendurada e, se pedida, uma capsula que a cadeia cruza
    static (Balanco, Transform cabeca, Transform[] cadeia) Montar(float limite, bool colide, float raio = 0f)
    {
        // C1 sits at the head origin and C2 and C3 hang 0.1 below their parents, so at rest the
        // chain lies at y 0, -0.1 and -0.2 straight under the head.
        var ossos = new Dictionary<string, Transform> { ["Head"] = new GameObject("Head").transform };
        var pai = ossos["Head"];
        foreach (var n in new[] { "C1", "C2", "C3" })
        {
            var o = new GameObject(n).transform;
            o.SetParent(pai, false);
            o.localPosition = n == "C1" ? Vector3.zero : new Vector3(0f, -0.1f, 0f);
            ossos[n] = pai = o;
        }
        // K1 and K2 span the z axis at x 0.02, y -0.2, so the capsule axis passes 0.02 from C3's
        // rest point; with radius 0.06 that point starts inside it.
        foreach (var (n, z) in new[] { ("K1", -1f), ("K2", 1f) })
        {
            ossos[n] = new GameObject(n).transform;
            ossos[n].SetParent(ossos["Head"], false);
            ossos[n].localPosition = new Vector3(0.02f, -0.2f, z);
        }
        var d = new DadosFisica
        {
            capsulas = new[] { new DadosFisica.Capsula { a = "K1", b = "K2", raio = raio } },
            cadeias = new[] { new DadosFisica.Cadeia { pai = "Head", ossos = new[] { "C1", "C2", "C3" }, limite = limite, colide = colide } },
        };
        return (new Balanco(d, ossos), ossos["Head"], new[] { ossos["C1"], ossos["C2"], ossos["C3"] });
    }

    [Fact]
    public void O_limite_de_angulo_segura_o_segmento()
    {
        // The first step sets the starting pose and the second sees the head jump 1 unit sideways.
        // With a limit of 180 that swings C1 to C2 past 20 degrees, but with a limit of 10 only to
        // about 10.
        float Desvio(float limite)
        {
            var (b, cabeca, c) = Montar(limite, false);
            b.Passo(1f / 60f);
            cabeca.position = new Vector3(1f, 0f, 0f);
            b.Passo(1f / 60f);
            return Vector3.Angle(c[1].position - c[0].position, Vector3.down);
        }
        Assert.True(Desvio(10f) <= 10.5f);
        Assert.True(Desvio(180f) > 20f);
    }

    [Fact]
    public void A_capsula_empurra_o_no_que_colide()
    {
        float Eixo(bool colide)
        {
            var (b, _, c) = Montar(180f, colide, 0.06f);
            b.Passo(1f / 60f);
            var p = c[2].position;
            // Distance of C3 from the capsule axis in the xy plane: about 0.02 at rest without
            // collision, and beyond 0.045, toward the 0.06 radius, when the chain collides.
            return new Vector3(p.x - 0.02f, p.y + 0.2f, 0f).magnitude;
        }
        Assert.True(Eixo(false) < 0.03f);
        Assert.True(Eixo(true) > 0.045f);
    }

    [Fact]
    public void Um_salto_do_pai_volta_a_cadeia_ao_repouso()
    {
        // A 1.5 unit move still leaves the tip displaced in head space, while a 3 unit move
        // returns it to rest within 1e-4, so the jump that resets the chain lies between them.
        float Desvio(float salto)
        {
            var (b, cabeca, c) = Montar(180f, false);
            b.Passo(1f / 60f);
            var repouso = cabeca.InverseTransformPoint(c[2].position);
            cabeca.position = new Vector3(salto, 0f, 0f);
            b.Passo(1f / 60f);
            return (cabeca.InverseTransformPoint(c[2].position) - repouso).magnitude;
        }
        Assert.True(Desvio(1.5f) > 0.01f);
        Assert.True(Desvio(3f) < 1e-4f);
    }
}

public class GerenteTeste : Base
{
    /// <summary>
    /// Scout with no Photon player of its own; overridePhotonPlayer makes dono its owner.
    /// </summary>
    static Character Zumbi(string nome, Player dono)
    {
        var z = Cena.Scout(nome, null);
        z.isZombie = true;
        z.refs.customization.overridePhotonPlayer = dono;
        return z;
    }

    /// <summary>
    /// Bot and scoutmaster are refused even though they are local. Ana's property is the string
    /// "true", so only a bool true counts, and her scout and zombie stay plain. Turning Ativo off
    /// removes only the local zombie's avatar, since bia's follows her property.
    /// </summary>
    [Fact]
    public void Quer_recusa_bot_scoutmaster_e_propriedade_que_nao_e_bool_e_o_zumbi_segue_o_dono()
    {
        var bot = Cena.Scout("bot", PhotonNetwork.LocalPlayer);
        bot.isBot = true;
        var chefe = Cena.Scout("chefe", PhotonNetwork.LocalPlayer);
        chefe.data.isScoutmaster = true;
        var ana = new Player(false);
        ana.CustomProperties[Gerente.Chave] = "true";
        var bia = new Player(false);
        bia.CustomProperties[Gerente.Chave] = true;
        var texto = Cena.Scout("ana", ana);
        var (meu, deBia, deAna) = (Zumbi("z1", PhotonNetwork.LocalPlayer), Zumbi("z2", bia), Zumbi("z3", ana));
        Rodar(2);
        Assert.Null(Ivory(bot));
        Assert.Null(Ivory(chefe));
        Assert.Null(Ivory(texto));
        Assert.NotNull(Ivory(meu));
        Assert.NotNull(Ivory(deBia));
        Assert.Null(Ivory(deAna));
        Plugin.Ativo.Value = false;
        Passagem();
        Assert.Null(Ivory(meu));
        Assert.NotNull(Ivory(deBia));
    }

    [Fact]
    public void Sincronizar_envia_de_novo_numa_sala_nova_e_nao_a_cada_passagem()
    {
        Rodar();
        var props = PhotonNetwork.LocalPlayer.CustomProperties;
        // The first frame published true; overwritten with false, it stays false through a pass
        // until a new CurrentRoom makes the next pass publish again.
        props[Gerente.Chave] = false;
        Passagem();
        Assert.Equal(false, props[Gerente.Chave]);
        PhotonNetwork.CurrentRoom = new Room();
        Passagem();
        Assert.Equal(true, props[Gerente.Chave]);
    }

    [Fact]
    public void Uma_ToggleKey_invalida_avisa_uma_vez()
    {
        // With an unparseable key F8 does nothing, so there is no fallback to the default, and
        // five frames log the warning once; the lowercase f9 is then accepted.
        Plugin.Tecla.Value = "Banana";
        Keyboard.current.Apertar(Key.F8);
        Rodar(5);
        Assert.Equal(1, Vezes("ToggleKey invalida: Banana"));
        Assert.True(Plugin.Ativo.Value);
        Plugin.Tecla.Value = "f9";
        Keyboard.current.Apertar(Key.F9);
        Rodar();
        Assert.False(Plugin.Ativo.Value);
    }

    [Fact]
    public void O_laco_fica_uma_vez_no_PostLateUpdate_e_volta_quando_o_PlayerLoop_e_trocado()
    {
        int Entradas() => PlayerLoop.GetCurrentPlayerLoop().subSystemList
            .Single(s => s.type == typeof(UnityEngine.PlayerLoop.PostLateUpdate)).subSystemList.Count(s => s.type == typeof(Laco));
        Laco.Instalar();
        Assert.Equal(1, Entradas());
        Rodar(2);
        // Outro mod trocou o PlayerLoop: o LateUpdate segue a pose ate o Gerente instalar de novo
        PlayerLoop.SetPlayerLoop(PlayerLoop.Padrao());
        // Matching the moved game bone within 1e-4 shows the pose is still followed while Laco is
        // out of the loop.
        var mao = Refs(eu).mainRenderer.bones.First(b => b.name == "Hand_L");
        mao.localPosition += new Vector3(0.5f, 0f, 0f);
        Rodar(3);
        Assert.True((Osso(eu, "Hand_L").position - mao.position).magnitude < 1e-4f);
        Passagem();
        Assert.Equal(1, Entradas());
        Assert.True(Laco.Rodando);
    }
}

public class BotaoIvoryTeste : Base
{
    [Fact]
    public void Nao_tenta_de_novo_no_gerenciador_onde_falhou()
    {
        var pm = PassportManager.instance;
        var nome = pm.nameText;
        // A null nameText makes the clone fail; restoring it shows the same manager is not tried
        // again, and the IMGUI button is drawn instead.
        pm.nameText = null;
        pm.isOpen = true;
        Rodar(3);
        pm.nameText = nome;
        Rodar(3);
        Assert.Equal(1, Vezes("usando o botao simples"));
        Assert.DoesNotContain(pm.GetComponentsInChildren<Button>(), b => b.name == "UI_IvoryToggle");
        Assert.Contains(GUI.desenhados, d => d.texto == "IVORY: ON");
    }

    [Fact]
    public void O_titulo_segue_a_lingua_do_jogo()
    {
        // The title must read the German word and carry no LocalizedText component, so its text is
        // set directly.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
        PassportManager.instance.isOpen = true;
        Rodar();
        var titulo = PassportManager.instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(t => t.name == "Title" && t.transform.parent.name == "IvoryLabel");
        Assert.Equal("Charakter", titulo.text);
        Assert.Empty(titulo.transform.parent.GetComponentsInChildren<LocalizedText>(true));
    }
}

public class CartasJogoTeste : Base
{
    /// <summary>
    /// Runs after Base's constructor, so every test here uses the game's eye cards.
    /// </summary>
    public CartasJogoTeste() => Plugin.ModoOlhos.Value = "Game";

    [Fact]
    public void Recusa_sem_dois_olhos_e_sem_mascaras()
    {
        // Keeps one eye plus thirdEye, so one eye card is counted and the Ivory eyes keep drawing.
        Refs(eu).EyeRenderers = new[] { Refs(eu).EyeRenderers[0], Refs(eu).thirdEye };
        Rodar();
        Assert.Contains("rosto em me: cartas de olho do scout: 1", log.ToString());
        Assert.True(Desenha(Parte(eu, "Ivory_Olhos")));
        // With the masks cleared, toggling off and on rebuilds the face, which logs the missing
        // masks and again falls back to Ivory_Olhos.
        Plugin.Mascaras.Clear();
        Plugin.Ativo.Value = false;
        Passagem();
        Plugin.Ativo.Value = true;
        Passagem();
        Assert.Contains("rosto em me: mascaras do rosto nao carregaram", log.ToString());
        Assert.True(Desenha(Parte(eu, "Ivory_Olhos")));
    }

    [Fact]
    public void Deixa_em_paz_uma_textura_desconhecida()
    {
        // An unrecognised eye texture is left as it is while the other eye gets the neutral mask;
        // turning off restores only the one replaced.
        Refs(eu).EyeRenderers[0].material.SetTexture("_MainTex", new Texture2D(1, 1) { name = "estranha" });
        Rodar();
        Assert.Equal("estranha", Tex(Refs(eu).EyeRenderers[0]));
        Assert.Equal("mascara_olho_neutro", Tex(Refs(eu).EyeRenderers[1]));
        Plugin.Ativo.Value = false;
        Passagem();
        Assert.Equal("estranha", Tex(Refs(eu).EyeRenderers[0]));
        Assert.Equal("eye_a", Tex(Refs(eu).EyeRenderers[1]));
    }
}

public class RostoTeste : Base
{
    string Olhos() => Tex(Parte(eu, "Ivory_Olhos"));
    string Boca() => Tex(Parte(eu, "Ivory_Boca"));

    [Fact]
    public void A_prioridade_e_morta_desmaiada_queda_emote_e_escalada_cansada()
    {
        // Blink is off so no blink frame replaces the expected eyes.
        Plugin.Piscar.Value = false;
        var d = eu.data;
        (d.dead, d.passedOut, d.fallSeconds, eu.refs.animations.emoting, d.isClimbing, eu.estamina) = (true, true, 1f, true, true, 0.1f);
        // Cada passo tira o estado mais forte; 0.5 s de queda fica abaixo do limiar
        var passos = new (System.Action tirar, string olhos, string boca)[]
        {
            (() => d.dead = false, "olhos_morta", "boca_neutra"),
            (() => d.passedOut = false, "olhos_tonta", "boca_o"),
            (() => d.fallSeconds = 0.5f, "olhos_surpresa", "boca_o"),
            (() => eu.refs.animations.emoting = false, "olhos_feliz", "boca_sorriso"),
            (() => eu.estamina = 0.5f, "olhos_mirar", "boca_neutra"),
        };
        // Each pass asserts first and then removes a state. A 1 s fall gives surprise and 0.5 s
        // does not, and climbing shows the tired face at stamina 0.1 but neutral at 0.5.
        foreach (var (tirar, olhos, boca) in passos)
        {
            Rodar();
            Assert.Equal((olhos, boca), (Olhos(), Boca()));
            tirar();
        }
        Rodar();
        Assert.Equal("olhos_neutro", Olhos());
    }

    [Fact]
    public void Pisca_com_meio_e_fechado()
    {
        var vistos = new HashSet<string>();
        // 540 frames, about nine seconds if 31 frames are two half-second passes, must show both
        // blink textures.
        for (int i = 0; i < 60 * 9; i++) { Rodar(); vistos.Add(Olhos()); }
        Assert.Contains("olhos_meio", vistos);
        Assert.Contains("olhos_fechado", vistos);
    }

    [Fact]
    public void Falando_abre_a_boca_a_partir_do_limiar()
    {
        // The first frame builds the avatar; amplitude index 1 already opens the speaking mouth
        // and 2 gives the round one.
        Rodar();
        var fala = eu.refs.animatedMouth;
        fala.isSpeaking = true;
        fala.amplitudeIndex = 1;
        Rodar();
        Assert.Equal("boca_falando", Boca());
        fala.amplitudeIndex = 2;
        Rodar();
        Assert.Equal("boca_o", Boca());
    }
}
