/*
 * Runs once per scene object to decide which players carry an IvoryAvatar component, and to
 * publish the local on/off choice to the other players through a Photon custom property. Update
 * polls the toggle key and the passport button every frame. About every half second it syncs the
 * property, then adds or removes the component on characters, the passport dummy and petrified
 * statues. Alternar flips the shared Plugin.Ativo setting and zeroes the timer so the next frame
 * rescans. OnGUI draws a fallback toggle button when BotaoIvory is not ready, and a two-second
 * on/off notice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using ExitGames.Client.Photon;

namespace IvoryPeak
{
    public class Gerente : MonoBehaviour
    {
        /// <summary>
        /// Custom property key each player publishes. Only a bool true counts as on for remote
        /// players.
        /// </summary>
        public const string Chave = "ivory_on";
        /// <summary>
        /// Seconds left until the next scan. Alternar sets it to zero to force an immediate pass.
        /// </summary>
        float espera = 0;
        /// <summary>
        /// Null until the first sync, so the first Sincronizar call never takes its early return.
        /// </summary>
        bool? enviado;
        object salaEnviada;
        bool erroLogado, erroTecla, erroBotao;
        /// <summary>
        /// Built once and reused, so the passport button always gets the same Action, which toggles
        /// without the notice.
        /// </summary>
        Action alternarPassaporte;
        /// <summary>
        /// Null when the configured key name failed to parse. teclaNome holds the text that was
        /// last parsed, so parsing runs again only when the config text changes.
        /// </summary>
        Key? teclaCache;
        string teclaNome = "";

        void Awake()
        {
            // Failure is only logged. Update reinstalls later when Laco reports active entries but
            // is not running.
            try { Laco.Instalar(); }
            catch (Exception ex) { Plugin.Log.LogWarning("PlayerLoop: " + ex.Message); }
        }

        public void Alternar() => Alternar(true);

        public void Alternar(bool aviso)
        {
            // Le o .cfg na hora da mudanca, pra aceitar edicao feita com o jogo aberto
            try { Plugin.Instancia?.Config.Reload(); }
            catch (Exception ex) { Plugin.Log.LogWarning("reler o .cfg: " + ex.Message); }

            // Flipped before the notice is built, so the text shows the new state.
            Plugin.Ativo.Value = !Plugin.Ativo.Value;
            if (aviso)
            {
                avisoTexto = Plugin.Ativo.Value ? "Ivory: ON" : "Ivory: OFF";
                avisoAte = Time.unscaledTime + 2f;
            }
            espera = 0;
            Plugin.Log.LogInfo("Ivory " + (Plugin.Ativo.Value ? "ligada" : "desligada"));
        }

        void Update()
        {
            Teclado();
            try
            {
                PassportManager p = PassportManager.instance;
                if (p != null && p.isOpen)
                    BotaoIvory.Atualizar(p, alternarPassaporte ?? (alternarPassaporte = () => Alternar(false)));
            }
            catch (Exception ex)
            {
                // Logged once per component lifetime so a broken button does not flood the log
                // every frame.
                if (!erroBotao) { Plugin.Log.LogWarning("botao do passaporte: " + ex); erroBotao = true; }
            }
            espera -= Time.unscaledDeltaTime;
            if (espera > 0) return;
            // Throttles the scan. At 60 fps, about 30 frames pass between passes.
            espera = 0.5f;
            try
            {
                if (Laco.Ativos.Count > 0 && !Laco.Rodando) Laco.Instalar();
                Sincronizar();
                // Iterates a copy kept in a reused list, not Character.AllCharacters itself.
                lista.Clear();
                lista.AddRange(Character.AllCharacters);
                foreach (Character c in lista)
                {
                    if (c == null) continue;
                    // Bot nao tem o mod e nao ganha avatar.
                    if (c.isBot) continue;
                    Aplicar(c.gameObject, Quer(c));
                }
                // O boneco do passaporte
                PassportManager pm = PassportManager.instance;
                // The dummy follows only the local setting.
                if (pm != null && pm.dummy != null) Aplicar(pm.dummy.gameObject, Plugin.Ativo.Value);
                // Estatuas: seguem o personagem de onde foram criadas
                foreach (Peak.PetrifiedScout p in UnityEngine.Object.FindObjectsByType<Peak.PetrifiedScout>(FindObjectsSortMode.None))
                {
                    if (p == null) continue;
                    // If reflection did not find the field, every statue resolves to no source,
                    // and any avatar on it is removed.
                    Character fonte = FonteEstatua != null ? FonteEstatua.GetValue(p) as Character : null;
                    Aplicar(p.gameObject, fonte != null && Quer(fonte));
                }
            }
            catch (Exception ex)
            {
                if (!erroLogado) { Plugin.Log.LogError("Gerente: " + ex); erroLogado = true; }
            }
        }

        /// <summary>
        /// Adds the component when wanted and absent, removes it when unwanted and present, and
        /// otherwise does nothing.
        /// </summary>
        static void Aplicar(GameObject go, bool quer)
        {
            IvoryAvatar a = go.GetComponent<IvoryAvatar>();
            if (quer && a == null)
            {
                int falhou;
                // After three recorded failures for this object's instance ID, adding stops for
                // good.
                if (IvoryAvatar.Falhas.TryGetValue(go.GetInstanceID(), out falhou) && falhou >= 3) return;
                go.AddComponent<IvoryAvatar>();
            }
            else if (!quer && a != null) Destroy(a);
        }

        // Le a tecla a cada quadro do Update
        void Teclado()
        {
            try
            {
                string t = Plugin.Tecla.Value?.Trim();
                if (string.IsNullOrEmpty(t)) return;
                if (t != teclaNome)
                {
                    teclaNome = t;
                    // Case-insensitive, so "f8" gives Key.F8. Key.None is rejected. A bad name
                    // logs a warning once per distinct text.
                    teclaCache = Enum.TryParse(t, true, out Key k) && k != Key.None ? k : (Key?)null;
                    if (!teclaCache.HasValue) Plugin.Log.LogWarning("ToggleKey invalida: " + t);
                }
                Keyboard teclado = Keyboard.current;
                if (!teclaCache.HasValue || teclado == null) return;
                // wasPressedThisFrame is true only on the press frame, so holding the key toggles
                // once.
                if (teclado[teclaCache.Value].wasPressedThisFrame) Alternar();
            }
            catch (Exception ex)
            {
                if (!erroTecla) { Plugin.Log.LogWarning("ToggleKey: " + ex.Message); erroTecla = true; }
            }
        }

        static bool Quer(Character c)
        {
            // The scoutmaster never gets the avatar.
            if (c.data != null && c.data.isScoutmaster) return false;
            if (c.isZombie)
            {
                // Zumbi: o dono e o jogador de override da customizacao.
                Player dono = null;
                // Any exception along this chain leaves dono null, and the zombie gets no avatar.
                try { dono = c.refs?.customization?.overridePhotonPlayer; } catch { }
                if (dono == null) return false;
                if (dono.IsLocal) return Plugin.Ativo.Value;
                return Marcado(dono);
            }
            PhotonView pv = c.photonView;
            if (pv == null) return false;
            // The local character follows the local setting. Remote ones follow their owner's
            // published property.
            if (c.IsLocal || pv.IsMine) return Plugin.Ativo.Value;
            return Marcado(pv.Owner);
        }

        static bool Marcado(Player p)
        {
            // A missing player, missing property table, missing key or non-bool value all count as
            // off.
            if (p == null || p.CustomProperties == null) return false;
            if (!p.CustomProperties.TryGetValue(Chave, out object v)) return false;
            return v is bool b && b;
        }

        void Sincronizar()
        {
            Player local = PhotonNetwork.LocalPlayer;
            if (local == null) return;
            bool estar = Plugin.Ativo.Value;
            object sala = PhotonNetwork.CurrentRoom;
            // So envia as propriedades quando o estado ou a sala mudam, e nao a cada 0.5 s
            bool jaNaProp = local.CustomProperties != null &&
                local.CustomProperties.TryGetValue(Chave, out object v) &&
                v is bool b && b == estar;
            // Skips when neither the state nor the room object changed. The room is compared by
            // reference.
            if (enviado == estar && sala == salaEnviada) return;
            // When the property already holds the right value, only the cached state is updated
            // and nothing is sent.
            if (!jaNaProp)
                local.SetCustomProperties(new Hashtable { { Chave, estar } });
            enviado = estar;
            salaEnviada = sala;
        }

        readonly List<Character> lista = new List<Character>();
        /// <summary>
        /// Private field read by reflection. Null if the type has no such field.
        /// </summary>
        static readonly FieldInfo FonteEstatua = typeof(Peak.PetrifiedScout).GetField("spawnedFromCharacter", BindingFlags.Instance | BindingFlags.NonPublic);

        static Texture2D Cor(Color c)
        {
            // A one-pixel texture used as a solid background fill, hidden and kept out of scene
            // saving.
            Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        void Estilos()
        {
            // Built lazily on the first OnGUI call, because it reads GUI.skin.
            if (estiloBotao != null) return;
            fundoOn = Cor(new Color(0.16f, 0.52f, 0.30f, 0.95f));
            fundoOff = Cor(new Color(0.25f, 0.25f, 0.28f, 0.95f));
            fundoAviso = Cor(new Color(0f, 0f, 0f, 0.6f));

            estiloBotao = new GUIStyle(GUI.skin.button)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            estiloBotao.normal.textColor = estiloBotao.hover.textColor = estiloBotao.active.textColor = Color.white;

            estiloAviso = new GUIStyle(GUI.skin.label)
            {
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            estiloAviso.normal.textColor = Color.white;
            estiloAviso.normal.background = fundoAviso;
        }

        void OnGUI()
        {
            try
            {
                Estilos();
                // IMGUI desenha em pixel fisico; 1080 e a altura de referencia do layout
                float s = Screen.height / 1080f;

                PassportManager p = PassportManager.instance;
                // Shows only while the passport is open and BotaoIvory reports it is not ready.
                if (p != null && p.isOpen && !BotaoIvory.Pronto(p))
                {
                    bool ligada = Plugin.Ativo.Value;
                    estiloBotao.normal.background = estiloBotao.hover.background = estiloBotao.active.background = ligada ? fundoOn : fundoOff;
                    estiloBotao.fontSize = Mathf.RoundToInt(22 * s);
                    // Placed 40 reference units from the right edge and 40 from the top.
                    if (GUI.Button(new Rect(Screen.width - 300 * s, 40 * s, 260 * s, 56 * s), ligada ? "IVORY: ON" : "IVORY: OFF", estiloBotao))
                        Alternar();
                }

                // Shown for two seconds after a toggle that asked for the notice.
                if (avisoTexto != null && Time.unscaledTime < avisoAte)
                {
                    estiloAviso.fontSize = Mathf.RoundToInt(24 * s);
                    // Centered horizontally, below the button row.
                    GUI.Label(new Rect((Screen.width - 260 * s) / 2f, 90 * s, 260 * s, 48 * s), avisoTexto, estiloAviso);
                }
            }
            catch { }
        }

        /// <summary>
        /// Created once in Estilos and never recreated.
        /// </summary>
        Texture2D fundoOn, fundoOff, fundoAviso;
        GUIStyle estiloBotao, estiloAviso;
        /// <summary>
        /// Stays null until the first toggle with the notice.
        /// </summary>
        string avisoTexto;
        float avisoAte;
    }
}
