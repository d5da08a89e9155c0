using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;

namespace IvoryPeak
{
    // Laco: um passo proprio no PlayerLoop, no comeco do PostLateUpdate (depois de todo LateUpdate),
    // que chama Quadro de cada Ivory viva; e o gancho antes de cada camera renderizar.
    public static class Laco
    {
        public static readonly List<IvoryAvatar> Ativos = new List<IvoryAvatar>();
        private static int rodouEm = int.MinValue / 2;
        private static bool naCamera;

        /// <summary>True while the system has run in this frame or the one before.</summary>
        public static bool Rodando => Time.frameCount - rodouEm <= 1;

        public static void Instalar()
        {
            var raiz = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < raiz.subSystemList.Length; i++)
            {
                if (raiz.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)) continue;
                // Tira a entrada anterior deste laco antes de pôr a nova no comeco
                var passos = new List<PlayerLoopSystem> { new PlayerLoopSystem { type = typeof(Laco), updateDelegate = Rodar } };
                foreach (var s in raiz.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0])
                    if (s.type != typeof(Laco)) passos.Add(s);
                raiz.subSystemList[i].subSystemList = passos.ToArray();
            }
            PlayerLoop.SetPlayerLoop(raiz);
            if (naCamera) return;
            RenderPipelineManager.beginCameraRendering += (contexto, cam) =>
            {
                for (int i = Ativos.Count - 1; i >= 0; i--) if (i < Ativos.Count) Ativos[i].AntesDaCamera(cam);
            };
            naCamera = true;
        }

        private static void Rodar()
        {
            rodouEm = Time.frameCount;
            // De tras pra frente: um avatar pode sair da lista dentro de Quadro
            for (int i = Ativos.Count - 1; i >= 0; i--) if (i < Ativos.Count) Ativos[i].Quadro();
        }
    }
}
