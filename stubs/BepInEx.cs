// Stand-in for BepInEx 5: the plugin attribute, BaseUnityPlugin, the .cfg file under
// BepInEx/config in the working directory, and the log on standard output. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the path follows the working directory, whereas BepInEx keeps its config folder
        /// under its own install folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Bind reads the value already in the file or writes the default; setting Value saves the file;
    /// Reload reads it again.
    /// </summary>
    public class ConfigFile
    {
        readonly string caminho;
        readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();

        public ConfigFile(string caminho) { this.caminho = caminho; }

        /// <summary>
        /// Binding the same section and key again adds a second entry here, which the file then
        /// lists twice; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entradas.Add(e);
            if (Ler().TryGetValue(section + "." + key, out var texto)) e.Ler(texto);
            Salvar();
            return e;
        }

        public void Reload()
        {
            var lidos = Ler();
            foreach (var e in entradas)
                if (lidos.TryGetValue(e.Secao + "." + e.Chave, out var texto)) e.Ler(texto);
        }

        Dictionary<string, string> Ler()
        {
            var valores = new Dictionary<string, string>();
            if (!File.Exists(caminho)) return valores;
            string secao = "";
            foreach (var l in File.ReadAllLines(caminho).Select(x => x.Trim()))
            {
                if (l.StartsWith("[") && l.EndsWith("]")) secao = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                    valores[secao + "." + l.Substring(0, l.IndexOf('=')).Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
            }
            return valores;
        }

        internal void Salvar()
        {
            var sb = new StringBuilder();
            foreach (var secao in entradas.GroupBy(e => e.Secao))
            {
                sb.Append('[').Append(secao.Key).Append("]\n\n");
                foreach (var e in secao)
                    sb.Append($"## {e.Descricao}\n# Setting type: {e.Tipo.Name}\n# Default value: {e.Padrao}\n{e.Chave} = {e.Texto}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Secao, Chave, Descricao;
        internal abstract Type Tipo { get; }
        internal abstract string Texto { get; }
        internal abstract string Padrao { get; }
        internal abstract void Ler(string texto);

        internal static string Escrever(object v) =>
            v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile arquivo;
        readonly T padrao;
        T valor;

        internal ConfigEntry(ConfigFile arquivo, string secao, string chave, T padrao, string descricao)
        {
            this.arquivo = arquivo; Secao = secao; Chave = chave; Descricao = descricao;
            this.padrao = valor = padrao;
        }

        public T Value { get => valor; set { valor = value; arquivo.Salvar(); } }
        internal override Type Tipo => typeof(T);
        internal override string Texto => Escrever(valor);
        internal override string Padrao => Escrever(padrao);

        // Um texto que nao converte deixa o valor como estava
        internal override void Ler(string texto)
        {
            try { valor = (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string fonte;
        public ManualLogSource(string fonte) { this.fonte = fonte; }
        public void LogInfo(object data) => Escrever("Info", data);
        public void LogWarning(object data) => Escrever("Warning", data);
        public void LogError(object data) => Escrever("Error", data);
        void Escrever(string nivel, object data) => Console.WriteLine($"[{nivel,-7}:{fonte,10}] {data}");
    }
}
