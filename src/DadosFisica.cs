using System;

namespace IvoryPeak
{
    // Dados da fisica do cabelo (ivory_fisica.json), lidos com JsonUtility.
    [Serializable]
    public class DadosFisica
    {
        public Capsula[] capsulas;
        public Cadeia[] cadeias;

        // Capsula de colisao entre os ossos a e b
        [Serializable]
        public class Capsula
        {
            public string a, b;
            public float raio;
        }

        /// <summary>
        /// A chain of bones under pai. limite is in degrees; gravidade goes from 0 to 1.
        /// </summary>
        [Serializable]
        public class Cadeia
        {
            public string pai;
            public string[] ossos;
            public float limite;
            public bool colide;
            public float gravidade;
        }
    }
}
