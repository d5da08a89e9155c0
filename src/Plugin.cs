/*
 * Runs when BepInEx adds the plugin. Awake binds every setting into public static ConfigEntry
 * fields, then loads the Ivory prefab and its textures from the ivory asset bundle and the hair
 * physics data from ivory_fisica.json, both found beside the assembly. Last of all it creates the
 * Gerente on a persistent GameObject, after every static has been set. Other classes read these
 * statics directly rather than through an instance. A load failure is logged and leaves the fields
 * null or the dictionaries empty, and the Gerente is still created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace IvoryPeak
{
    // Plugin: o que o BepInEx carrega. Liga as configuracoes, carrega a arte da pasta do plugin e
    // cria o Gerente.
    [BepInPlugin("ivorypeak", "IvoryPeak", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set to the live component in Awake, and null before that.
        /// </summary>
        public static Plugin Instancia;
        public static ManualLogSource Log;

        /// <summary>
        /// These entries stay null until Awake binds them, so code that reads them must run after
        /// the plugin has been added.
        /// </summary>
        public static ConfigEntry<bool> Ativo, ShaderJogo, PeleScout, CorJogador, EsconderAljava, BocaJogo, Rosto, Piscar, Fisica;
        public static ConfigEntry<string> Tecla, ShaderRosto, ModoOlhos;
        public static ConfigEntry<float> OlhoGiro, OlhoAltura, OlhoEscala, BocaAltura;

        public static GameObject Prefab;
        /// <summary>
        /// Tex holds every bundle texture under its asset name, except those named mascara_...,
        /// which go into Mascaras under the name without that prefix and also into TexRosto.
        /// </summary>
        public static readonly Dictionary<string, Texture> Tex = new Dictionary<string, Texture>();
        public static readonly Dictionary<string, Texture> Mascaras = new Dictionary<string, Texture>();
        /// <summary>The face-card textures that are ours, so CartasJogo knows what it may replace.</summary>
        public static readonly HashSet<Texture> TexRosto = new HashSet<Texture>();
        /// <summary>
        /// Null when the JSON file is missing or cannot be read.
        /// </summary>
        public static DadosFisica Dados;

        private void Awake()
        {
            Instancia = this;
            Log = Logger;

            Ativo = Config.Bind("General", "Enabled", true, "Ivory no lugar do scout");
            Tecla = Config.Bind("General", "ToggleKey", "F8", "Tecla que liga e desliga a Ivory (nome de UnityEngine.InputSystem.Key)");
            ShaderJogo = Config.Bind("Materials", "GameShader", true, "Usa o shader do jogo nos materiais da Ivory");
            PeleScout = Config.Bind("Materials", "ScoutSkin", true, "A base usa um clone do material da pele do scout");
            CorJogador = Config.Bind("Materials", "PlayerColor", true, "Aplica a cor do jogador");
            ShaderRosto = Config.Bind("Materials", "FaceShader", "skin", "Material das cartas do rosto: skin, facecard ou bundle");
            EsconderAljava = Config.Bind("Materials", "HideQuiverWithBackpack", true, "Esconde a aljava quando ha mochila");
            ModoOlhos = Config.Bind("Face", "FaceCards", "Ivory", "Ivory: cartas proprias; Game: as cartas do rosto do jogo");
            BocaJogo = Config.Bind("Face", "GameMouth", true, "Com FaceCards=Game, usa tambem a boca do jogo");
            OlhoGiro = Config.Bind("Face", "EyeYaw", 0f, "Giro dos olhos do jogo, em graus");
            OlhoAltura = Config.Bind("Face", "EyeHeight", 0f, "Inclinacao dos olhos do jogo, em graus");
            OlhoEscala = Config.Bind("Face", "EyeScale", 1f, "Escala dos olhos do jogo");
            BocaAltura = Config.Bind("Face", "MouthHeight", 0f, "Inclinacao da boca do jogo, em graus");
            Rosto = Config.Bind("Face", "Expressions", true, "Expressoes conforme o estado do personagem");
            Piscar = Config.Bind("Face", "Blink", true, "Piscar de olhos");
            Fisica = Config.Bind("Physics", "HairPhysics", true, "Fisica do cabelo");

            // A arte fica na pasta do plugin; uma parte que falha fica vazia
            string pasta = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            try
            {
                // LoadFromFile returns null rather than throwing for a missing or bad file, so
                // this explicit throw sends that case into the catch.
                var pacote = AssetBundle.LoadFromFile(Path.Combine(pasta, "ivory"));
                if (pacote == null) throw new Exception("arquivo ivory nao abriu");
                Prefab = pacote.LoadAsset<GameObject>("Ivory");
                // A missing prefab is only logged: Prefab stays null and the textures still load.
                if (Prefab == null) Log.LogError("prefab Ivory ausente no pacote");
                foreach (var t in pacote.LoadAllAssets<Texture>())
                {
                    // Substring(8) drops the 8 characters of mascara_, so mascara_x is stored
                    // under x; a later texture with the same key replaces the earlier one.
                    if (t.name.StartsWith("mascara_")) { Mascaras[t.name.Substring(8)] = t; TexRosto.Add(t); }
                    else Tex[t.name] = t;
                }
            }
            catch (Exception e) { Log.LogError("pacote ivory: " + e.Message); }
            try { Dados = JsonUtility.FromJson<DadosFisica>(File.ReadAllText(Path.Combine(pasta, "ivory_fisica.json"))); }
            catch (Exception e) { Log.LogError("fisica do cabelo: " + e.Message); }

            var go = new GameObject("IvoryPeak_Gerente");
            // DontDestroyOnLoad keeps the Gerente alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<Gerente>();
            // With no physics data, the chain count prints as 0.
            Log.LogInfo($"IvoryPeak pronto: {Tex.Count} texturas, {Mascaras.Count} mascaras, {Dados?.cadeias?.Length ?? 0} cadeias");
        }
    }
}
