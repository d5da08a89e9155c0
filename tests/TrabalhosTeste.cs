/*
 * Runs one short test per job of the mod as the host loads it. These cover the default config, art
 * loading and the Gerente, and the local rig following the pose and hiding the game body. They
 * also cover the ghost camera, the toggle key, the cloned passport button and its IMGUI fallback,
 * and Photon sync. The rest check the passport dummy and statue, the face, hair physics, material
 * values and the full restore on disable.
 */
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using IvoryPeak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// Um teste curto por trabalho do mod, como o host o carrega.
public class TrabalhosTeste : Base
{
    static string Cfg => Path.Combine(Paths.ConfigPath, "ivorypeak.cfg");

    [Fact]
    public void Inicio_liga_as_configuracoes_carrega_a_arte_e_roda_o_gerente()
    {
        // The Plugin created in Base already wrote the config with these defaults.
        var cfg = File.ReadAllText(Cfg);
        foreach (var k in new[] { "Enabled = true", "ToggleKey = F8", "GameShader = true", "ScoutSkin = true", "PlayerColor = true",
            "FaceShader = skin", "HideQuiverWithBackpack = true", "FaceCards = Ivory", "GameMouth = true", "EyeYaw = 0",
            "EyeHeight = 0", "EyeScale = 1", "MouthHeight = 0", "Expressions = true", "Blink = true", "HairPhysics = true" })
            Assert.Contains(k, cfg);
        // Loading reports 15 textures, 9 masks and 2 chains, and exactly one Gerente exists.
        Assert.Contains("IvoryPeak pronto: 15 texturas, 9 mascaras, 2 cadeias", log.ToString());
        Assert.Single(Object.FindObjectsByType<Gerente>(FindObjectsSortMode.None));
    }

    [Fact]
    public void O_scout_local_ganha_a_Ivory_que_segue_a_pose_e_esconde_o_corpo_do_jogo()
    {
        Rodar(2);
        Assert.Contains("balanco=2 cadeias", log.ToString());
        var antebraco = Refs(eu).mainRenderer.bones.First(b => b.name == "Forearm_L");
        // Rotating the game's forearm 50 degrees about z moves its hand; the Ivory Hand_L must
        // land on the same world point within 1e-4.
        antebraco.localRotation = Quaternion.AngleAxis(50f, new Vector3(0f, 0f, 1f));
        Rodar();
        var mao = Refs(eu).mainRenderer.bones.First(b => b.name == "Hand_L");
        Assert.True((Osso(eu, "Hand_L").position - mao.position).magnitude < 1e-4f);
        Assert.True(Desenha(Parte(eu, "Ivory_Corpo")));
        // The game's body, hat and eyes stay in the hierarchy but are hidden through
        // forceRenderingOff.
        Assert.True(Refs(eu).mainRenderer.forceRenderingOff);
        Assert.True(Refs(eu).playerHats[0].forceRenderingOff);
        Assert.True(Refs(eu).EyeRenderers[0].forceRenderingOff);
    }

    [Fact]
    public void A_camera_na_cabeca_da_Ivory_fantasma_esconde_olhos_e_boca()
    {
        Rodar(2);
        var cabeca = Refs(eu).mainRenderer.bones.First(b => b.name == "Head");
        // TransformPoint(Vector3.up) puts the camera one unit above the head along its own up
        // axis, which hides eyes and mouth but keeps the body.
        Cena.Camera.transform.position = cabeca.TransformPoint(Vector3.up);
        Rodar();
        Assert.False(Desenha(Parte(eu, "Ivory_Olhos")));
        Assert.False(Desenha(Parte(eu, "Ivory_Boca")));
        Assert.True(Desenha(Parte(eu, "Ivory_Corpo")));
        // Morta ela nao e fantasma: o rosto desenha mesmo com a camera ali
        eu.data.dead = true;
        Rodar();
        Assert.True(Desenha(Parte(eu, "Ivory_Olhos")));
        eu.data.dead = false;
        Rodar();
        // Back at (0, 1.6, -4), away from the head, the face draws again.
        Cena.Camera.transform.position = new Vector3(0f, 1.6f, -4f);
        Rodar();
        Assert.True(Desenha(Parte(eu, "Ivory_Olhos")));
        Assert.True(Desenha(Parte(eu, "Ivory_Boca")));
    }

    [Fact]
    public void A_tecla_desliga_e_liga_com_aviso_relendo_o_cfg_antes()
    {
        Rodar(2);
        // Editado com o jogo aberto: a tecla rele o .cfg e entao inverte
        File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace("Enabled = true", "Enabled = false"));
        // The press rereads false from the file and inverts it, so Ativo stays true; the second
        // press turns it off and saves false back to the file.
        Keyboard.current.Apertar(Key.F8);
        Rodar();
        Assert.True(Plugin.Ativo.Value);
        Assert.Contains(GUI.desenhados, d => d.texto == "Ivory: ON");
        Keyboard.current.Apertar(Key.F8);
        Rodar(2);
        Assert.Null(Ivory(eu));
        Assert.Contains(GUI.desenhados, d => d.texto == "Ivory: OFF");
        Assert.Contains("Enabled = false", File.ReadAllText(Cfg));
    }

    [Fact]
    public void O_botao_clonado_do_passaporte_desliga()
    {
        var pm = PassportManager.instance;
        pm.isOpen = true;
        Rodar();
        // The clone carries the IvoryBotao texture and no IMGUI button is drawn; clicking it turns
        // the mod off, swaps to IvoryBotaoOff and relabels it Scout.
        var botao = pm.GetComponentsInChildren<Button>().Single(b => b.name == "UI_IvoryToggle");
        Assert.Equal("IvoryBotao", botao.GetComponentsInChildren<RawImage>().First().texture.name);
        Assert.DoesNotContain(GUI.desenhados, d => d.botao);
        botao.onClick.Invoke();
        Rodar(2);
        Assert.False(Plugin.Ativo.Value);
        Assert.Null(Ivory(eu));
        Assert.Equal("IvoryBotaoOff", botao.GetComponentsInChildren<RawImage>().First().texture.name);
        Assert.Equal("Scout", botao.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(t => t.name == "Text").text);
    }

    [Fact]
    public void Sem_o_clone_o_botao_IMGUI_desliga()
    {
        var pm = PassportManager.instance;
        // Without nameText there is no clone, so the IMGUI button is drawn and then clicked one
        // unit inside its area.
        pm.nameText = null;
        pm.isOpen = true;
        Rodar();
        var (area, texto, _) = GUI.desenhados.Single(d => d.botao);
        Assert.Equal("IVORY: ON", texto);
        GUI.clique = new Vector2(area.x + 1f, area.y + 1f);
        Rodar(2);
        Assert.False(Plugin.Ativo.Value);
        Assert.Null(Ivory(eu));
    }

    [Fact]
    public void Sincronia_envia_ivory_on_e_o_remoto_mostra_so_com_a_propriedade_verdadeira()
    {
        var ana = new Player(false);
        var remoto = Cena.Scout("ana", ana);
        Rodar();
        // The local player publishes true on the first frame; the remote scout gets an avatar only
        // after a pass sees ana's bool true, and loses it when she sets false.
        Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[Gerente.Chave]);
        Assert.Null(Ivory(remoto));
        ana.SetCustomProperties(new Hashtable { { Gerente.Chave, true } });
        Passagem();
        Assert.NotNull(Ivory(remoto));
        Assert.True(Desenha(Parte(remoto, "Ivory_Corpo")));
        ana.SetCustomProperties(new Hashtable { { Gerente.Chave, false } });
        Passagem();
        Assert.Null(Ivory(remoto));
        // F8 turns the mod off locally, which publishes false.
        Keyboard.current.Apertar(Key.F8);
        Rodar();
        Assert.Equal(false, PhotonNetwork.LocalPlayer.CustomProperties[Gerente.Chave]);
    }

    [Fact]
    public void O_boneco_do_passaporte_e_a_estatua()
    {
        var estatua = Cena.Estatua(eu).transform;
        Rodar(2);
        // The passport dummy and the statue both get an avatar; the statue uses the stone eye
        // texture and its own Statue mesh is hidden.
        Assert.NotNull(Ivory(PassportManager.instance.dummy));
        Assert.Contains("(estatua,", log.ToString());
        Assert.Equal("olhos_neutro_pedra", Tex(Parte(estatua, "Ivory_Olhos")));
        Assert.True(estatua.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "Statue").forceRenderingOff);
        Plugin.Ativo.Value = false;
        Passagem();
        Assert.Null(Ivory(estatua));
        Assert.Null(Ivory(PassportManager.instance.dummy));
    }

    [Fact]
    public void O_rosto_mostra_o_humor_com_texturas_proprias_e_com_as_cartas_do_jogo()
    {
        // Blink is off so the eyes show the mood texture.
        Plugin.Piscar.Value = false;
        Rodar();
        eu.data.fallSeconds = 1f;
        Rodar();
        Assert.Equal("olhos_surpresa", Tex(Parte(eu, "Ivory_Olhos")));
        Assert.Equal("boca_o", Tex(Parte(eu, "Ivory_Boca")));

        // The game's cards need a rebuild, done by turning off and on. The game's second eye and
        // mouth then show mask textures and stay drawn while Ivory_Olhos is hidden, and turning
        // off restores eye_a and mouth_a.
        Plugin.ModoOlhos.Value = "Game";
        Plugin.Ativo.Value = false;
        Passagem();
        Plugin.Ativo.Value = true;
        Passagem();
        Assert.Equal("mascara_olho_surpresa", Tex(Refs(eu).EyeRenderers[1]));
        Assert.Equal("mascara_boca_o", Tex(Refs(eu).mouthRenderer));
        Assert.False(Desenha(Parte(eu, "Ivory_Olhos")));
        Assert.False(Refs(eu).EyeRenderers[1].forceRenderingOff);
        Plugin.Ativo.Value = false;
        Passagem();
        Assert.Equal("eye_a", Tex(Refs(eu).EyeRenderers[1]));
        Assert.Equal("mouth_a", Tex(Refs(eu).mouthRenderer));
    }

    [Fact]
    public void O_cabelo_fica_para_tras_num_movimento_lateral_e_volta_ao_repouso()
    {
        Rodar(2);
        var cabecaPrefab = Plugin.Prefab.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
        // Cabelo_A3's rest position relative to Head, taken from the prefab.
        var repouso = cabecaPrefab.InverseTransformPoint(Plugin.Prefab.GetComponentsInChildren<Transform>().First(t => t.name == "Cabelo_A3").position);
        Vector3 Ponta() => Osso(eu, "Head").InverseTransformPoint(Osso(eu, "Cabelo_A3").position);
        // A 0.3 unit sideways move makes the tip trail by more than 0.005 in x after 3 frames, and
        // 120 frames later it is back within 0.003 of rest.
        eu.transform.position = new Vector3(0.3f, 0f, 0f);
        Rodar(3);
        Assert.True(Ponta().x < repouso.x - 0.005f);
        Rodar(120);
        Assert.True((Ponta() - repouso).magnitude < 0.003f);
    }

    [Fact]
    public void Cor_brilho_opacidade_e_pedra_chegam_aos_materiais_e_a_aljava_some_com_mochila()
    {
        Rodar();
        // Glow, opacity, a red player color, an active stone renderer with _Petrify 1 and a
        // backpack are set; 61 frames, longer than a Passagem, let them reach the Ivory materials.
        Refs(eu).mainRenderer.material.SetFloat("_StatusGlow", 0.7f);
        Refs(eu).mainRenderer.material.SetFloat("_Opacity", 0.5f);
        eu.refs.customization.PlayerColor = new Color(1f, 0f, 0f);
        Refs(eu).stoneRenderers[0].gameObject.SetActive(true);
        Refs(eu).stoneRenderers[0].material.SetFloat("_Petrify", 1f);
        eu.player.backpackSlot.backpackType = BackpackSlot.BackpackType.Backpack;
        Rodar(61);
        var mats = Parte(eu, "Ivory_Corpo").sharedMaterials;
        var atlas = mats.First(m => m.name == "IV_Atlas");
        Assert.Equal(new Color(1f, 0f, 0f), mats.First(m => m.name == "IV_AtlasCor").GetColor("_SkinColor"));
        Assert.Equal(0.7f, atlas.GetFloat("_StatusGlow"));
        Assert.Equal(0.5f, atlas.GetFloat("_Opacity"));
        // Petrify shows as the stone tint on the atlas, and with the backpack the Ivory_Costas
        // part stops drawing.
        Assert.Equal(new Color(0.56f, 0.55f, 0.53f), atlas.GetColor("_Tint"));
        Assert.False(Desenha(Parte(eu, "Ivory_Costas")));
        Assert.True(Desenha(Parte(eu, "Ivory_Corpo")));
        // Sem PlayerColor o atlas tambem faz as vezes do material de cor, e vira pedra do mesmo jeito
        Plugin.CorJogador.Value = Plugin.Ativo.Value = false;
        // The off and on passes rebuild the avatar with PlayerColor off before the atlas is
        // checked again.
        Passagem();
        Plugin.Ativo.Value = true;
        Passagem();
        Assert.Equal(new Color(0.56f, 0.55f, 0.53f), Parte(eu, "Ivory_Corpo").sharedMaterials.First(m => m.name == "IV_Atlas").GetColor("_Tint"));
    }

    [Fact]
    public void Desligar_devolve_todo_renderer_do_jogo_e_um_rig_que_nunca_carrega_e_largado()
    {
        Rodar();
        var escondidos = eu.GetComponentsInChildren<Renderer>(true).Where(r => r.forceRenderingOff).ToList();
        // Nine game renderers are hidden after one frame, and every one of them is drawn again
        // after turning off.
        Assert.Equal(9, escondidos.Count);
        Plugin.Ativo.Value = false;
        Passagem();
        Assert.All(escondidos, r => Assert.False(r.forceRenderingOff));

        Plugin.Ativo.Value = true;
        var bia = new Player(false);
        bia.CustomProperties[Gerente.Chave] = true;
        var semRig = Cena.Scout("bia", bia);
        // A remote rig with no mainRenderer never loads; 720 frames log giving up once, leave the
        // avatar disabled and never add a second one.
        Refs(semRig).mainRenderer = null;
        Rodar(60 * 12);
        Assert.Equal(1, Vezes("IvoryAvatar desistiu em bia"));
        Assert.False(Ivory(semRig).enabled);
        Assert.Single(semRig.GetComponentsInChildren<IvoryAvatar>());
    }
}
