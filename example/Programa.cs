// O host de exemplo: faz a parte do BepInEx e do jogo para o mod rodar aqui. Le um comando por linha
// da entrada padrao (veja o README) e imprime o log do mod conforme ele vem.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using IvoryPeak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// eu is the local scout returned by Cena.Nova, and only the camera command reads it.
var eu = Cena.Nova();
// Como o chainloader: o plugin entra com AddComponent num GameObject novo
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// Maps the names used in commands to Photon players. me is the local player and join adds others.
// Scouts made by bot, scoutmaster and zombie never enter this map, so prop and the zombie owner
// accept only me or a joined name.
var jogadores = new Dictionary<string, Player> { ["me"] = PhotonNetwork.LocalPlayer };
// Parses with the invariant culture, so 0.5 is read the same whatever the machine's locale.
float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
// First throws when no character has that name, and the loop's catch prints it as an error; when
// two share a name, the first one found is used.
Character Ch(string nome) => Character.AllCharacters.First(c => c.name == nome);

string linha;
while ((linha = Console.ReadLine()) != null)
{
    var p = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines that start with # are skipped without being echoed.
    if (p.Length == 0 || p[0].StartsWith("#")) continue;
    Console.WriteLine("> " + linha);
    // Any failure, such as a missing argument, a bad number or an unknown name, prints one error
    // line, and the loop goes on with the next command.
    try
    {
        switch (p[0])
        {
            case "run": Motor.Quadro(int.Parse(p[1])); break;
            // The key is parsed ignoring case, so f8 works. Apertar only queues it: Keyboard reads
            // it as pressed during the next frame only, so a run must follow for the mod to see
            // it.
            case "key": Keyboard.current.Apertar(Enum.Parse<Key>(p[1], true)); break;
            case "passport": PassportManager.instance.isOpen = p[1] == "open"; break;
            case "lang": LocalizedText.CURRENT_LANGUAGE = Enum.Parse<LocalizedText.Language>(p[1], true); break;
            case "click":
                var clone = PassportManager.instance.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "UI_IvoryToggle");
                // FirstOrDefault on the value tuples gives a default tuple when no IMGUI button
                // was drawn, so the texto null check below stands for none found.
                var desenhado = GUI.desenhados.FirstOrDefault(d => d.botao);
                // The cloned toggle in the passport wins over any drawn button. A drawn button is
                // clicked by setting GUI.clique to the centre of its area, so an area of
                // (10,20,100,30) gives (60,35); GUI.Button then returns true for the button under
                // that point when it is next drawn.
                if (clone != null) clone.onClick.Invoke();
                else if (desenhado.texto != null) GUI.clique = new Vector2(desenhado.area.x + desenhado.area.width / 2, desenhado.area.y + desenhado.area.height / 2);
                else Console.WriteLine("nenhum botao para clicar");
                break;
            case "join":
                // A repeated name replaces the player in the map, but Cena.Scout still adds
                // another scout with the same name.
                jogadores[p[1]] = new Player(false);
                // The optional third word sets the property: on gives true and any other word
                // gives false.
                if (p.Length > 2) jogadores[p[1]].CustomProperties[Gerente.Chave] = p[2] == "on";
                Cena.Scout(p[1], jogadores[p[1]]);
                break;
            case "prop":
                // none removes the key, so an absent property can be told apart from false.
                if (p[2] == "none") jogadores[p[1]].CustomProperties.Remove(Gerente.Chave);
                else jogadores[p[1]].CustomProperties[Gerente.Chave] = p[2] == "on";
                break;
            case "room": PhotonNetwork.CurrentRoom = new Room(); break;
            case "bot": Cena.Scout(p[1], null).isBot = true; break;
            case "scoutmaster": Cena.Scout(p[1], null).data.isScoutmaster = true; break;
            case "zombie":
                var z = Cena.Scout(p[1], null);
                z.isZombie = true;
                // The second word must name a player in jogadores; the zombie has no owner of its
                // own and takes that player for its customization.
                z.refs.customization.overridePhotonPlayer = jogadores[p[2]];
                break;
            case "statue": Cena.Estatua(Ch(p[1])); break;
            case "state": Estado(Ch(p[1]), p.Skip(2).ToArray()); break;
            case "move": Ch(p[1]).transform.position = new Vector3(Num(p[2]), Num(p[3]), Num(p[4])); break;
            case "camera":
                var cabeca = eu.refs.customization.refs.mainRenderer.bones.First(b => b.name == "Head");
                // head puts the camera one unit along the local up of the local scout's head bone,
                // scaled with the rig; any other word uses the fixed point.
                Cena.Camera.transform.position = p[1] == "head" ? cabeca.TransformPoint(Vector3.up) : new Vector3(0f, 1.6f, -4f);
                break;
            case "cfg":
                var cfg = Path.Combine(Paths.ConfigPath, "ivorypeak.cfg");
                // Rewrites every line of the form key = ... in any section, with (?m) making ^ and
                // $ match per line, and joins the remaining words with single spaces; a key with
                // no such line leaves the file unchanged and prints nothing.
                File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), $@"(?m)^{Regex.Escape(p[1])} = .*$", $"{p[1]} = {string.Join(" ", p.Skip(2))}"));
                break;
            case "unready": Ch(p[1]).refs.customization.refs.mainRenderer = null; break;
            case "show": Mostrar(); break;
            default: Console.WriteLine("comando desconhecido: " + p[0]); break;
        }
    }
    catch (Exception e) { Console.WriteLine($"erro em '{linha}': {e.Message}"); }
}

void Estado(Character c, string[] a)
{
    var refs = c.refs.customization.refs;
    // An unknown state word does nothing, because the switch has no default.
    switch (a[0])
    {
        case "dead": c.data.dead = true; break;
        case "passedout": c.data.passedOut = true; break;
        case "fall": c.data.fallSeconds = Num(a[1]); break;
        case "emote": c.refs.animations.emoting = true; break;
        case "climb": c.data.isClimbing = true; c.estamina = Num(a[1]); break;
        case "talk": c.refs.animatedMouth.isSpeaking = true; c.refs.animatedMouth.amplitudeIndex = int.Parse(a[1]); break;
        case "backpack": c.player.backpackSlot.backpackType = Enum.Parse<BackpackSlot.BackpackType>(a[1], true); break;
        case "skeleton": refs.skeletonRenderer.gameObject.SetActive(true); break;
        case "stone":
            // Only the first stone renderer is used. Reading material makes that renderer's own
            // copy, so the _Petrify value does not reach the shared Stone material.
            refs.stoneRenderers[0].gameObject.SetActive(true);
            refs.stoneRenderers[0].material.SetFloat("_Petrify", Num(a[1]));
            break;
        case "glow": refs.mainRenderer.material.SetFloat("_StatusGlow", Num(a[1])); break;
        case "opacity": refs.mainRenderer.material.SetFloat("_Opacity", Num(a[1])); break;
        case "color": c.refs.customization.PlayerColor = new Color(Num(a[1]), Num(a[2]), Num(a[3])); break;
        // clear resets data, emote, speech, backpack, skeleton, stone, glow and opacity, but it
        // leaves the player colour, estamina, _Petrify, the position and the bot and zombie flags
        // as they are.
        case "clear":
            c.data = new CharacterData();
            c.refs.animations.emoting = c.refs.animatedMouth.isSpeaking = false;
            c.player.backpackSlot.backpackType = BackpackSlot.BackpackType.None;
            refs.skeletonRenderer.gameObject.SetActive(false);
            refs.stoneRenderers[0].gameObject.SetActive(false);
            refs.mainRenderer.material.SetFloat("_StatusGlow", 0f);
            refs.mainRenderer.material.SetFloat("_Opacity", 1f);
            break;
    }
}

void Mostrar()
{
    // Prints one line per character, then one for the passport dummy, then one for each statue,
    // and last the texts drawn through GUI.
    foreach (var c in Character.AllCharacters) Um(c.name, c.gameObject, c.refs.customization.refs);
    Um("passport", PassportManager.instance.dummy.gameObject, PassportManager.instance.dummy.refs);
    foreach (var e in UnityEngine.Object.FindObjectsByType<Peak.PetrifiedScout>(FindObjectsSortMode.None))
        Um(e.name, e.gameObject, e.GetComponent<PlayerCustomizationDummy>().refs);
    Console.WriteLine("gui: " + string.Join(" | ", GUI.desenhados.Select(d => d.texto)));
}

void Um(string nome, GameObject go, CustomizationRefs refs)
{
    // Gives the name of the _MainTex of the renderer's first shared material: - when there is no
    // renderer, and empty when the material has no such texture.
    string Tex(Renderer r) => r != null ? r.sharedMaterial.GetTexture("_MainTex")?.name : "-";
    var raiz = go.transform.Find("IvoryPeak");
    // Counts renderers forced off, inactive ones included, that lie outside the IvoryPeak subtree,
    // so only the game's own renderers that the mod hid are counted.
    int escondidos = go.GetComponentsInChildren<Renderer>(true).Count(r => r.forceRenderingOff && (raiz == null || !r.transform.IsChildOf(raiz)));
    // With a null refs, refs?. makes both entries print -.
    var olhosJogo = $"game eyes={Tex(refs?.EyeRenderers[0])} mouth={Tex(refs?.mouthRenderer)}";
    // Ivory counts as on only when the object has both the IvoryAvatar component and the IvoryPeak
    // child.
    if (go.GetComponent<IvoryAvatar>() == null || raiz == null)
    {
        Console.WriteLine($"{nome}: Ivory off, {olhosJogo}, hidden={escondidos}");
        return;
    }
    // Keyed by renderer name, so duplicate names throw. A missing Ivory_Corpo, Ivory_Olhos or
    // Ivory_Boca throws KeyNotFoundException further down, and either failure ends as the loop's
    // error line.
    var rs = raiz.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToDictionary(r => r.name);
    // draws lists only renderers that are enabled, not forced off and active in the hierarchy.
    var desenham = rs.Values.Where(r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy).Select(r => r.name);
    // Ponta do cabelo: distancia da posicao de repouso, no espaco da cabeca
    var cabeca = raiz.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
    var pontaPrefab = Plugin.Prefab.GetComponentsInChildren<Transform>().First(t => t.name == "Cabelo_A3");
    var cabecaPrefab = Plugin.Prefab.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
    var ponta = raiz.GetComponentsInChildren<Transform>().First(t => t.name == "Cabelo_A3");
    // Both positions are taken in head space, so moving or turning the whole body gives 0. For
    // example, a prefab tip at (0, 0.2, -0.1) and a live tip at (0, 0.2, -0.13) give hair=0.030.
    float cabelo = (cabeca.InverseTransformPoint(ponta.position) - cabecaPrefab.InverseTransformPoint(pontaPrefab.position)).magnitude;
    // Lists only those of the four properties that the material's shader has, colours in full and
    // floats with up to two decimals, so 1 prints as 1 and 0.456 as 0.46.
    var mats = rs["Ivory_Corpo"].sharedMaterials.Select(m =>
        $"{m.name}[" + string.Join(" ", new[] { "_SkinColor", "_StatusGlow", "_Opacity", "_Tint" }.Where(m.HasProperty)
            .Select(x => x == "_SkinColor" || x == "_Tint" ? $"{x}={m.GetColor(x)}" : $"{x}={m.GetFloat(x):0.##}")) + "]");
    Console.WriteLine($"{nome}: Ivory on, draws=[{string.Join(",", desenham)}], eyes={Tex(rs["Ivory_Olhos"])} mouth={Tex(rs["Ivory_Boca"])}, "
        + $"{olhosJogo}, hidden={escondidos}, hair={cabelo:0.000}, {string.Join(" ", mats)}");
}
