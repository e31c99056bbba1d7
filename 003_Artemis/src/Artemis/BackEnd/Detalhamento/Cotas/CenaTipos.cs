using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>Referencia de cota (nivel ou face de parede): eixo, coordenada A (grafada) e ACm (cm de modelo).</summary>
    public class Ref
    {
        public string Eixo, Kind, Nome;
        public double A, ACm;
        public double[] P;
        public int Idx;
        public Dictionary<string, object> Origem = new Dictionary<string, object>();

        public Ref(string eixo, double a, double aCm, string kind, double[] p, string nome, int idx)
        {
            Eixo = eixo; A = a; ACm = aCm; Kind = kind; P = p; Nome = nome; Idx = idx;
        }
    }

    /// <summary>Ponto cotavel de um elemento num eixo: coordenada A, e a extensao [B0, B1] ao longo da linha.</summary>
    public class Ancora
    {
        public string Elem, Cat, Tipo, Rot;
        public double A, ACm, B0, B1;
        public object NivelRef;
        public Dictionary<string, object> Origem;

        public Ancora(string elem, string cat, double a, double aCm, string tipo, double b0, double b1, string rot)
        {
            Elem = elem; Cat = cat; A = a; ACm = aCm; Tipo = tipo; B0 = b0; B1 = b1; Rot = rot;
        }
    }

    /// <summary>Um ponto da cota: as ancoras que caem na mesma coordenada.</summary>
    public class Ponto
    {
        public List<Ancora> Ancoras;

        public Ponto(IEnumerable<Ancora> ancoras) { Ancoras = new List<Ancora>(ancoras); }

        public IEnumerable<string> Ids() => Ancoras.Select(a => a.Elem).Distinct();
    }

    /// <summary>Configuracao de uma categoria: ligada, condicoes e excecoes (arvores do JSON).</summary>
    public class CategoriaCfg
    {
        public bool Ativo = true;
        public object Condicoes;
        public List<object> Excecoes = new List<object>();
        public string Preferencia = "agrupada";

        /// <summary>Sobrepoe o que o dicionario traz ("ativo", "condicoes", "excecoes").</summary>
        public void Atualizar(Dictionary<string, object> d)
        {
            if (d == null) return;
            if (d.ContainsKey("ativo")) Ativo = J.Verdade(d["ativo"]);
            if (d.ContainsKey("condicoes")) Condicoes = d["condicoes"];
            if (d.ContainsKey("excecoes")) Excecoes = J.Lista(d["excecoes"]);
            if (d.ContainsKey("preferencia")) Preferencia = Py.Str(d["preferencia"]);
        }
    }

    /// <summary>Dicionario que guarda a ordem de insercao das chaves, como o dict do Python.</summary>
    public class OrdDict<K, V> : IEnumerable<KeyValuePair<K, V>>
    {
        private readonly Dictionary<K, V> _d;
        private readonly List<K> _ordem = new List<K>();

        public OrdDict() { _d = new Dictionary<K, V>(); }
        public OrdDict(IEqualityComparer<K> cmp) { _d = new Dictionary<K, V>(cmp); }

        public V this[K k]
        {
            get => _d[k];
            set { if (!_d.ContainsKey(k)) _ordem.Add(k); _d[k] = value; }
        }

        public int Count => _d.Count;
        public IEnumerable<K> Keys => _ordem;
        public IEnumerable<V> Values => _ordem.Select(k => _d[k]);
        public bool ContainsKey(K k) => _d.ContainsKey(k);
        public bool TryGetValue(K k, out V v) => _d.TryGetValue(k, out v);
        public void Add(K k, V v) { _d.Add(k, v); _ordem.Add(k); }
        public bool Remove(K k) { if (!_d.Remove(k)) return false; _ordem.Remove(k); return true; }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (var k in _ordem) yield return new KeyValuePair<K, V>(k, _d[k]);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
