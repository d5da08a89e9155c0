/*
 * Gives every test a fresh world: a unique temporary working directory, Console output captured
 * into log, a new scene from Cena.Nova and a Plugin added to a BepInEx_Manager object. Helpers
 * then step frames through Motor.Quadro and find the Ivory rig's parts under the IvoryPeak child.
 * Parallelization is off because the working directory, Console.Out and static config values are
 * shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using IvoryPeak;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Cada teste comeca num mundo novo, numa pasta nova, com o Plugin carregado como o BepInEx carrega.
public abstract class Base : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put the real console back after log has captured it.
    /// </summary>
    readonly TextWriter saida = Console.Out;
    protected readonly StringWriter log = new StringWriter();
    protected readonly Character eu;

    protected Base()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "ivorypeak-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        Directory.SetCurrentDirectory(pasta);
        // Redirected before the Plugin exists, so its startup messages also land in log.
        Console.SetOut(log);
        eu = Cena.Nova();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void Dispose() => Console.SetOut(saida);

    protected static void Rodar(int n = 1) => Motor.Quadro(n);
    // Duas passagens do Gerente (0.5 s cada)
    protected static void Passagem() => Motor.Quadro(31);
    protected static IvoryAvatar Ivory(Component c) => c.GetComponent<IvoryAvatar>();
    protected static CustomizationRefs Refs(Character c) => c.refs.customization.refs;
    protected static Transform Osso(Component c, string nome) =>
        c.transform.Find("IvoryPeak").GetComponentsInChildren<Transform>(true).First(t => t.name == nome);
    protected static SkinnedMeshRenderer Parte(Component c, string nome) =>
        c.transform.Find("IvoryPeak").GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == nome);
    protected static bool Desenha(Renderer r) => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy;
    protected static string Tex(Renderer r) => r.sharedMaterial.GetTexture("_MainTex")?.name;
    /// <summary>
    /// Counts occurrences: splitting "a X b X" on X gives three pieces, so 2.
    /// </summary>
    protected int Vezes(string texto) => log.ToString().Split(texto).Length - 1;
}
