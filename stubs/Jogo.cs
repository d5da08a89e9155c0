// Stand-in for the game's own assemblies: the types and members that the mod reads, as plain data
// that the host sets (see Cena). Not the game's code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();
    public bool isBot, isZombie, IsLocal;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Photon.Pun.PhotonView photonView;
    public Peak.Player player = new Peak.Player();
    internal float estamina = 1f;

    public float GetTotalStamina() => estamina;
    void Awake() => AllCharacters.Add(this);
    void OnDestroy() => AllCharacters.Remove(this);

    public class CharacterRefs
    {
        public CharacterCustomization customization;
        public HideTheBody hideTheBody;
        public CharacterAnimations animations;
        public AnimatedMouth animatedMouth;
    }
}

public class CharacterData
{
    public bool isScoutmaster, dead, passedOut, fullyPassedOut, isClimbing, isRopeClimbing;
    public Character carrier;
    public float fallSeconds;
}

public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs;
    public Photon.Realtime.Player overridePhotonPlayer;
    public Color PlayerColor = Color.white;
    public static int GetSkinIndex(PersistentPlayerData dados) => dados.currentSkin;
}

public class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer mainRendererShadow, mouthRenderer, thirdEye, accessoryRenderer, shorts, skirt, shortsShadow,
        skirtShadow, headShadow, sashRenderer, medalRenderer, skeletonRenderer, chickenRenderer;
    public Renderer[] EyeRenderers, PlayerRenderers, AllRenderers, playerHats, stoneRenderers;
    public MeshFilter hatShadowMeshFilter;
    public Transform hatTransform;
}

public class HideTheBody : MonoBehaviour
{
    public Renderer headRend;
    public GameObject shadowCaster, shadowCasterHat, face;
    public bool isDummy;
}

public class CharacterAnimations : MonoBehaviour { internal bool emoting; }

public class AnimatedMouth : MonoBehaviour
{
    public bool isSpeaking;
    public Texture2D[] mouthTextures;
    public int amplitudeIndex;
}

public class BackpackSlot
{
    public BackpackType backpackType;
    public enum BackpackType { None, Backpack, MountainProvisions, RoundHangThing }
}

public class CustomizationOption
{
    public Texture texture;
    public Material fitMaterial;
    public Color color;
}

public class Customization : Zorro.Core.Singleton<Customization>
{
    public CustomizationOption[] eyes, mouths, fits, skins;
}

public class PersistentPlayerData { public int currentSkin; }

public class PersistentPlayerDataService
{
    readonly Dictionary<Photon.Realtime.Player, PersistentPlayerData> dados = new Dictionary<Photon.Realtime.Player, PersistentPlayerData>();
    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player p) =>
        dados.TryGetValue(p, out var d) ? d : dados[p] = new PersistentPlayerData();
}

public static class GameHandler
{
    static readonly Dictionary<System.Type, object> servicos = new Dictionary<System.Type, object>();
    public static T GetService<T>() where T : new() =>
        (T)(servicos.TryGetValue(typeof(T), out var s) ? s : servicos[typeof(T)] = new T());
}

public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;
    public bool isOpen;
    public PlayerCustomizationDummy dummy;
    public PassportButton medalButton;
    public TextMeshProUGUI nameText;
    public Color activeBorderColor, inactiveBorderColor;
    void Awake() => instance = this;
}

public class PassportButton : MonoBehaviour
{
    public RawImage icon;
    public Image border, lockedIcon;
}

public class PlayerCustomizationDummy : MonoBehaviour { public CustomizationRefs refs; }

public class LocalizedText : MonoBehaviour
{
    public static Language CURRENT_LANGUAGE;
    public enum Language
    {
        English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian,
        SimplifiedChinese, TraditionalChinese, Japanese, Korean,
    }
}

namespace Peak
{
    public class Player { public BackpackSlot backpackSlot = new BackpackSlot(); }
    public class PetrifiedScout : MonoBehaviour { internal Character spawnedFromCharacter; }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}
