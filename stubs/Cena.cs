// The game's part of the host, not the game's code: builds the scene that the mod runs in (the
// local player in a room, scouts from the placeholder rig in "scout", the Customization singleton,
// the passport with its dummy and medal row, statues and a first-person camera).
using System.IO;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Cena
{
    static AssetBundle arte;
    public static Camera Camera { get; private set; }

    /// <summary>Starts the world anew with the local player in a room and returns the local scout.</summary>
    public static Character Nova()
    {
        Motor.Zerar();
        using (var s = new StreamReader(typeof(Cena).Assembly.GetManifestResourceStream("scout")))
            arte = new AssetBundle(s.ReadToEnd().Split('\n'));
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        // This stub lets the host assign LocalPlayer and CurrentRoom directly, with no server
        // connection; in Photon PUN 2 both are read-only and are filled by connecting and joining
        // a room.
        PhotonNetwork.LocalPlayer = new Player(true);
        PhotonNetwork.CurrentRoom = new Room();

        var c = new GameObject("Customization").AddComponent<Customization>();
        CustomizationOption Opcao(string tex) => new CustomizationOption { texture = arte.LoadAsset<Texture2D>(tex) };
        c.eyes = new[] { Opcao("eye_a"), Opcao("eye_b") };
        c.mouths = new[] { Opcao("mouth_a"), Opcao("mouth_b") };
        c.fits = new[] { new CustomizationOption { fitMaterial = arte.LoadAsset<Material>("Outfit") } };
        c.skins = new[] { new CustomizationOption { color = new Color(0.9f, 0.75f, 0.6f) }, new CustomizationOption { color = new Color(0.5f, 0.35f, 0.25f) } };

        Camera = new GameObject("Camera").AddComponent<Camera>();
        Passaporte();
        return Scout("me", PhotonNetwork.LocalPlayer);
    }

    public static Character Scout(string nome, Player dono)
    {
        var go = new GameObject(nome);
        var c = go.AddComponent<Character>();
        var refs = Equipar(go);
        c.IsLocal = dono != null && dono.IsLocal;
        c.photonView = go.AddComponent<PhotonView>();
        // Owner is a plain field here that the host sets by hand, so IsMine on this view follows
        // whatever player is passed in; in PUN 2, Owner cannot be assigned from outside and comes
        // from the view's owner on the network.
        c.photonView.Owner = dono;
        c.refs.customization = go.AddComponent<CharacterCustomization>();
        c.refs.customization.refs = refs;
        c.refs.customization.PlayerColor = Customization.Instance.skins[0].color;
        c.refs.hideTheBody = go.AddComponent<HideTheBody>();
        c.refs.hideTheBody.headRend = refs.headShadow;
        c.refs.animations = go.AddComponent<CharacterAnimations>();
        c.refs.animatedMouth = go.AddComponent<AnimatedMouth>();
        c.refs.animatedMouth.mouthTextures = new[] { arte.LoadAsset<Texture2D>("mouth_a"), arte.LoadAsset<Texture2D>("mouth_b"), arte.LoadAsset<Texture2D>("eye_b") };
        return c;
    }

    /// <summary>A statue spawned from a character: a dummy with the scout rig and a stone body named Statue.</summary>
    public static GameObject Estatua(Character fonte)
    {
        var go = new GameObject("Statue_" + fonte.name);
        go.AddComponent<PlayerCustomizationDummy>().refs = Equipar(go);
        go.AddComponent<Peak.PetrifiedScout>().spawnedFromCharacter = fonte;
        var corpo = new GameObject("Statue").AddComponent<SkinnedMeshRenderer>();
        corpo.transform.SetParent(go.transform, false);
        corpo.sharedMaterials = new[] { arte.LoadAsset<Material>("Stone") };
        return go;
    }

    // O rig do scout sob a raiz, com as referencias da customizacao
    static CustomizationRefs Equipar(GameObject raiz)
    {
        var rig = Object.Instantiate(arte.LoadAsset<GameObject>("Scout"), raiz.transform, false);
        rig.name = "Scout";
        rig.transform.localScale = Vector3.one * 0.33078676f;
        var r = rig.AddComponent<CustomizationRefs>();
        var rs = rig.GetComponentsInChildren<Renderer>(true).ToDictionary(x => x.name);
        foreach (var n in new[] { "Stone", "Skeleton", "Chicken" }) rs[n].gameObject.SetActive(false);
        r.mainRenderer = (SkinnedMeshRenderer)rs["Body"];
        r.mainRendererShadow = rs["BodyShadow"];
        r.headShadow = rs["HeadShadow"];
        r.thirdEye = rs["ThirdEye"];
        r.EyeRenderers = new[] { rs["Eye_L"], rs["Eye_R"], rs["ThirdEye"] };
        r.mouthRenderer = rs["Mouth"];
        r.playerHats = new[] { rs["Hat"] };
        r.PlayerRenderers = new Renderer[] { r.mainRenderer };
        r.AllRenderers = new Renderer[] { r.mainRenderer, rs["Hat"] };
        r.stoneRenderers = new[] { rs["Stone"] };
        r.skeletonRenderer = rs["Skeleton"];
        r.chickenRenderer = rs["Chicken"];
        return r;
    }

    static void Passaporte()
    {
        var ui = new GameObject("Passport", typeof(RectTransform));
        var pm = ui.AddComponent<PassportManager>();
        pm.activeBorderColor = new Color(0.9f, 0.8f, 0.3f);
        pm.inactiveBorderColor = new Color(0.3f, 0.3f, 0.3f);
        var boneco = new GameObject("Dummy");
        boneco.transform.SetParent(ui.transform, false);
        pm.dummy = boneco.AddComponent<PlayerCustomizationDummy>();
        pm.dummy.refs = Equipar(boneco);

        var fileira = Ui("MedalRow", ui.transform);
        Ui("Portrait", fileira).localPosition = new Vector3(-200f, 0f, 0f);
        var medalha = Ui("MedalButton", fileira);
        medalha.localPosition = new Vector3(150f, 0f, 0f);
        medalha.gameObject.AddComponent<Button>();
        pm.medalButton = medalha.gameObject.AddComponent<PassportButton>();
        pm.medalButton.icon = Ui("Icon", medalha).gameObject.AddComponent<RawImage>();
        pm.medalButton.border = Ui("Border", medalha).gameObject.AddComponent<Image>();
        pm.medalButton.lockedIcon = Ui("Locked", medalha).gameObject.AddComponent<Image>();

        var campo = Ui("NameField", ui.transform);
        foreach (var n in new[] { "Title", "Text" })
        {
            var t = Ui(n, campo).gameObject;
            t.AddComponent<TextMeshProUGUI>().text = n == "Title" ? "Name" : "me";
            t.AddComponent<LocalizedText>();
        }
        pm.nameText = campo.Find("Text").GetComponent<TextMeshProUGUI>();
    }

    static Transform Ui(string nome, Transform pai)
    {
        var go = new GameObject(nome, typeof(RectTransform));
        go.transform.SetParent(pai, false);
        return go.transform;
    }
}
