// Stand-in for UnityEngine.AssetBundle and JsonUtility. JsonUtility hands on to Newtonsoft.Json.
// A bundle here is a text file, one object a line (blank lines and lines starting with # skipped):
//   textura NOME R,G,B,A                  a 2x2 texture of one colour
//   material NOME SHADER PROP[=VALOR]...  a material whose shader has those properties; VALOR is a
//                                         number, a colour R,G,B,A or the name of a texture above
//   prefab NOME                           the root of a prefab; the lines below belong to it
//   osso NOME PAI X Y Z                   a child transform at that local offset (PAI: the prefab or a bone)
//   malha NOME PAI MATERIAL...            a Renderer on a new child
//   pele NOME PAI MATERIAL...             a SkinnedMeshRenderer on a new child, skinned to every bone of the prefab
// Not Unity's code.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> conteudo = new List<Object>();

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle(File.ReadAllLines(path)) : null;
        public T LoadAsset<T>(string name) where T : Object => conteudo.OfType<T>().FirstOrDefault(o => o.name == name);
        public T[] LoadAllAssets<T>() where T : Object => conteudo.OfType<T>().ToArray();

        internal AssetBundle(IEnumerable<string> linhas)
        {
            var texturas = new Dictionary<string, Texture2D>();
            var materiais = new Dictionary<string, Material>();
            var ossos = new List<Transform>();
            foreach (var linha in linhas)
            {
                var p = linha.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2 || p[0].StartsWith("#")) continue;
                Transform pai = p.Length > 2 ? ossos.Find(o => o.name == p[2]) : null;
                switch (p[0])
                {
                    case "textura":
                        var t = new Texture2D(2, 2) { name = p[1] };
                        for (int i = 0; i < 4; i++) t.SetPixel(i % 2, i / 2, Cor(p[2]));
                        texturas[p[1]] = t;
                        conteudo.Add(t);
                        break;
                    case "material":
                        var m = new Material(new Shader(p[2], p.Skip(3).Select(x => x.Split('=')[0]))) { name = p[1] };
                        foreach (var kv in p.Skip(3).Where(x => x.Contains('=')).Select(x => x.Split('=')))
                        {
                            if (kv[1].Contains(',')) m.SetColor(kv[0], Cor(kv[1]));
                            else if (float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) m.SetFloat(kv[0], f);
                            else m.SetTexture(kv[0], texturas[kv[1]]);
                        }
                        materiais[p[1]] = m;
                        conteudo.Add(m);
                        break;
                    case "prefab":
                        var raiz = new GameObject(p[1]);
                        ossos.Clear();
                        ossos.Add(raiz.transform);
                        conteudo.Add(raiz);
                        break;
                    case "osso":
                        var osso = new GameObject(p[1]).transform;
                        osso.SetParent(pai, false);
                        osso.localPosition = new Vector3(Num(p[3]), Num(p[4]), Num(p[5]));
                        ossos.Add(osso);
                        break;
                    case "malha":
                    case "pele":
                        var go = new GameObject(p[1]);
                        go.transform.SetParent(pai, false);
                        Renderer r;
                        if (p[0] == "pele")
                        {
                            var s = go.AddComponent<SkinnedMeshRenderer>();
                            s.bones = ossos.Skip(1).ToArray();
                            s.rootBone = ossos.ElementAtOrDefault(1);
                            s.sharedMesh = new Mesh { name = p[1] };
                            r = s;
                        }
                        else r = go.AddComponent<Renderer>();
                        r.sharedMaterials = p.Skip(3).Select(n => materiais[n]).ToArray();
                        break;
                }
            }
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Color Cor(string s) { var c = s.Split(',').Select(Num).ToArray(); return new Color(c[0], c[1], c[2], c[3]); }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
