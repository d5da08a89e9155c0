/*
 * Swings hair bone chains with Verlet integration at a fixed step of 1/60 second. The constructor
 * resolves chain and capsule bone names against the given dictionary, and for each bone records
 * its rest local rotation, its rest tail point in bone space and its length. Passo runs once per
 * frame: it turns elapsed time into whole fixed steps and calls Simular for every chain. Simular
 * resets the bones to rest, derives target nodes, integrates the free nodes, lets Restringir
 * enforce length, angle limit and capsule pushes, and then turns each bone toward its node. Node
 * positions persist in each Mola between frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IvoryPeak
{
    // Balanco: fisica por Verlet que balanca o cabelo recebido do Ivory.
    // Cada cadeia mantem posicoes PROPRIAS dos seus nos (p / pp). Ao fim do passo os ossos sao
    // girados de forma que a cauda aponte pros nos simulados.
    public class Balanco
    {
        /// <summary>
        /// Fixed step of 1/60 second; Passo only ever simulates whole multiples of it.
        /// </summary>
        private const float PassoFixo = 0.016666668f;

        /// <summary>
        /// Fraction of velocity dropped each step, so 88% of the last displacement carries over.
        /// </summary>
        private const float Amortecer = 0.12f;

        /// <summary>
        /// Share of the parent's per-frame movement added rigidly to every free node; the remaining
        /// 15% lags behind and shows as swing.
        /// </summary>
        private const float Seguir = 0.85f;
        /// <summary>
        /// Time left over after whole steps, carried into the next Passo.
        /// </summary>
        private float acumulado;

        private readonly List<Mola> molas = new List<Mola>();
        /// <summary>
        /// Capsules as (end a, end b, radius); only chains with colide set test against them.
        /// </summary>
        private readonly List<(Transform, Transform, float)> capsulas = new List<(Transform, Transform, float)>();

        public int Cadeias => molas.Count;

        /// <summary>
        /// p, pp and alvo hold n+1 nodes: node 0 is the first bone's root and node i+1 is the tail
        /// of bone i, so comp[i] is the rest distance from node i to node i+1.
        /// </summary>
        private class Mola
        {
            public Transform pai;
            public Transform[] ossos;
            public Quaternion[] restRot;
            public Vector3[] restCauda;
            public float[] comp;
            public Vector3[] p, pp, alvo;
            public float limite, rigidez, gravidade;
            public bool colide, iniciado;
            public Vector3 paiAnt;
        }

        /// <summary>
        /// A capsule is kept only when both end bones are found, and a chain only when its parent
        /// and every bone are found.
        /// </summary>
        public Balanco(DadosFisica d, Dictionary<string, Transform> ossos)
        {
            if (d.capsulas != null)
                foreach (var c in d.capsulas)
                    if (ossos.TryGetValue(c.a, out var a) && ossos.TryGetValue(c.b, out var b))
                        capsulas.Add((a, b, c.raio));

            if (d.cadeias == null) return;
            foreach (var c in d.cadeias)
            {
                if (!ossos.TryGetValue(c.pai, out var pai)) continue;
                var cadeia = new List<Transform>();
                foreach (var nome in c.ossos) if (ossos.TryGetValue(nome, out var o)) cadeia.Add(o);
                // A count mismatch means some name was missing, and the whole chain is skipped so
                // that node indices keep matching the bone list.
                if (cadeia.Count == 0 || cadeia.Count != c.ossos.Length) continue;

                int n = cadeia.Count;
                // rigidez goes from 0.3 at gravidade 0 down to 0.05 at 1, and acceleration is 9.81
                // × 6 × gravidade, so gravidade 0.5 gives 0.175 and 29.43.
                var m = new Mola
                {
                    pai = pai,
                    ossos = cadeia.ToArray(),
                    restRot = new Quaternion[n],
                    restCauda = new Vector3[n],
                    comp = new float[n],
                    p = new Vector3[n + 1],
                    pp = new Vector3[n + 1],
                    alvo = new Vector3[n + 1],
                    limite = c.limite, colide = c.colide,
                    rigidez = Mathf.Lerp(0.3f, 0.05f, c.gravidade),
                    gravidade = 9.81f * c.gravidade * 6f,
                };
                for (int i = 0; i < n; i++)
                {
                    m.restRot[i] = cadeia[i].localRotation;
                    Vector3 depois;
                    if (i < n - 1)
                    {
                        // osso da frente: a cauda fica em cima dele
                        depois = cadeia[i + 1].position;
                    }
                    else
                    {
                        // ultimo osso: estende pra fora da cadeia
                        float f = n > 1 ? Vector3.Distance(cadeia[i - 1].position, cadeia[i].position) : 0.08f;
                        var dir = cadeia[i].up;
                        if (n > 1)
                        {
                            var seg = (cadeia[i].position - cadeia[i - 1].position).normalized;
                            // When the previous bone's up axis strays from the segment (dot below
                            // 0.9), the tail extends along the segment instead of the bone's own
                            // up axis.
                            if (Vector3.Dot(cadeia[i - 1].up, seg) < 0.9f) dir = seg;
                        }
                        depois = cadeia[i].position + dir * f;
                    }
                    // Stored in local space so that the tail follows the bone's rest pose every
                    // frame.
                    m.restCauda[i] = cadeia[i].InverseTransformPoint(depois);
                    m.comp[i] = Vector3.Distance(cadeia[i].position, depois);
                }
                molas.Add(m);
            }
        }

        public void Passo(float dt)
        {
            // dt is clamped to 0–0.1 and the backlog to four steps, so a long hitch never runs
            // more than four steps; dt 0.04 from an empty accumulator gives 2 steps and leaves
            // about 0.0067.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            acumulado = Mathf.Min(acumulado + dt, 4f * PassoFixo);
            int passos = 0;
            while (acumulado >= PassoFixo) { acumulado -= PassoFixo; passos++; }
            // passos can be 0 on fast frames, and Simular still runs to pose the bones.
            foreach (var m in molas) Simular(m, passos);
        }

        private void Simular(Mola m, int passos)
        {
            int n = m.ossos.Length;

            // Restoring rest first keeps last frame's applied rotation from compounding into the
            // targets.
            for (int i = 0; i < n; i++) m.ossos[i].localRotation = m.restRot[i];

            m.alvo[0] = m.ossos[0].position;
            for (int i = 0; i < n; i++) m.alvo[i + 1] = m.ossos[i].TransformPoint(m.restCauda[i]);

            var pNovo = m.pai.position;
            // On the first run, or after the parent jumps more than 2 units (squared distance 4),
            // nodes snap to rest with zero velocity.
            if (!m.iniciado || (pNovo - m.paiAnt).sqrMagnitude > 4f)
            {
                for (int i = 0; i <= n; i++) { m.p[i] = m.alvo[i]; m.pp[i] = m.alvo[i]; }
                m.iniciado = true;
                m.paiAnt = pNovo;
            }

            // After a snap paiAnt equals pNovo, so delta is zero; moving p and pp together shifts
            // nodes without changing their velocity.
            var delta = (pNovo - m.paiAnt) * Seguir;
            m.paiAnt = pNovo;
            for (int i = 1; i <= n; i++) { m.p[i] += delta; m.pp[i] += delta; }
            // Node 0 stays pinned to the first bone's root.
            m.p[0] = m.alvo[0];

            // Radians for RotateTowards; Restringir compares Vector3.Angle in degrees against
            // m.limite directly.
            float maximo = m.limite * Mathf.Deg2Rad;

            for (int s = 0; s < passos; s++)
            {
                for (int i = 1; i <= n; i++)
                {
                    var veloc = (m.p[i] - m.pp[i]) * (1f - Amortecer);
                    m.pp[i] = m.p[i];
                    // Verlet step: new position = p + damped (p − pp) + g·dt²; at 29.43 the
                    // gravity term is about 0.0082 per step.
                    m.p[i] += veloc + Vector3.down * (m.gravidade * PassoFixo * PassoFixo);
                    // Then pulls a rigidez fraction of the remaining gap toward the rest target.
                    m.p[i] += (m.alvo[i] - m.p[i]) * m.rigidez;
                }
                Restringir(m, maximo);
            }
            // On zero-step frames the constraints still run, so the parent shift cannot stretch
            // segments.
            if (passos == 0) Restringir(m, maximo);

            // Aplica todos os nos de uma vez, so depois de toda a cadeia simulada.
            for (int i = 0; i < n; i++)
            {
                var o = m.ossos[i];
                // Bones are turned root first, and turning bone i carries its children, so each
                // tail direction is read only after its parents have already moved.
                var atualD = o.TransformPoint(m.restCauda[i]) - o.position;
                var desejadoD = m.p[i + 1] - o.position;
                // Skips zero-length directions, for which FromToRotation has no defined axis.
                if (atualD.sqrMagnitude > 1e-10f && desejadoD.sqrMagnitude > 1e-10f)
                    o.rotation = Quaternion.FromToRotation(atualD, desejadoD) * o.rotation;
            }
        }

        /// <summary>
        /// One forward pass: each node is placed relative to the node before it, which has already
        /// been fixed in this pass.
        /// </summary>
        private void Restringir(Mola m, float lim)
        {
            int n = m.ossos.Length;
            for (int j = 1; j <= n; j++)
            {
                var seg = m.p[j] - m.p[j - 1];
                var rest = m.alvo[j] - m.alvo[j - 1];
                // Coincident nodes fall back to the rest direction.
                if (seg.sqrMagnitude < 1e-12f) seg = rest;
                if (rest.sqrMagnitude > 1e-12f && Vector3.Angle(seg, rest) > m.limite)
                    seg = Vector3.RotateTowards(rest.normalized, seg.normalized, lim, 0f);
                // Forces the exact rest length comp.
                m.p[j] = m.p[j - 1] + seg.normalized * m.comp[j - 1];
                if (m.colide)
                {
                    foreach (var c in capsulas)
                        m.p[j] = Empurra(m.p[j], c.Item1.position, c.Item2.position, c.Item3);
                    var d = m.p[j] - m.p[j - 1];
                    // Capsule pushes can change the segment length, so the length is restored
                    // along the pushed direction.
                    if (d.sqrMagnitude > 1e-12f) m.p[j] = m.p[j - 1] + d.normalized * m.comp[j - 1];
                }
            }
        }

        /// <summary>
        /// Projects q onto segment ab, with t clamped to 0–1, and moves it out to radius r;
        /// a=(0,0,0), b=(0,2,0), r=0.5, q=(0.2,1,0) gives t=0.5, center (0,1,0) and result
        /// (0.5,1,0).
        /// </summary>
        private static Vector3 Empurra(Vector3 q, Vector3 a, Vector3 b, float r)
        {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(q - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-9f));
            Vector3 cir = a + ab * t;
            Vector3 d = q - cir;
            float m = d.magnitude;
            // Points outside the radius, and points exactly on the axis (no push direction), are
            // returned unchanged.
            if (m >= r || m < 1e-6f) return q;
            return cir + d / m * r;
        }
    }
}
