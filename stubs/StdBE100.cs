// Stand-in for the ERP's API (a host program, not rebuilt): the standard business entities,
// user fields, collections and query lists that the ERP's engines hand to their callers.
namespace StdBE100
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;

    public class StdBETipos
    {
        public enum EnumTipoPlataforma { tpEmpresarial, tpProfissional }
        public enum EmunTipoLigacao { OLE }
        public enum EnumEstadoRegisto { ereActivo, ereInactivo }
        public enum EnumTipoCampo
        {
            ettiTexto, ettiData, ettiFloat, ettiLong, ettiInteiro, ettiMoeda, ettiBooleano, ettiNumerico, ettiPercentagem,
            tipoLogico, DataHora, Money, LongBinary, Long, Quantidade, Integer, PrecoUnitario, Taxa
        }
    }

    public class StdBETransaccao { }

    /// <summary>Every record and collection of the stand-in: Clona gives a deep copy.</summary>
    public class StdBERegisto
    {
        private StdBECampos Campos;

        public StdBECampos CamposUtil { get { return Campos ?? (Campos = new StdBECampos()); } set { Campos = value; } }
        public bool EmModoEdicao { get; set; }

        public virtual object Clona()
        {
            object copia = MemberwiseClone();
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo campo in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    object valor = campo.GetValue(this);
                    if (valor is StdBERegisto registo)
                        campo.SetValue(copia, registo.Clona());
                    else if (valor is IList lista && valor.GetType().IsGenericType)
                    {
                        IList nova = (IList)Activator.CreateInstance(valor.GetType());
                        foreach (object item in lista)
                            nova.Add(item is StdBERegisto r ? r.Clona() : item);
                        campo.SetValue(copia, nova);
                    }
                }
            return copia;
        }
    }

    public class StdBEColeccao<T> : StdBERegisto, IEnumerable<T>
    {
        protected List<T> Itens = new List<T>();

        public int NumItens { get { return Itens.Count; } }
        public void Insere(T item) { Itens.Add(item); }
        public T GetEdita(int indice) { return Itens[indice - 1]; }
        public void Remove(int indice) { Itens.RemoveAt(indice - 1); }
        public void RemoveTodos() { Itens.Clear(); }
        public IEnumerator<T> GetEnumerator() { return Itens.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Itens.GetEnumerator(); }
    }

    public class StdBECampo : StdBERegisto
    {
        public string Nome { get; set; }
        public StdBETipos.EnumTipoCampo Tipo { get; set; }
        public dynamic Valor { get; set; }
    }

    public class StdBECampos : StdBEColeccao<StdBECampo>
    {
        public StdBECampo this[string nome]
        {
            get
            {
                foreach (StdBECampo campo in Itens)
                    if (campo.Nome == nome) return campo;
                throw new Exception("O campo " + nome + " não existe.");
            }
        }
    }

    /// <summary>The rows of a query: Valor reads a column of the current row.</summary>
    public class StdBELista
    {
        private readonly DataTable Tabela;
        private int Linha;

        public StdBELista(DataTable tabela) { Tabela = tabela; }

        public bool Vazia() { return Tabela.Rows.Count == 0; }
        public void Inicio() { Linha = 0; }

        public dynamic Valor(string coluna)
        {
            if (Linha >= Tabela.Rows.Count) return "";
            object valor = Tabela.Rows[Linha][coluna];
            return valor == DBNull.Value ? "" : valor;
        }
    }
}
